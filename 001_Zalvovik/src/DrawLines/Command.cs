/*
 * Lets the user pick a door, then scans the door's geometry as drawn in the active view for its
 * longest line and works out which side of the door's location point that line lies on. The pick
 * goes through RoomsISelFilter, which admits only door elements. For each top-level geometry
 * object, any GeometryInstance is searched for lines, and the longest one becomes the reference
 * segment. A horizontal perpendicular through the door point gives two probe points, and their
 * distances to the segment's ends set an R, L or N flag. A dialog shows the collected line data
 * before the transaction commits.
 */
#region Namespaces
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;
using Core;


#endregion

namespace DrawLines
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Standard items
            UIApplication UiApp = commandData.Application;
            UIDocument UiDoc = UiApp.ActiveUIDocument;
            Application RevitApp = UiApp.Application;
            Document Doc = UiDoc.Document;

           

            // Выберем элемент 1
            Reference pickref1;
            RoomsISelFilter roomsSelFilter = new RoomsISelFilter();
            // PickObject blocks until the user clicks an element the filter accepts; pressing Esc
            // makes Revit throw an OperationCanceledException, so nothing below runs.
            pickref1 = UiDoc.Selection.PickObject(ObjectType.Element, roomsSelFilter, "Выберите дверь");
            ElementId id1 = pickref1.ElementId;
            FamilyInstance doorEl = Doc.GetElement(id1) as FamilyInstance;

            using (Transaction t1 = new Transaction(Doc, "DoorLines"))
            {

                t1.Start();

                // The door's insertion point; its Z is reused for the midpoint below, so the
                // direction from the door to the segment stays horizontal.
                XYZ room1Center = (doorEl.Location as LocationPoint).Point;

                // go through door geometry
                #region
                Options geomOptions = RevitApp.Create.NewGeometryOptions();
                if (geomOptions != null)
                {
                    // With a view set, Revit returns the door geometry as drawn in that view,
                    // which can include lines that appear only there.
                    geomOptions.View = commandData.Application.ActiveUIDocument.Document.ActiveView;
                }
                GeometryElement geomElem = doorEl.get_Geometry(geomOptions);

                // Этот объект будет максимальным по длине в мцентре двери
                Curve wallObj = Line.CreateBound(room1Center, new XYZ(0, 0, 10));
                #endregion

                

                // wallObj starts as a line from the door point to (0,0,10) and is replaced only by
                // a longer line found inside a GeometryInstance. It is not reset per object, so an
                // object with no lines reuses the previous or default segment.
                foreach (GeometryObject geomObj in geomElem)
                {
                    GeometryInstance geomInst = geomObj as GeometryInstance;
                    string body = "";
                    // body and maxDist restart for every top-level object, so the longest-line
                    // search and the dialog text cover one object at a time.
                    double maxDist = 0.0;
                    if (null != geomInst)
                    {
                        GeometryElement geomElemWalls = geomInst.GetInstanceGeometry();
                        

                        foreach (GeometryObject wallGeoObj in geomElemWalls)
                        {
                            // examine GeometryObject to see if it is a Line
                            Line wall = wallGeoObj as Line;
                            if (wall != null)
                            {
                                body = body + wall.Length + " " + wall.Visibility + " " + wall.GetEndPoint(0) + " " + wall.GetEndPoint(1) +Environment.NewLine;
                                if (wall.Length > maxDist)
                                {
                                    wallObj = wall;
                                    maxDist = wall.Length;
                                }
                            }
                        }
                    }
                    #region
                    // With normalized set to true, 0.5 is the middle of the curve; a line from
                    // (0,0,0) to (4,2,0) gives (2,1) here, and Z is replaced by the door's Z.
                    XYZ centrPointWall = new XYZ(wallObj.Evaluate(.5, true).X, wallObj.Evaluate(.5, true).Y, room1Center.Z);

                    Line topLine = Line.CreateBound(room1Center, centrPointWall);

                    // Строим 2 вектора
                    XYZ topDir  = topLine.Direction.Normalize();
                    // Crossing the horizontal direction with +Z gives a horizontal unit vector at
                    // right angles. For topDir (1,0,0) it is (0,-1,0), so point1 lies 2 units to
                    // the -Y side of the door point and point2 2 units to the +Y side.
                    XYZ normZ = new XYZ(0, 0, 1);

                    // Тут есть выбор 1 из 2 - для того чтоб опредеить куда строитсяч линия
                    XYZ norm = topDir.CrossProduct(normZ);

                    // Находим точки по размеру
                    XYZ point1 = room1Center + norm.Multiply(2);
                    XYZ point2 =  room1Center + norm.Negate().Multiply(2);

                    // ищем ближайшую
                    Line outkantLine = Line.CreateBound(point2, point1);
                    #endregion

                    // With no text note in the document, FirstElement returns null and
                    // TLTypeId stays null.
                    ElementId TLTypeId = new FilteredElementCollector(Doc)
                    .OfCategory(BuiltInCategory.OST_TextNotes).FirstElement()?.GetTypeId();

                    string RL = "N";

                    // Summing each probe's distances to both ends of the segment finds the probe
                    // nearer the segment as a whole. A smaller d1 sets R (point2 side), a smaller
                    // d2 sets L, and a tie leaves N.
                    double d1 = point2.DistanceTo(wallObj.GetEndPoint(0)) + point2.DistanceTo(wallObj.GetEndPoint(1));
                    double d2 = point1.DistanceTo(wallObj.GetEndPoint(0)) + point1.DistanceTo(wallObj.GetEndPoint(1));
                    if (d1 < d2) RL = "R";
                    if (d2 < d1) RL = "L";

                    // One dialog appears per top-level geometry object, listing each line's
                    // length, visibility and end points.
                    TaskDialog.Show("df", body);
                }
                
                

                t1.Commit();
            } // end of transaction in using statement

            return Result.Succeeded;
        }

        public class RoomsISelFilter : ISelectionFilter
        {
            public RoomsISelFilter() { }
            
            public bool AllowElement(Element elem)
            {
                // Compares the integer value of the category id with the door built-in category,
                // so only doors can be picked; AllowReference rejects every reference, which keeps
                // selection at whole elements.
                if (Utils.GetValueOfID(elem.Category.Id) == (int)BuiltInCategory.OST_Doors)
                {
                    return true;
                }
                else return false;
            }// AllowElement

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }

        }
    }
}
