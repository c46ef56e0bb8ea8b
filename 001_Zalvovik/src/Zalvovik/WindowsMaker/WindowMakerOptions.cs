/*
 * Holds the settings for building a window family: template and output file paths, frame, glass
 * and muntin sizes whose names mark millimetres, two material names, and a flag for opening the
 * family afterwards. It has no logic or validation.
 */
using Autodesk.Revit.DB;
using Apps = Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
namespace Zalvovik.WindowsMaker
{
    internal sealed class WindowMakerOptions
    {
        public string TemplatePath { get; set; }

        public string OutputPath { get; set; }

        public double FrameWidthMm { get; set; }

        public double FrameDepthMm { get; set; }

        public double GlassDepthMm { get; set; }

        public double MuntinWidthMm { get; set; }

        public double MuntinDepthMm { get; set; }

        public string FrameMaterialName { get; set; }

        public string GlassMaterialName { get; set; }

        public bool OpenFamilyAfterCreation { get; set; }
    }
}
