/*
 * Wraps a floor type with a display label and its integer id; the label is the type name plus the
 * first compound layer's material name when that can be read.
 */
using Autodesk.Revit.DB;
using System.Linq;
using Core;

namespace sootvetstvie
{
    public class FloorsInfo
    {
        public FloorType FloorType { get; set; }

        public string FloorNameAndStructure { get; set; }
        public int Id { get; set; }

        public FloorsInfo(FloorType floorType)
        {
            FloorType = floorType;
            FloorNameAndStructure = GetNameAndFirstLayer(floorType);
            Id = floorType.Id.GetValueOfID();
        }

        /// <summary>
        /// Reads the material through MainClasses.Document, so that must be set first. Any
        /// exception is swallowed and only the name is returned, e.g. "Floor A" instead of "Floor
        /// A, Concrete".
        /// </summary>
        public string GetNameAndFirstLayer(FloorType floorType)
        {
            string tmp = floorType.Name;
            try
            {
                tmp += ", " + (MainClasses.Document.GetElement(floorType.GetCompoundStructure().GetLayers().First()
                    .MaterialId) as Material).Name;
            }
            catch
            {
            }

            return tmp;
        }
    }
}
