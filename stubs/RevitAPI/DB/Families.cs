// Stand-in for the Revit API (the host program): family documents made from a template file, the
// forms and openings created in them, and saving them as a family file. A new family document
// holds a reference level, as every family template does; the stand-in does not read the
// template's contents. A saved family file holds a line naming the document, and opening that file
// again in this session gives back the saved document. Model paths name files or Revit Server models.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GenericForm : Element
    {
        protected GenericForm() { }

        public bool IsSolid { get; protected set; } = true;
    }

    public class Extrusion : GenericForm
    {
        internal Extrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            IsSolid = isSolid;
            Profile = profile;
            SketchPlane = sketchPlane;
            AddParameter(BuiltInParameter.EXTRUSION_START_PARAM, 0.0);
            AddParameter(BuiltInParameter.EXTRUSION_END_PARAM, end);
            AddParameter(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.MATERIAL_ID_PARAM, ElementId.InvalidElementId);
        }

        public CurveArrArray Profile { get; }
        public SketchPlane SketchPlane { get; }
        public double StartOffset => get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).AsDouble();
        public double EndOffset => get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).AsDouble();
    }

    public class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; set; } = XYZ.Zero;
        public XYZ FreeEnd { get; set; } = XYZ.BasisX;
        public XYZ Normal { get; set; } = XYZ.BasisY;
    }

    public class ModelPath
    {
        internal ModelPath(string userVisiblePath) { UserVisiblePath = userVisiblePath; }

        internal string UserVisiblePath { get; }
        public bool ServerPath => UserVisiblePath.StartsWith("RSN://", System.StringComparison.OrdinalIgnoreCase);
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string userVisiblePath) => new ModelPath(userVisiblePath);

        public static string ConvertModelPathToUserVisiblePath(ModelPath modelPath) => modelPath.UserVisiblePath;
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public partial class Document
    {
        internal static readonly Dictionary<string, Document> SavedFiles = new Dictionary<string, Document>();

        /// <summary>Opens a loaded family for editing as a family document of its name.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (IsFamilyDocument || !loadedFamily.IsEditable)
                throw new Exceptions.ArgumentException("The family cannot be edited.");
            return new Document(Application, loadedFamily.Name) { IsFamilyDocument = true };
        }

        public Creation.FamilyItemFactory FamilyCreate => IsFamilyDocument ? new Creation.FamilyItemFactory(this) : null;

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && !options.OverwriteExistingFile)
                throw new Exceptions.InvalidOperationException("The file already exists: " + filepath);
            File.WriteAllText(filepath, (IsFamilyDocument ? "Семейство " : "Проект ") + Title + System.Environment.NewLine);
            PathName = Path.GetFullPath(filepath);
            Title = Path.GetFileNameWithoutExtension(filepath);
            SavedFiles[PathName] = this;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class FamilyItemFactory
    {
        private readonly DB.Document _document;

        internal FamilyItemFactory(DB.Document document) { _document = document; }

        /// <summary>A solid (or void) extruded from profile loops on a sketch plane, from its plane to the end offset along its normal.</summary>
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            var plane = sketchPlane.GetPlane();
            if (profile.Cast<CurveArray>().SelectMany(a => a.Cast<Curve>()).SelectMany(c => c.Tessellate())
                .Any(p => System.Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > 1e-6))
                throw new Exceptions.ArgumentException("The profile must lie in the sketch plane.");
            return _document.Created(new Extrusion(isSolid, profile, sketchPlane, end));
        }

        public Opening NewOpening(Wall wall, CurveArray profile) => _document.Created(new Opening(wall, Opening.LoopOf(profile)));
    }
}
