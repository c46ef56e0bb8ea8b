/*
 * Adds a linear dimension along each wall visible in the active view, all in one transaction. For
 * each wall, references go into a ReferenceArray: the location curve's two end points, solid faces
 * tested against a copy of the location line raised by one unit, and visible grid lines that the
 * wall's location line meets once they are brought to the wall's height. The dimension is placed
 * on a line offset sideways from the wall by its width plus one. Progress and error text builds up
 * in one string, which a dialog shows before the commit.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;
using Zalvovik.Core;

namespace dim_ref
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
            Random r = new Random();
            // The transaction name gets a random non-negative integer appended, so its text
            // differs from run to run.
            int random = r.Next();
            string s3 = "Линии " + random;
            using (Transaction t2 = new Transaction(Doc, s3))
            {
                t2.Start();



                string body = "";
                // Получаем колллекцию геометрии осей только видимых на текущем виде
                FilteredElementCollector sec = new FilteredElementCollector(Doc, Doc.ActiveView.Id).OfClass(typeof(Grid));

                // The grid collector is limited to elements visible in the active view and is
                // enumerated again for every wall.
                body = body + "Размер коллектора осей" + sec.Count().ToString() + Environment.NewLine;


                foreach (Element ent in new FilteredElementCollector(Doc, Doc.ActiveView.Id).OfClass(typeof(Wall)).WhereElementIsNotElementType())
                {
                    Options geomOptions = commandData.Application.Application.Create.NewGeometryOptions();
                    if (geomOptions != null)
                    {
                        geomOptions.View = UiDoc.ActiveView;
                        // ComputeReferences makes the returned faces and lines carry references,
                        // which NewDimension needs; without it, the face references appended below
                        // would be null.
                        geomOptions.ComputeReferences = true;
                    }
                    // Получаем кривые для фильтрации пересечения
                    Curve wallCurv = ((ent.Location) as LocationCurve).Curve;
                    // A copy of the location line lifted by one unit along Z; faces are tested
                    // against this copy rather than against the curve at the wall base.
                    XYZ wallStartPoint1 = new XYZ((wallCurv.GetEndPoint(0)).X, (wallCurv.GetEndPoint(0)).Y, (wallCurv.GetEndPoint(0)).Z + 1);
                    XYZ wallEndPoint1 = new XYZ((wallCurv.GetEndPoint(1)).X, (wallCurv.GetEndPoint(1)).Y, (wallCurv.GetEndPoint(1)).Z + 1);
                    Curve wallCurv1 = Line.CreateBound(wallStartPoint1, wallEndPoint1);

                    // The dimension line is the location curve offset by the wall width plus one
                    // unit. A wall 0.8 wide gives an offset of 1.8, to the side set by the curve
                    // direction and the downward reference vector.
                    Curve wallCurv2 = wallCurv.CreateOffset(((ent as Wall).Width + 1), new XYZ(0, 0, -10));

                    ReferenceArray refArray = new ReferenceArray();
                    // The location curve's two end-point references seed the array, so it already
                    // holds two entries before any faces or grids are added.
                    refArray.Append(wallCurv.GetEndPointReference(0));
                    refArray.Append(wallCurv.GetEndPointReference(1));


                    foreach (GeometryObject wallGeoObj in ent.get_Geometry(geomOptions))
                    {
                        // A geometry object that is not a Solid casts to null and throws on Faces;
                        // the empty catch skips it and moves on to the next object.
                        try
                        {
                            foreach (Face wallGeoObjFace in (wallGeoObj as Solid).Faces)
                            {
                                if (wallGeoObjFace.Intersect(wallCurv1) == SetComparisonResult.Superset)
                                {
                                    refArray.Append(wallGeoObjFace.Reference);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // working woth grids

                    foreach (Element grid in sec)
                    {
                        GeometryElement gridGeoEl = grid.get_Geometry(geomOptions);

                        foreach (GeometryObject gridGeoObj in gridGeoEl)
                        {
                            GeometryInstance gridInst = gridGeoObj as GeometryInstance;
                            if (null != gridInst)
                            {
                                GeometryElement gridGeoCurve = gridInst.GetInstanceGeometry();
                                foreach (GeometryObject gridCurveObj in gridGeoCurve)

                                {
                                    Line gridCurve = gridCurveObj as Line;
                                    // The grid line is rebuilt with the wall's start and end Z
                                    // values, so both curves lie at the wall's height before
                                    // RevitCurveIntersection.Intersect compares them; only a
                                    // Superset result adds the grid's reference.
                                    XYZ gridStartPoint1 = new XYZ((gridCurve.GetEndPoint(0)).X, (gridCurve.GetEndPoint(0)).Y, (wallCurv.GetEndPoint(0)).Z);
                                    XYZ gridEndPoint1 = new XYZ((gridCurve.GetEndPoint(1)).X, (gridCurve.GetEndPoint(1)).Y, (wallCurv.GetEndPoint(1) ).Z);
                                    Curve gridCurv1 = Line.CreateBound(gridStartPoint1, gridEndPoint1);



                                    if (RevitCurveIntersection.Intersect(wallCurv, gridCurv1) == SetComparisonResult.Superset)
                                    {
                                        refArray.Append(gridCurve.Reference);
                                        body = body + "Получилось! " + Environment.NewLine;
                                    }
                                    else
                                    {
                                        body = body + "Не пересекаются " + Environment.NewLine;
                                    }
                                }
                            }
                        }

                    }

                    // A dimension needs at least two references, so a wall with fewer is skipped
                    // without a log entry.
                    if (refArray.Size < 2)
                    {
                        // не хватает недостающий оси
                        continue;

                    }

                    try
                    {
                        // A failure in NewDimension is caught and its message logged, so one wall
                        // that cannot be dimensioned does not stop the rest.
                        Dimension dim = Doc.Create.NewDimension(Doc.ActiveView, wallCurv2 as Line, refArray);

                    }
                    catch (Exception ex)
                    {
                        body = body + ex.Message + Environment.NewLine;

                    }

                    // The logged size counts every appended reference, whether or not the
                    // dimension was created.
                    body = body + refArray.Size.ToString() + Environment.NewLine;


                    

                    

                }
                TaskDialog.Show("dfs", body);
                t2.Commit();
            }
            return Result.Succeeded;
        } // end of Execute
    }
}
