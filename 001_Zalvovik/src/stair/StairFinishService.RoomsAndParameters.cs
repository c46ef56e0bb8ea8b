/*
 * Supporting routines for building stair finishes: geometry for sloped faces and flattened loops,
 * lookup of levels and rooms around a point, writing of shared parameters, schedule numbering for
 * riser shapes, diagnostic logging and shared-parameter binding. Room lookup goes from
 * FindRoomForSideFaces through FindRoomForPoint to IsPointInRoom, probing shifted points when a
 * face centre lies outside every room. Riser numbering reuses the number of an existing riser
 * shape with the same composition; otherwise it takes the largest number found after the prefix
 * plus one. The parameter setters do nothing when a parameter is missing or read-only, so a
 * binding that is absent when they run leaves that value unwritten.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;

namespace stair
{
    /// <summary>
    /// Создает отделку лестницы в помещениях и устройство примыкающих стен.
    /// </summary>
    public partial class StairFinishService
    {
        /// <summary>
        /// Builds a horizontal slope arrow for a planar face. The face plane z = c - (nx·x +
        /// ny·y)/nz has gradient (-nx/nz, -ny/nz), and its length is the rise per unit of run. For
        /// normal (0, -0.5, 0.866) this gives (0, 0.577, 0) and slope 0.577, a 30° incline rising
        /// along +Y. Returns false for near-vertical faces, near-flat faces, or an extent shorter
        /// than the short-curve tolerance.
        /// </summary>
        bool TryCreateSlopeArrow(PlanarFace face, double elevation, out Line slopeArrow, out double slope, out double baseElevation)
        {
            slopeArrow = null;
            slope = 0.0;
            // Set before the early returns so that the out value is defined even when the method
            // returns false.
            baseElevation = GetFaceCenter(face).Z;
            XYZ normal = face.FaceNormal.Normalize();

            if (Math.Abs(normal.Z) < 1e-3)
            {
                return false;
            }

            // Horizontal gradient of the face plane; it points uphill, so the arrow's start is the
            // low end of the face.
            XYZ zImagine = new XYZ(-normal.X / normal.Z, -normal.Y / normal.Z, 0.0);
            slope = zImagine.GetLength();

            if (slope < 1e-4)
            {
                return false;
            }

            XYZ direction = zImagine.Normalize();
            XYZ origin = GetFaceCenter(face);//сделали базисной точкой

            List<XYZ> points = GetFacePoints(face);
            // Projections are measured from the face centre, so the minimum is usually negative
            // and the maximum positive; their difference is the face's full run along the slope.
            double minProjection = points.Min(point => (point - origin).DotProduct(direction));
            double maxProjection = points.Max(point => (point - origin).DotProduct(direction));
            double length = maxProjection - minProjection;

            // Line.CreateBound rejects curves shorter than the application's short-curve
            // tolerance, so a face this narrow along the slope yields no arrow.
            if (length < _doc.Application.ShortCurveTolerance)
            {
                return false;
            }

            XYZ minPoint = origin + direction.Multiply(minProjection);
            XYZ maxPoint = origin + direction.Multiply(maxProjection);
            // The base elevation is the face plane's height above the arrow's start, which is the
            // lowest point of the face along the slope direction.
            baseElevation = GetFacePlaneElevation(face, minPoint);

            // Both ends are flattened to the requested elevation, so the arrow carries only plan
            // position and direction.
            slopeArrow = Line.CreateBound(
                new XYZ(minPoint.X, minPoint.Y, elevation),
                new XYZ(maxPoint.X, maxPoint.Y, elevation));

            Trace("Sloped ceiling arrow prepared. Start="
                + FormatPoint(slopeArrow.GetEndPoint(0))
                + ", End=" + FormatPoint(slopeArrow.GetEndPoint(1))
                + ", Slope=" + slope.ToString("R", CultureInfo.InvariantCulture)
                + ", BaseElevation=" + baseElevation.ToString("R", CultureInfo.InvariantCulture));
            return true;
        }
        /// <summary>
        /// Solves the plane equation n·(p - origin) = 0 for z at the point's X and Y. For origin
        /// (0, 0, 10), normal (0, -0.6, 0.8) and y = 4: z = 10 - (-0.6·4)/0.8 = 13. A near-vertical
        /// plane has no unique height, so the point's own Z is returned.
        /// </summary>
        private static double GetFacePlaneElevation(PlanarFace face, XYZ point)
        {
            XYZ normal = face.FaceNormal.Normalize();
            XYZ origin = face.Origin;

            if (Math.Abs(normal.Z) < 1e-3)
            {
                return point.Z;
            }

            return origin.Z
                - (normal.X * (point.X - origin.X)
                + normal.Y * (point.Y - origin.Y)) / normal.Z;
        }

        /// <summary>
        /// Appends the loop's curves in loop order, reusing the same curve objects.
        /// </summary>
        static CurveArray ToCurveArray(CurveLoop loop)
        {
            CurveArray curves = new CurveArray();

            foreach (Curve curve in loop)
            {
                curves.Append(curve);
            }

            return curves;
        }

        /// <summary>
        /// Replaces each curve with a straight segment between its end points at the given
        /// elevation, so arcs become chords. Neighbouring segments still share end points, which
        /// keeps the result a continuous loop. A curve whose ends coincide in plan gives a
        /// zero-length line, which Line.CreateBound rejects.
        /// </summary>
        CurveLoop ProjectLoopToElevation(CurveLoop loop, double elevation)
        {
            List<Curve> projected = new List<Curve>();

            foreach (Curve curve in loop)
            {
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                projected.Add(Line.CreateBound(
                    new XYZ(start.X, start.Y, elevation),
                    new XYZ(end.X, end.Y, elevation)));
            }

            return CurveLoop.Create(projected);
        }

        /// <summary>
        /// Takes only each curve's start point, so a closed loop gives each vertex once, without
        /// repeating the first.
        /// </summary>
        static List<XYZ> GetLoopPoints(CurveLoop loop)
        {
            return loop.Select(curve => curve.GetEndPoint(0)).ToList();
        }

        /// <summary>
        /// Plain average of the points, not an area centroid. An empty list makes Average throw.
        /// </summary>
        static XYZ GetCenter(IList<XYZ> points)
        {
            return new XYZ(
                points.Average(point => point.X),
                points.Average(point => point.Y),
                points.Average(point => point.Z));
        }

        /// <summary>
        /// Ranks every level by absolute elevation difference; First throws when the document has
        /// no levels.
        /// </summary>
        Level FindNearestLevel(double elevation)
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(level => Math.Abs(level.Elevation - elevation))
                .First();
        }

        Level FindLevelAtOrBelow(double elevation)
        {
            List<Level> levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(level => level.Elevation)
                .ToList();

            // The 1.0/304.8 ft margin (1 mm) lets a level slightly above the elevation count as
            // below. With levels at 0 and 3.0 ft and an elevation of 2.999, level 3.0 is picked
            // because 3.0 ≤ 2.999 + 0.00328.
            Level lowerLevel = levels
                .Where(level => level.Elevation <= elevation + (1.0 / 304.8))
                .OrderByDescending(level => level.Elevation)
                .FirstOrDefault();

            // When every level is above the elevation, this falls back to the nearest level.
            return lowerLevel ?? levels.OrderBy(level => Math.Abs(level.Elevation - elevation)).First();
        }

        Room FindRoomForPoint(XYZ point)
        {
            // Rooms with zero area, which includes unplaced and unenclosed ones, are excluded up
            // front.
            List<Room> rooms = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>()
                .Where(room => room.Area > 0.0)
                .ToList();

            foreach (Room candidate in rooms)
            {
                if (IsPointInRoom(candidate, point))
                {
                    return candidate;
                }
            }

            // Four probes this distance away along +X, -X, +Y and -Y, tried in that order, catch
            // points that lie on or just outside a room boundary.
            const double probeOffset = 1.6404199475065617;
            XYZ[] probePoints =
            {
                point + XYZ.BasisX.Multiply(probeOffset),
                point - XYZ.BasisX.Multiply(probeOffset),
                point + XYZ.BasisY.Multiply(probeOffset),
                point - XYZ.BasisY.Multiply(probeOffset)
            };

            foreach (XYZ shiftedPoint in probePoints)
            {
                // The probe order comes first and the room order second, so an earlier probe that
                // hits any room wins over later probes.
                Room room = rooms.FirstOrDefault(candidate => IsPointInRoom(candidate, shiftedPoint));
                if (room != null)
                {
                    return room;
                }
            }

            return null;
        }

        /// <summary>
        /// A null face gives null; otherwise this is the multi-face search with a single face.
        /// </summary>
        Room FindRoomForSideFace(PlanarFace face, XYZ outwardNormal)
        {
            if (face == null)
            {
                return null;
            }

            return FindRoomForSideFaces(new[] { face }, outwardNormal);
        }

        Room FindRoomForSideFaces(IEnumerable<PlanarFace> faces, XYZ outwardNormal)
        {
            // Null faces are dropped and larger faces are tried first, so the dominant face
            // decides the room.
            List<PlanarFace> candidateFaces = faces
                .Where(face => face != null)
                .OrderByDescending(face => face.Area)
                .ToList();

            // Only the horizontal part of the normal is used, since room tests work in plan. A
            // normal that is almost vertical becomes zero, and then only face centres are tested.
            XYZ direction = new XYZ(outwardNormal.X, outwardNormal.Y, 0.0);
            if (direction.GetLength() > 1e-4)
            {
                direction = direction.Normalize();
            }
            else
            {
                direction = XYZ.Zero;
            }

            foreach (PlanarFace face in candidateFaces)
            {
                XYZ center = GetFaceCenter(face);
                Room room = FindRoomForPoint(center);
                if (room != null)
                {
                    return room;
                }

                // For each face the order is: centre, then offsets along the normal, then offsets
                // against it, all before the next face is tried. Every offset point also gets
                // FindRoomForPoint's four side probes.
                if (direction.GetLength() > 1e-4)
                {
                    foreach (double offset in RoomProbeOffsets)
                    {
                        room = FindRoomForPoint(center + direction.Multiply(offset));
                        if (room != null)
                        {
                            return room;
                        }
                    }

                    // Грань могла быть выбрана с противоположной стороны. Тогда нормаль указывает в помещение,
                    // а пробная точка внешней грани оказывается внутри него.
                    foreach (double offset in RoomProbeOffsets)
                    {
                        room = FindRoomForPoint(center - direction.Multiply(offset));
                        if (room != null)
                        {
                            Trace("Room for stair side wall was found opposite to expected open side."
                                + " FaceCenter=" + FormatPoint(center)
                                + ", Direction=" + FormatPoint(direction)
                                + ", Offset=" + offset.ToString("R", CultureInfo.InvariantCulture));
                            return room;
                        }
                    }
                }
            }

            Trace("Room for stair side wall was not found."
                + " FaceCount=" + candidateFaces.Count.ToString()
                + ", Direction=" + FormatPoint(direction));
            return null;
        }

        /// <summary>
        /// The test point keeps its plan position, but its Z is moved 1 ft above the room's level,
        /// so it falls inside the room's vertical extent whatever the input height. Any exception
        /// counts as outside.
        /// </summary>
        static bool IsPointInRoom(Room room, XYZ point)
        {
            try
            {
                XYZ uvPoint = new XYZ(point.X, point.Y, room.Level.Elevation + 1.0);
                return room.IsPointInRoom(uvPoint);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the element is null or the parameter is missing or read-only; the
        /// value is stored as given, in Revit internal units.
        /// </summary>
        static void SetHeightOffset(Element element, BuiltInParameter parameterId, double value)
        {
            Parameter parameter = element?.get_Parameter(parameterId);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value);
            }
        }

        /// <summary>
        /// Returns the total width of the type's compound structure, or 0 for a null type, a
        /// non-host type, or one without a structure.
        /// </summary>
        static double GetHostTypeThickness(ElementType elementType)
        {
            HostObjAttributes hostType = elementType as HostObjAttributes;
            CompoundStructure structure = hostType?.GetCompoundStructure();
            return structure != null ? structure.GetWidth() : 0.0;
        }

        /// <summary>
        /// A null room writes an empty string, which clears any earlier value.
        /// </summary>
        static void FillRoomListParameter(Element element, Room room)
        {
            Parameter parameter = element?.LookupParameter(RoomListParameterName);
            if (parameter == null || parameter.IsReadOnly)
            {
                return;
            }

            parameter.Set(room == null ? string.Empty : room.Number);
        }

        static void FillRoomListParameter(Element element, IEnumerable<Room> rooms)
        {
            Parameter parameter = element?.LookupParameter(RoomListParameterName);
            if (parameter == null || parameter.IsReadOnly)
            {
                return;
            }

            // Rooms are deduplicated by Id and sorted by number text. Rooms 102, 101 and 102 again
            // give "101; 102"; an empty sequence gives an empty string.
            string number = string.Join("; ", rooms
                .Where(room => room != null)
                .GroupBy(room => room.Id)
                .Select(group => group.First())
                .OrderBy(room => room.Number)
                .Select(room => room.Number));
            parameter.Set(number);
        }

        /// <summary>
        /// Записывает в общие параметры стены данные помещения, где размещена лестница.
        /// </summary>
        static void FillWallRoomParameters(Element wall, Room room)
        {
            // Both a wall and a room are required; otherwise nothing is written.
            if (wall == null || room == null)
            {
                return;
            }

            string number = room.Number;
            string name = room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
            string level = room.Level.Name;
            // AsValueString returns the offset formatted in the project's display units, not the
            // raw internal value.
            string heightOffset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsValueString();

            SetStringParameter(wall, "Th_Номер помещения стены", number);
            SetStringParameter(wall, "Th_Наименование помещения стены", name);
            SetStringParameter(wall, "Th_Уровень размещения стены", level);
            SetStringParameter(wall, "Th_Отметка пола помещения стены", heightOffset);
            // Concat treats a null name as empty, so a room with no name gives a value such as
            // "101. ".
            SetStringParameter(
                wall,
                "Th_Помещение",
                string.Concat(number, ". ", name));
        }

        /// <summary>
        /// Unlike the other setters, the element is not null-checked, so callers must pass a
        /// non-null element; a null value is written as an empty string.
        /// </summary>
        static void SetStringParameter(Element element, string parameterName, string value)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value ?? string.Empty);
            }
        }

        static void SetDoubleParameter(Element element, string parameterName, double value)
        {
            Parameter parameter = element?.LookupParameter(parameterName);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value);
            }
        }

        /// <summary>
        /// Riser shapes with the same trimmed composition share one schedule number. The first
        /// matching shape with a non-blank number supplies it; matches with a blank number are
        /// skipped. When there is no match, a new number is generated.
        /// </summary>
        string GetRiserScheduleNumberForComposition(string composition)
        {
            string normalizedComposition = NormalizeScheduleComposition(composition);
            IEnumerable<DirectShape> riserShapes = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .OfType<DirectShape>()
                .Where(shape => shape.ApplicationId == RiserFinishApplicationId);

            foreach (DirectShape existingShape in riserShapes)
            {
                if (NormalizeScheduleComposition(
                    ReadStringParameter(existingShape, FloorScheduleCompositionParameterName)) != normalizedComposition)
                {
                    continue;
                }

                string existingNumber = ReadStringParameter(existingShape, FloorScheduleNumberParameterName);
                if (!string.IsNullOrWhiteSpace(existingNumber))
                {
                    return existingNumber;
                }
            }

            return GenerateRiserScheduleNumber();
        }

        static string NormalizeScheduleComposition(string composition)
        {
            // Null and whitespace-only compositions both become empty, so they match each other.
            return string.IsNullOrWhiteSpace(composition) ? string.Empty : composition.Trim();
        }

        string GenerateRiserScheduleNumber()
        {
            // Falls back to "П-" when the prefix setting is blank.
            string prefix = string.IsNullOrWhiteSpace(Zalvovik.Settings.Default.draft_Prefix)
                ? "П-"
                : Zalvovik.Settings.Default.draft_Prefix;
            int maximum = 0;

            // Numbers are read from every floor type, using the parameter whose name is held in
            // the settings, and below from every floor-category DirectShape, not only risers.
            // Numbering therefore continues past both sets.
            foreach (FloorType floorType in new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>())
            {
                maximum = Math.Max(maximum, ParseNumberAfterPrefix(
                    ReadStringParameter(floorType, Zalvovik.Settings.Default.draft_FltNum),
                    prefix));
            }

            foreach (DirectShape shape in new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .OfType<DirectShape>())
            {
                maximum = Math.Max(maximum, ParseNumberAfterPrefix(
                    ReadStringParameter(shape, FloorScheduleNumberParameterName),
                    prefix));
            }

            // With existing values "П-3", "П-12" and "X5", the maximum is 12 ("X5" parses to 0),
            // so the result is "П-13".
            return prefix + (maximum + 1).ToString(CultureInfo.InvariantCulture);
        }

        static int ParseNumberAfterPrefix(string value, string prefix)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            string text = value.Trim();
            // The prefix is matched case-insensitively; text without the prefix is parsed whole.
            if (!string.IsNullOrEmpty(prefix)
                && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(prefix.Length);
            }

            // Anything that does not parse gives 0, so it never raises the maximum.
            // NumberStyles.Integer accepts a sign, so "П--2" gives -2, which Math.Max then
            // ignores.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                ? number
                : 0;
        }

        static string ReadStringParameter(Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return string.Empty;
            }

            Parameter parameter = element.LookupParameter(parameterName);
            if (parameter == null)
            {
                return string.Empty;
            }

            // String parameters return their raw text; other storage types return their
            // display-formatted value, which may include units.
            if (parameter.StorageType == StorageType.String)
            {
                return parameter.AsString() ?? string.Empty;
            }

            return parameter.AsValueString() ?? string.Empty;
        }

        static string FormatElementIdValue(ElementId id)
        {
            // Formats the numeric id with the invariant culture, so log text does not depend on
            // the machine's locale.
            return id.Value.ToString(CultureInfo.InvariantCulture);
        }

        static void Trace(string message)
        {
            Core.Diagnostics.PluginLog.Append("StairFinish_trace", message, true);
        }

        static void TraceException(string context, Exception exception)
        {
            // The exception's ToString contains its type, message and stack trace, and goes on the
            // line after the context.
            Trace(context + Environment.NewLine + exception);
        }


        /// <summary>
        /// Builds a multi-line report of the profile's segments in both 3D and frame coordinates.
        /// </summary>
        static string DescribeProfile(CurveLoop profile, RunFrame frame)
        {
            List<Curve> curves = profile.ToList();
            // Start points of all curves plus the end of the last one; for a closed loop the first
            // and last points coincide, which the Closed line tests within 1e-3.
            List<XYZ> points = curves.Select(curve => curve.GetEndPoint(0)).ToList();
            if (curves.Count > 0)
            {
                points.Add(curves[curves.Count - 1].GetEndPoint(1));
            }

            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Profile diagnostics:");
            builder.AppendLine("  Curves=" + curves.Count.ToString());
            // An empty profile reports zero curves and Closed=False.
            builder.AppendLine("  Closed=" + (points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) < 1e-3).ToString());
            builder.AppendLine("  Area2D=" + ProfileLoopArea(points.Select(point => ProfilePoint2D.FromPoint(point, frame, 1e-7)).ToList()).ToString("R", CultureInfo.InvariantCulture));

            for (int i = 0; i < curves.Count; i++)
            {
                Curve curve = curves[i];
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                builder.AppendLine("  Segment " + i.ToString()
                    + ": length=" + curve.Length.ToString("R", CultureInfo.InvariantCulture)
                    + ", start=" + FormatPoint(start)
                    + ", end=" + FormatPoint(end)
                    + ", start2d=(" + frame.AlongCoordinate(start).ToString("R", CultureInfo.InvariantCulture)
                    + ", " + start.Z.ToString("R", CultureInfo.InvariantCulture) + ")"
                    + ", end2d=(" + frame.AlongCoordinate(end).ToString("R", CultureInfo.InvariantCulture)
                    + ", " + end.Z.ToString("R", CultureInfo.InvariantCulture) + ")");
            }

            return builder.ToString();
        }

        static string FormatPoint(XYZ point)
        {
            return "(" + point.X.ToString("R", CultureInfo.InvariantCulture)
                + ", " + point.Y.ToString("R", CultureInfo.InvariantCulture)
                + ", " + point.Z.ToString("R", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Привязывает к категориям общие параметры, которыми управляет скрипт.
        /// </summary>
        void EnsureStairFinishParameterBindings()
        {
            EnsureParameterBinding(
                RoomListParameterName,
                RoomListParameterGuid,
                false,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Ceilings);
            EnsureParameterBinding(
                FinishElementParameterName,
                FinishElementParameterGuid,
                false,
                BuiltInCategory.OST_Floors);
            EnsureParameterBinding(
                FinishAreaParameterName,
                FinishAreaParameterGuid,
                false,
                BuiltInCategory.OST_Floors);
            EnsureParameterBinding(
                FloorScheduleNumberParameterName,
                FloorScheduleNumberParameterGuid,
                false,
                BuiltInCategory.OST_Floors);
            EnsureParameterBinding(
                FloorScheduleCompositionParameterName,
                FloorScheduleCompositionParameterGuid,
                false,
                BuiltInCategory.OST_Floors);
            EnsureParameterBinding(
                StairFinishFlagParameterName,
                StairFinishFlagParameterGuid,
                false,
                BuiltInCategory.OST_Floors);
            EnsureParameterBinding(
                FloorCompositionParameterName,
                FloorCompositionParameterGuid,
                true,
                BuiltInCategory.OST_Floors);
        }

        void EnsureParameterBinding(string parameterName, Guid parameterGuid, bool isTypeBinding, params BuiltInCategory[] categories)
        {
            // A definition that cannot be found is skipped silently, and the parameter stays
            // unbound.
            Definition definition = FindDefinition(parameterName, parameterGuid);
            if (definition == null)
            {
                return;
            }

            CategorySet set = _uiapp.Application.Create.NewCategorySet();
            foreach (BuiltInCategory category in categories)
            {
                set.Insert(_doc.Settings.Categories[category]);
            }

            Binding binding = isTypeBinding
                ? (Binding)_uiapp.Application.Create.NewTypeBinding(set)
                : _uiapp.Application.Create.NewInstanceBinding(set);
            // ReInsert replaces an existing binding, so rerunning updates the categories. It
            // returns false when the definition is not bound yet, and the binding is then
            // inserted.
            if (!_doc.ParameterBindings.ReInsert(definition, binding))
            {
                _doc.ParameterBindings.Insert(definition, binding);
            }
        }
    }
}
