// Stand-in for the Revit API (the host program): the application session and the creation
// factories the add-in calls.
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Application() { Create = new Creation.Application(); }

        public Creation.Application Create { get; }
        public string VersionNumber { get; set; } = "2024";
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string Username { get; set; } = Environment.UserName;
        public double ShortCurveTolerance => 1.0 / 256.0;
        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>Stand-in: the ribbon the add-in builds in this session.</summary>
        public Ribbon Ribbon { get; } = new Ribbon();

        /// <summary>Stand-in: the folder holding each Revit Server's models, by server name, as a test sets it.</summary>
        public System.Collections.Generic.Dictionary<string, string> RevitServers { get; } = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Copies a model file; a Revit Server path "RSN://server/folder/model.rvt" names a model of that server.</summary>
        public void CopyModel(ModelPath source, string destFilePath, bool overwrite)
        {
            var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(source);
            if (source.ServerPath)
            {
                var parts = path.Substring("RSN://".Length).Split(new[] { '/' }, 2);
                if (!RevitServers.TryGetValue(parts[0], out var root))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The server cannot be reached: " + parts[0]);
                path = Path.Combine(root, parts[1].Replace('/', Path.DirectorySeparatorChar));
            }

            if (!File.Exists(path))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException("The model does not exist: " + path);
            File.Copy(path, destFilePath, overwrite);
        }

        /// <summary>A family document from a template file; it holds the template's reference level.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException("The template does not exist: " + templateFileName);
            var family = new Document(this, Path.GetFileNameWithoutExtension(templateFileName)) { IsFamilyDocument = true };
            family.Add(new Level("Опорный уровень", 0));
            return family;
        }

        /// <summary>Opens a file this session saved; the stand-in reads no other files.</summary>
        public Document OpenDocumentFile(string fileName)
            => File.Exists(fileName) && Document.SavedFiles.TryGetValue(Path.GetFullPath(fileName), out var document)
                ? document
                : throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file cannot be opened: " + fileName);

        /// <summary>Reads the shared-parameter file named by SharedParametersFilename; null when there is none.</summary>
        public DefinitionFile OpenSharedParameterFile()
            => File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
        public Options NewGeometryOptions() => new Options();
    }
}
