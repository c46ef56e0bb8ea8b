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
