/*
 * Rebuilds, for a given list of Revit rooms, the text parameters that list finish types with their
 * areas, and can export them together with other room values to an Excel sheet. Wall finishes are
 * tied to a room by three text parameters on each wall, which must equal the room's level name,
 * number and name; apron family instances hosted on such a wall add their area under their own
 * type name. On request, floor and ceiling finishes are tied to rooms by geometry instead: up to
 * four points sampled on an element's top face (floors) or bottom face (ceilings) are moved 500 mm
 * up or down and tested against room solids, and the first room that contains a moved point
 * receives the element's whole area. Room parameters are written inside one transaction. The
 * export that follows reuses the in-memory wall groups and either the recalculated floor and
 * ceiling entries or the text parsed back from the room parameters, and each floor or ceiling
 * recalculation also writes a plain-text diagnostic log.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using static WallsInRoom.WallIsInRoom_MainActions;
using Core;
using CellValue = DocumentFormat.OpenXml.Spreadsheet.CellValue;
using Column = DocumentFormat.OpenXml.Spreadsheet.Column;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;

namespace podschet_otdelki
{
    /// <summary>
    /// Has no instance state: FindWalls is the only public entry, and every helper is static and
    /// gets what it needs through its arguments.
    /// </summary>
    public class FindAllWalls
    {
        /// <summary>
        /// Parameter names are looked up with LookupParameter, so each must match the project's
        /// shared or project parameter name exactly, Cyrillic letters and the "Th_" prefix
        /// included; a missing parameter reads as null or 0 and is never written.
        /// </summary>
        private const string FinishElementParameterName = "Th_Элемент отделки";
        private const string RoomListParameterName = "Th_В каких помещениях";
        /// <summary>
        /// Rewritten on every run for every room passed in, so any manual edits to this room
        /// parameter are lost.
        /// </summary>
        private const string RoomWallFinishListParameterName = "Th_Перечень отделочных слоев в помещении";
        /// <summary>
        /// Rewritten only when recalculateFloorFinishList is true; otherwise the export parses its
        /// current text back into type/area pairs.
        /// </summary>
        private const string RoomFloorFinishListParameterName = "Th_Перечень полов в помещении";
        /// <summary>
        /// Handled like the floor list: rewritten only when recalculateCeilingFinishList is true,
        /// otherwise parsed for the export.
        /// </summary>
        private const string RoomCeilingFinishListParameterName = "Th_Перечень потолков в помещении";
        /// <summary>
        /// Read first by GetFloorFinishArea; only a value above zero wins over the host area and
        /// the face-area estimate.
        /// </summary>
        private const string FinishAreaParameterName = "Th_Площадь элемента отделки";
        private const string StairFinishFlagParameterName = "Th_Служит отделкой лестницы";
        /// <summary>
        /// Compared after trimming and without regard to case, so " да" also marks an element as a
        /// finish.
        /// </summary>
        private const string YesValue = "Да";
        private const double ProjectionExtrusionHeight = 1.0;
        private const double MinimumProjectedIntersectionArea = 0.1;
        /// <summary>
        /// 500 mm in Revit's internal feet (500 / 304.8 ≈ 1.6404 ft); floors move their sample
        /// points up by it and ceilings move theirs down, and the logs multiply it back by 304.8 to
        /// print 500.
        /// </summary>
        private const double FloorRoomProbeOffset = 500.0 / 304.8;
        /// <summary>
        /// Threshold in square metres that only adds the SMALL_AREA marker to log lines; it has no
        /// effect on which entries are produced. Ceiling logs use it too.
        /// </summary>
        private const double SmallFloorAreaForLog = 0.5;
        private const int FloorRoomSampleGridSize = 7;
        private const int PreciseFloorRoomRandomSampleCount = 50;
        /// <summary>
        /// Sampling of a floor or ceiling face stops as soon as this many distinct valid points are
        /// collected, out of at most 50 attempts.
        /// </summary>
        private const int DraftFloorRoomSampleLimit = 4;
        
        /// <summary>
        /// Runs the whole job: collects room solids and, on request, floor and ceiling entries,
        /// then groups wall and apron areas per room and writes the room parameters inside one
        /// transaction, commits, and only then builds the workbook. openFile has an effect only
        /// when exportToExcel is true, because the method returns before the file step otherwise.
        /// Every wall is scanned again for each room, so the cost grows with rooms × walls.
        /// </summary>
        public void FindWalls(Document doc, bool openFile, bool exportToExcel, List<Room> rooms, bool recalculateFloorFinishList = false, bool recalculateCeilingFinishList = false)
        {
            int s = 0;
            // Filled inside the transaction and read again by the Excel export after it.
            List<RoomWalls> allRoomWalls = new List<RoomWalls>();
            // Assigned in both branches inside the transaction and read again by the export after
            // it, so an empty list stands for "not recalculated".
            List<FinishElementArea> allFloorFinishAreas;
            List<FinishElementArea> allCeilingFinishAreas;

            // An open transaction is needed because SetStringParameter changes room parameters;
            // the geometry queries also run inside it, and nothing is kept if an exception escapes
            // before Commit.
            using (Transaction transaction = new Transaction(doc, "Составление перечня отделочных слоев в помещениях"))
            {
                transaction.Start();

                // Aprons are collected once, before the room loop, so each matched wall can look
                // up the aprons it hosts without another document scan.
                List<FamilyInstance> samples = new List<FamilyInstance>();
                // Built once and shared by the floor and ceiling passes; a room whose geometry
                // calculation throws or gives zero volume is absent from the dictionary and cannot
                // be matched by geometry.
                var roomSolids = BuildRoomSolids(doc, rooms);
                // With the flag off no floor element is examined, no floor log is written, and the
                // room loop leaves the floor parameter unchanged.
                allFloorFinishAreas = recalculateFloorFinishList
                    ? CollectFloorFinishAreas(doc, rooms, roomSolids)
                    : new List<FinishElementArea>();
                allCeilingFinishAreas = recalculateCeilingFinishList
                    ? CollectCeilingFinishAreas(doc, rooms, roomSolids)
                    : new List<FinishElementArea>();

                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
                {
                    var sampleItem = (FamilyInstance)e;
                    // Any exception while reading an instance, such as a type that lacks the
                    // comment parameter, simply drops that instance from the apron list.
                    try
                    {
                        // An apron counts with the wall it is placed on; one without a host wall is left out.
                        if (sampleItem.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS).AsString() != "Фартук" || sampleItem.Host == null)
                        {
                            continue;
                        }

                        samples.Add(sampleItem);
                    }
                    catch { }
                }

                // Per room, sortedTypeName keeps each type name once and listTypeArea holds the
                // running area for that name; the two lists are kept in step by adding a name to
                // both at the same time.
                foreach (var room in rooms)
                {
                    List<string> sortedTypeName = new List<string>();
                    List<TypeArea> listTypeArea = new List<TypeArea>();

                    foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Wall)))
                    {
                        var wall = (Wall)e;

                        // Wall-class elements are kept only when their category id, compared
                        // through Utils.GetValueOfID, equals OST_Walls.
                        if (Utils.GetValueOfID(wall.Category.Id) != (int)BuiltInCategory.OST_Walls)
                        {
                            continue;
                        }

                        // No geometry is used for walls: all three text values must equal the
                        // room's level name, number and name exactly, by case-sensitive string
                        // equality, for the wall to count.
                        if (wall.LookupParameter("Th_Уровень размещения стены").AsString() == room.get_Parameter(BuiltInParameter.ROOM_LEVEL_NAME).AsString() &&
                            wall.LookupParameter("Th_Номер помещения стены").AsString() == room.get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString() &&
                            wall.LookupParameter("Th_Наименование помещения стены").AsString() == room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString())
                        {
                            // Walls are grouped by wall.Name; for example, two matched walls of
                            // the same type with 100 ft² and 50 ft² give one entry of 150 ft².
                            if (sortedTypeName.Contains(wall.Name))
                            {
                                foreach (var ta in listTypeArea)
                                {
                                    if (wall.Name == ta.Type)
                                    {
                                        // HOST_AREA_COMPUTED is in internal square feet;
                                        // conversion to square metres happens only when text or
                                        // cells are written.
                                        ta.Area += wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                listTypeArea.Add(new TypeArea()
                                {
                                    Type = wall.Name,
                                    Area = wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble(),
                                });
                                sortedTypeName.Add(wall.Name);
                                s++;
                            }

                            // Aprons hosted on this wall are grouped by their own type name; if it
                            // equals a wall type name already in the list, the apron area is added
                            // to that wall group instead of forming a new line.
                            if (samples.Any())
                            {
                                foreach (var sample in samples)
                                {
                                    if (Utils.GetValueOfID(sample.Host.Id) == Utils.GetValueOfID(wall.Id))
                                    {
                                        if (sortedTypeName.Contains(sample.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).AsString()))
                                        {
                                            foreach (var ta in listTypeArea)
                                            {
                                                if (sample.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).AsString() == ta.Type)
                                                {
                                                    // Apron area comes from the instance parameter named
                                                    // "Площадь", which must exist on the apron family
                                                    // for this line to succeed.
                                                    ta.Area += sample.LookupParameter("Площадь").AsDouble();
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            listTypeArea.Add(new TypeArea()
                                            {
                                                Type = sample.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).AsString(),
                                                Area = sample.LookupParameter("Площадь").AsDouble(),
                                            });
                                            sortedTypeName.Add(sample.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).AsString());
                                            s++;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Sorting in current-culture order affects only the parameter text;
                    // listTypeArea keeps scan order, and that order is what the export uses for
                    // the wall rows.
                    sortedTypeName.Sort();
                    // A missing or read-only parameter is skipped silently by SetStringParameter,
                    // so the room keeps its old text.
                    SetStringParameter(room, RoomWallFinishListParameterName, BuildTypeAreaParameterValue(sortedTypeName, listTypeArea));
                    if (recalculateFloorFinishList)
                    {
                        // Floor entries are matched to this room by room number alone, and the
                        // text is numbered "1. ", "2. " and so on, unlike the wall list.
                        SetStringParameter(room, RoomFloorFinishListParameterName, BuildRoomFinishParameterValue(room, allFloorFinishAreas));
                    }

                    if (recalculateCeilingFinishList)
                    {
                        SetStringParameter(room, RoomCeilingFinishListParameterName, BuildRoomFinishParameterValue(room, allCeilingFinishAreas));
                    }

                    // Carries the room and its unsorted wall groups into the export, which runs
                    // after the transaction has closed.
                    RoomWalls rW = new RoomWalls
                    {
                        CertainRoom = room,
                        TypeAreas = listTypeArea
                    };

                    allRoomWalls.Add(rW);
                    s++;
                }

                // Committing before the export means the rewritten room parameters are stored even
                // if building the workbook fails later.
                transaction.Commit();
            }

            // Without export the method ends here, so openFile is ignored.
            if (!exportToExcel) return;

            // The timestamp in the name makes each run produce a new file in the configured export
            // folder.
            var filePath = BuildExportFileName(doc);

            using (SpreadsheetDocument spreadsheet = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = spreadsheet.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var fv = new FileVersion();
                fv.ApplicationName = "Microsoft Office Excel";
                // The worksheet starts with an empty SheetData; rows are appended once the total
                // row count is known.
                worksheetPart.Worksheet = new Worksheet(new SheetData());

                // The stylesheet fixes the style indexes passed to InsertCell: 1 is the header
                // format (bold, underlined Times New Roman) and 2 is the data format (plain Times
                // New Roman).
                WorkbookStylesPart stylesheet = workbookPart.AddNewPart<WorkbookStylesPart>();
                stylesheet.Stylesheet = GenerateStyleSheet();
                stylesheet.Stylesheet.Save();

                Sheets sheets = spreadsheet.WorkbookPart.Workbook.AppendChild(new Sheets());
                var sheet = new Sheet { Id = spreadsheet.WorkbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Ведомость отделки" };
                sheets.Append(sheet);
                SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                // A new worksheet has no Columns element, so one is created; it is inserted at
                // position 0 because the spreadsheet schema requires column definitions before
                // SheetData.
                Columns columns = worksheetPart.Worksheet.GetFirstChild<Columns>();
                if (columns == null)
                {
                    columns = new Columns();
                }
                // One width per exported column, 1 to 20, in the same order as the headers below;
                // 40-wide columns hold type names and descriptions.
                columns.Append(new Column() { Min = 1, Max = 1, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 2, Max = 2, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 3, Max = 3, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 4, Max = 4, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 5, Max = 5, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 6, Max = 6, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 7, Max = 7, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 8, Max = 8, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 9, Max = 9, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 10, Max = 10, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 11, Max = 11, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 12, Max = 12, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 13, Max = 13, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 14, Max = 14, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 15, Max = 15, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 16, Max = 16, Width = 10, CustomWidth = true });
                columns.Append(new Column() { Min = 17, Max = 17, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 18, Max = 18, Width = 30, CustomWidth = true });
                columns.Append(new Column() { Min = 19, Max = 19, Width = 40, CustomWidth = true });
                columns.Append(new Column() { Min = 20, Max = 20, Width = 10, CustomWidth = true });
                worksheetPart.Worksheet.InsertAt(columns, 0);

                // The first pass over the rooms computes or parses the floor and ceiling lists
                // once; the second pass reads them from these dictionaries, so both passes use the
                // same data.
                Dictionary<ElementId, List<TypeArea>> floorTypeAreasByRoom = new Dictionary<ElementId, List<TypeArea>>();
                Dictionary<ElementId, List<TypeArea>> ceilingTypeAreasByRoom = new Dictionary<ElementId, List<TypeArea>>();
                // Starts at 1 to reserve the header row.
                var rowCount = 1;
                foreach (var item in allRoomWalls)
                {
                    var room = item?.CertainRoom;
                    if (room == null) continue;

                    // Recalculated entries are grouped and sorted fresh; otherwise the room
                    // parameter text is parsed, which turns "1. Ламинат - 12.5 м²" back into type
                    // "Ламинат" with 12.5 × 10.7639 ≈ 134.55 ft².
                    var floorTypeAreas = recalculateFloorFinishList
                        ? BuildRoomFinishTypeAreas(room, allFloorFinishAreas)
                        : ParseTypeAreaParameterValue(GetStringParameterValue(room, RoomFloorFinishListParameterName));
                    var ceilingTypeAreas = recalculateCeilingFinishList
                        ? BuildRoomFinishTypeAreas(room, allCeilingFinishAreas)
                        : ParseTypeAreaParameterValue(GetStringParameterValue(room, RoomCeilingFinishListParameterName));
                    floorTypeAreasByRoom[room.Id] = floorTypeAreas;
                    ceilingTypeAreasByRoom[room.Id] = ceilingTypeAreas;

                    var wallTypeAreas = item.TypeAreas ?? new List<TypeArea>();
                    // Each room takes as many rows as its longest list, and at least one; for
                    // example, 3 wall types, 1 floor and 2 ceilings need 3 rows.
                    rowCount += Math.Max(1, Math.Max(wallTypeAreas.Count,
                        Math.Max(floorTypeAreas.Count, ceilingTypeAreas.Count)));
                }

                // A dummy row sits at list index 0 so that rows[i] has RowIndex i; it is never
                // appended to SheetData.
                List<Row> rows = new List<Row>();
                rows.Add(new Row());
                for (var i = 1; i <= rowCount; i++)
                {
                    var nrow = new Row();
                    nrow.RowIndex = (uint)i;
                    sheetData.Append(nrow);
                    rows.Add(nrow);
                }


                // index is the 1-based sheet row being written; the header uses row 1 and room
                // data starts at row 2.
                var index = 1;

                InsertCell(rows[index], GetExcelColumnName(1), "Н. Пом", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(2), "Наименование", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(3), "Площадь, м2", CellValues.String, 1);

                InsertCell(rows[index], GetExcelColumnName(4), "Кат. пом.", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(5), "Отделка пола", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(6), "Площадь, м2", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(7), "Виды полов в помещении", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(8), "Площадь пола, м2", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(9), "Отделка стен", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(10), "Общая площадь стен, м2", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(11), "Виды отделки в помещении", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(12), "Площадь, м2", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(13), "Площадь дверных откосов, м2", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(14), "Площадь оконных откосов, м2", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(15), "Тип плинтуса", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(16), "Длина плинтуса", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(17), "Отделка потолка", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(18), "Площадь, м2", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(19), "Виды потолков в помещении", CellValues.String, 1);
                InsertCell(rows[index], GetExcelColumnName(20), "Площадь потолка, м2", CellValues.String, 1);
                index += 1;

                // Same order and the same null-room skip as the first pass, so the rows written
                // here add up exactly to the rowCount reserved above.
                foreach (var item in allRoomWalls)
                {
                    var room = item?.CertainRoom;
                    if (room == null) continue;

                    // Every room that reaches this point was stored in the first pass; the
                    // empty-list fallback only guards the lookup.
                    var floorTypeAreas = floorTypeAreasByRoom.ContainsKey(room.Id)
                        ? floorTypeAreasByRoom[room.Id]
                        : new List<TypeArea>();
                    var ceilingTypeAreas = ceilingTypeAreasByRoom.ContainsKey(room.Id)
                        ? ceilingTypeAreasByRoom[room.Id]
                        : new List<TypeArea>();
                    var wallTypeAreas = item.TypeAreas ?? new List<TypeArea>();
                    var roomRowCount = Math.Max(1, Math.Max(wallTypeAreas.Count, Math.Max(floorTypeAreas.Count, ceilingTypeAreas.Count)));

                    // Room-level values go only on the first row of the room's block; continuation
                    // rows leave those columns empty.
                    InsertCell(rows[index], GetExcelColumnName(1), GetRoomNumber(room), CellValues.String, 2);
                    InsertCell(rows[index], GetExcelColumnName(2), GetRoomName(room), CellValues.String, 2);
                    // Number cells get invariant-culture text, so the decimal separator is always
                    // a point whatever the user's locale.
                    InsertCell(rows[index], GetExcelColumnName(3), Utils.ConvertSQPoundsToSqM(room.Area).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);

                    // These parameter names come from Zalvovik.Settings; a blank setting makes
                    // GetStringParameterValue return an empty string, and a missing parameter
                    // gives a cell with empty text.
                    InsertCell(rows[index], GetExcelColumnName(4), GetStringParameterValue(room, Zalvovik.Settings.Default.kat_pozh), CellValues.String, 2);
                    InsertCell(rows[index], GetExcelColumnName(5), GetStringParameterValue(room, Zalvovik.Settings.Default.fl_finish), CellValues.String, 2);
                    // Fixed parameter names are read with GetDoubleParameterValue, which yields 0
                    // for a missing parameter, so such a room shows 0 instead of failing.
                    InsertCell(rows[index], GetExcelColumnName(6), Utils.ConvertSQPoundsToSqM(GetDoubleParameterValue(room, "Th_Площадь отделки пола")).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                    InsertCell(rows[index], GetExcelColumnName(9), GetStringParameterValue(room, Zalvovik.Settings.Default.wall_finish), CellValues.String, 2);
                    InsertCell(rows[index], GetExcelColumnName(10), Utils.ConvertSQPoundsToSqM(GetDoubleParameterValue(room, "Th_Площадь отделки стен")).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                    InsertCell(rows[index], GetExcelColumnName(13), Utils.ConvertSQPoundsToSqM(GetDoubleParameterValue(room, "Th_Площадь дверных откосов")).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                    InsertCell(rows[index], GetExcelColumnName(14), Utils.ConvertSQPoundsToSqM(GetDoubleParameterValue(room, "Th_Площадь оконных откосов")).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                    InsertCell(rows[index], GetExcelColumnName(15), GetStringParameterValue(room, Zalvovik.Settings.Default.base_finish), CellValues.String, 2);
                    // Skirting length is a length, not an area, hence the separate
                    // Utils.ConvertPoundsToMeters conversion.
                    InsertCell(rows[index], GetExcelColumnName(16), Utils.ConvertPoundsToMeters(GetDoubleParameterValue(room, "Th_Длина плинтуса")).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                    InsertCell(rows[index], GetExcelColumnName(17), GetStringParameterValue(room, Zalvovik.Settings.Default.ceiling_finish), CellValues.String, 2);
                    InsertCell(rows[index], GetExcelColumnName(18), Utils.ConvertSQPoundsToSqM(GetDoubleParameterValue(room, "Th_Площадь отделки потолка")).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);

                    // Row i of the block holds the i-th floor, wall and ceiling entry side by
                    // side; for example, a block of 3 starting at index 5 fills rows 5, 6 and 7
                    // and leaves index at 7.
                    for (var i = 0; i < roomRowCount; i++)
                    {
                        // The first entry shares the row with the room-level values, so index
                        // advances only for later entries.
                        if (i > 0)
                        {
                            index += 1;
                        }

                        if (i < floorTypeAreas.Count)
                        {
                            InsertCell(rows[index], GetExcelColumnName(7), floorTypeAreas[i].Type, CellValues.String, 2);
                            InsertCell(rows[index], GetExcelColumnName(8), Utils.ConvertSQPoundsToSqM(floorTypeAreas[i].Area).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                        }

                        if (i < wallTypeAreas.Count)
                        {
                            InsertCell(rows[index], GetExcelColumnName(11), wallTypeAreas[i].Type, CellValues.String, 2);
                            InsertCell(rows[index], GetExcelColumnName(12), Utils.ConvertSQPoundsToSqM(wallTypeAreas[i].Area).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                        }

                        if (i < ceilingTypeAreas.Count)
                        {
                            InsertCell(rows[index], GetExcelColumnName(19), ceilingTypeAreas[i].Type, CellValues.String, 2);
                            InsertCell(rows[index], GetExcelColumnName(20), Utils.ConvertSQPoundsToSqM(ceilingTypeAreas[i].Area).ToString(CultureInfo.InvariantCulture), CellValues.Number, 2);
                        }
                    }

                    // Moves from the block's last row to the next room's first row (7 to 8 in the
                    // example above).
                    index += 1;
                }

                workbookPart.Workbook.Save();
                spreadsheet.Dispose();
            }

            // UseShellExecute lets the operating system open the .xlsx with its associated
            // application instead of running it as a program.
            if (openFile)
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo(filePath)
                {
                    UseShellExecute = true
                };

                System.Diagnostics.Process.Start(startInfo);
            }
        }

        /// <summary>
        /// Produces single-room floor entries for every non-type element in the floor category that
        /// counts as a finish and has a positive area. Geometry is tried first; only stair-riser
        /// DirectShapes fall back to their room-list parameter, and any other element that geometry
        /// cannot place is logged and left out. The diagnostic log is built in memory and written
        /// once at the end.
        /// </summary>
        private static List<FinishElementArea> CollectFloorFinishAreas(
            Document doc,
            IList<Room> rooms,
            IReadOnlyDictionary<ElementId, Solid> roomSolids)
        {
            var result = new List<FinishElementArea>();
            var logPath = BuildFloorRecalculationLogPath(doc);
            var log = CreateFloorRecalculationLogHeader(doc, rooms, logPath);
            // One time-seeded Random serves every element; only sample points after the face
            // centre depend on it, so results can differ between runs only for elements whose
            // centre probe finds no room.
            var random = new Random();

            // The floor category can include DirectShape elements, which is why the stair-riser
            // check below applies here.
            foreach (var element in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Floors)
                         .WhereElementIsNotElementType())
            {
                // An element counts as a finish when its finish flag equals "Да" or when it is a
                // non-structural floor; anything else is logged as skipped.
                if (!IsMarkedAsFinishElement(element))
                {
                    AppendFloorSkipLog(log, doc, element, "Элемент не помечен как отделочный и не является ненесущим перекрытием.");
                    continue;
                }

                var finishType = GetElementTypeName(doc, element);
                // Room numbers from the element's own parameter are used only for the log and the
                // stair-riser fallback, never for the geometric match.
                var candidateRoomNumbers = ParseRoomNumbers(GetStringParameterValue(element, RoomListParameterName));
                var floorArea = GetFloorFinishArea(element);
                AppendFloorCandidateLog(log, doc, element, finishType, floorArea, candidateRoomNumbers);

                // Elements with no usable area are dropped before any geometry work.
                if (floorArea <= 0)
                {
                    AppendFloorSkipLog(log, doc, element, "Площадь элемента не определена или равна нулю.");
                    continue;
                }

                // On success the whole element area is credited to a single room, even if the
                // floor extends into several rooms.
                if (TryAddDraftStyleFloorRoomAreas(doc, element, rooms, roomSolids, finishType, floorArea, random, log, result))
                {
                    continue;
                }

                // Reached only after geometry failed; a stair-riser DirectShape then splits its
                // area evenly over the rooms listed in its parameter.
                if (IsStairRiserDirectShape(element))
                {
                    AddAreasFromRoomParameter(element, finishType, floorArea, result);
                    AppendFloorFallbackLog(log, element, candidateRoomNumbers);
                    continue;
                }

                // Th_В каких помещениях у DirectShape может быть косвенным: Walls/Doors/Columns и т.п.
                // Для DWG-подложек такой параметр создает ложные SKIP (например DWGID...),
                // поэтому после провала точного расчета по геометрии не падаем обратно на параметр.
                AppendFloorFallbackLog(log, element, candidateRoomNumbers);
                continue;
            }

            // The summary lists every entry returned, so the log can be compared line by line with
            // the rebuilt floor parameters.
            AppendFloorRecalculationSummary(log, result);
            WriteFloorRecalculationLog(logPath, log);
            return result;
        }

        /// <summary>
        /// Sample points are tried in order, each moved FloorRoomProbeOffset up, and for each point
        /// the rooms are tried in list order; the first room whose solid contains the moved point
        /// receives an entry with the full floor area, and the method returns true at once. False
        /// means no sample point could be made or no moved point fell inside any room solid.
        /// </summary>
        private static bool TryAddDraftStyleFloorRoomAreas(
            Document doc,
            Element floor,
            IList<Room> rooms,
            IReadOnlyDictionary<ElementId, Solid> roomSolids,
            string finishType,
            double floorArea,
            Random random,
            StringBuilder log,
            ICollection<FinishElementArea> result)
        {
            var samplePoints = GetDraftStyleFloorRoomSamplePoints(doc, floor, random);
            // Returning false lets the caller try the stair-riser branch or ignore the element.
            if (samplePoints.Count == 0)
            {
                AppendFloorSkipLog(log, doc, floor, "Не удалось получить контрольные точки верхней грани.");
                return false;
            }

            AppendFloorSamplePointsLog(log, floor, samplePoints);

            foreach (var samplePoint in samplePoints)
            {
                // The test uses the space 500 mm above the floor finish rather than the face point
                // itself; for example, a sample at Z = 0 is probed at Z ≈ 1.6404 ft.
                var probePoint = samplePoint + XYZ.BasisZ.Multiply(FloorRoomProbeOffset);
                AppendFloorProbeLog(log, samplePoint, probePoint);

                foreach (var room in rooms)
                {
                    // Entries are keyed by room number, so a room without a number can never
                    // receive one.
                    var roomNumber = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
                    if (string.IsNullOrWhiteSpace(roomNumber))
                    {
                        continue;
                    }

                    // Trimmed so it matches GetRoomNumber, which BuildRoomFinishTypeAreas uses
                    // when it looks the entries up later.
                    roomNumber = roomNumber.Trim();
                    // Rooms whose solid could not be built are passed over instead of failing the
                    // whole element.
                    if (!roomSolids.TryGetValue(room.Id, out var roomSolid) || roomSolid == null || roomSolid.Volume <= 0)
                    {
                        continue;
                    }

                    if (!IsPointBelongsToRoomSolid(probePoint, roomSolid))
                    {
                        continue;
                    }

                    result.Add(new FinishElementArea
                    {
                        Type = finishType,
                        Area = floorArea,
                        RoomNumbers = new HashSet<string> { roomNumber }
                    });
                    AppendFloorAcceptedLog(log, doc, floor, finishType, floorArea, room, samplePoint, probePoint);
                    return true;
                }
            }

            AppendFloorSkipLog(log, doc, floor, "Ни одна конечная точка короткого вертикального вектора не попала внутрь solid помещений.");
            return false;
        }

        /// <summary>
        /// Builds up to DraftFloorRoomSampleLimit points on the floor's top face. The first attempt
        /// is the centre of the face's UV box; later attempts pick random UVs on a 1/50 grid
        /// strictly inside the box, since Next(1, 50) yields 1 to 49. For a U range 0 to 10 that
        /// gives U = 0.2, 0.4 … 9.8. Each candidate must pass IsDraftStyleFloorFacePointValid, and
        /// an empty list means no upper face was found.
        /// </summary>
        private static List<XYZ> GetDraftStyleFloorRoomSamplePoints(Document doc, Element floor, Random random)
        {
            var floorFace = TryGetDraftStyleUpperFace(floor);
            if (floorFace == null)
            {
                return new List<XYZ>();
            }

            var uv = floorFace.GetBoundingBox();
            var samplePoints = new List<XYZ>();
            var modelWidth = uv.Max.U - uv.Min.U;
            var modelHeight = uv.Max.V - uv.Min.V;

            for (var i = 0; i < 50; i++)
            {
                XYZ newPoint;
                // With a zero-width or zero-height UV box every attempt evaluates the centre, and
                // the duplicate check then allows at most one point.
                if (i == 0 || modelWidth <= 0 || modelHeight <= 0)
                {
                    newPoint = floorFace.Evaluate((uv.Min + uv.Max) / 2);
                }
                else
                {
                    var randomUv = new UV(
                        uv.Min.U + modelWidth / 50 * random.Next(1, 50),
                        uv.Min.V + modelHeight / 50 * random.Next(1, 50));
                    newPoint = floorFace.Evaluate(randomUv);
                }

                // A UV inside the bounding box can still fall outside the trimmed face, for
                // example in an L-shaped floor or an opening; the validity check drops such points
                // and near-duplicates.
                if (IsDraftStyleFloorFacePointValid(doc, floorFace, newPoint, samplePoints))
                {
                    samplePoints.Add(newPoint);
                }

                if (samplePoints.Count == DraftFloorRoomSampleLimit)
                {
                    break;
                }
            }

            return samplePoints;
        }

        /// <summary>
        /// Picks, among the element's solid faces, the one whose UV-box centre lies highest in Z;
        /// for equal heights the face found first stays, and elements with no solid geometry give
        /// null.
        /// </summary>
        private static Face TryGetDraftStyleUpperFace(Element floor)
        {
            var geometryOptions = new Options
            {
                ComputeReferences = true
            };
            var geometry = floor.get_Geometry(geometryOptions);
            if (geometry == null)
            {
                return null;
            }

            // If the first geometry object is itself a solid, only that solid is searched;
            // otherwise every solid is collected, including those nested in geometry instances.
            var solid = geometry.FirstOrDefault() as Solid;
            var solids = solid != null ? new[] { solid } : EnumerateSolids(geometry);
            Face upperFace = null;
            var upperElevation = double.NegativeInfinity;

            foreach (var candidateSolid in solids)
            {
                if (candidateSolid == null || candidateSolid.Volume <= 0)
                {
                    continue;
                }

                foreach (Face face in candidateSolid.Faces)
                {
                    var bb = face.GetBoundingBox();
                    var point = face.Evaluate((bb.Min + bb.Max) / 2);
                    if (point.Z > upperElevation)
                    {
                        upperElevation = point.Z;
                        upperFace = face;
                    }
                }
            }

            return upperFace;
        }

        /// <summary>
        /// Accepts a point when a 1 ft vertical segment starting at it overlaps the face and no
        /// accepted point lies within the application's ShortCurveTolerance; any exception while
        /// building or intersecting the segment rejects the point.
        /// </summary>
        private static bool IsDraftStyleFloorFacePointValid(
            Document doc,
            Face upperFace,
            XYZ point,
            IEnumerable<XYZ> existingPoints)
        {
            try
            {
                var verticalLine = Line.CreateBound(point, new XYZ(point.X, point.Y, point.Z + 1));
                if (upperFace.Intersect(verticalLine) != SetComparisonResult.Overlap)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // The random grid can repeat the same UV, so near-duplicate points are rejected here
            // instead of being probed twice.
            return !existingPoints.Any(existing =>
                existing.DistanceTo(point) <= doc.Application.ShortCurveTolerance);
        }

        /// <summary>
        /// The project name is cleaned of invalid file-name characters before
        /// Core.Diagnostics.PluginLog builds the path from it.
        /// </summary>
        private static string BuildFloorRecalculationLogPath(Document doc)
        {
            return Core.Diagnostics.PluginLog.CreateRunLogPath("FinishPodschet_floor_recalc", GetSafeProjectName(doc));
        }

        /// <summary>
        /// The header records the run settings, the 500 mm probe offset and the SMALL_AREA
        /// threshold, so a log can be read without the code at hand.
        /// </summary>
        private static StringBuilder CreateFloorRecalculationLogHeader(Document doc, IList<Room> rooms, string logPath)
        {
            var log = new StringBuilder();
            log.AppendLine("Диагностика пересчета перечня полов в помещениях");
            log.AppendLine($"Дата: {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
            log.AppendLine($"Документ: {doc.Title}");
            log.AppendLine($"Путь лога: {logPath}");
            log.AppendLine($"Количество помещений в расчете: {rooms.Count}");
            log.AppendLine($"Короткий вертикальный вектор вверх, мм: {FormatDouble(FloorRoomProbeOffset * 304.8)}");
            log.AppendLine($"Порог малой площади для пометки SMALL_AREA, м2: {FormatDouble(SmallFloorAreaForLog)}");
            log.AppendLine(new string('-', 100));
            return log;
        }

        /// <summary>
        /// Written for every floor that passed the finish check, before geometry is tried, so each
        /// later ADD or SKIP line follows the element's own block.
        /// </summary>
        private static void AppendFloorCandidateLog(
            StringBuilder log,
            Document doc,
            Element floor,
            string finishType,
            double area,
            IEnumerable<string> candidateRoomNumbers)
        {
            log.AppendLine("FLOOR");
            log.AppendLine($"  Id: {Utils.GetValueOfID(floor.Id)}");
            log.AppendLine($"  UniqueId: {floor.UniqueId}");
            log.AppendLine($"  Class: {floor.GetType().FullName}");
            log.AppendLine($"  Name: {floor.Name}");
            log.AppendLine($"  Type: {finishType}");
            log.AppendLine($"  Level: {GetElementLevelName(doc, floor)}");
            log.AppendLine($"  Category: {floor.Category?.Name}");
            log.AppendLine($"  Area ft2: {FormatDouble(area)}");
            // Example: 5 ft² is printed as 0.4645 m² with SMALL_AREA, because it is at or below
            // the 0.5 m² threshold.
            log.AppendLine($"  Area m2: {FormatDouble(ToSquareMeters(area))}{(ToSquareMeters(area) <= SmallFloorAreaForLog ? " SMALL_AREA" : string.Empty)}");
            log.AppendLine($"  Th_Элемент отделки: {GetStringParameterValue(floor, FinishElementParameterName) ?? "<пусто>"}");
            log.AppendLine($"  Несущая конструкция: {GetStructuralFlagValue(floor)}");
            log.AppendLine($"  Th_В каких помещениях: {GetStringParameterValue(floor, RoomListParameterName) ?? "<пусто>"}");
            log.AppendLine($"  Распознанные помещения из параметра: {string.Join(", ", candidateRoomNumbers ?? Enumerable.Empty<string>())}");
            log.AppendLine($"  BoundingBox: {FormatBoundingBox(floor.get_BoundingBox(null))}");
        }

        private static void AppendFloorSamplePointsLog(
            StringBuilder log,
            Element floor,
            IList<XYZ> samplePoints)
        {
            log.AppendLine($"  Sample points for floor {Utils.GetValueOfID(floor.Id)}: {samplePoints.Count}");
            for (var i = 0; i < samplePoints.Count; i++)
            {
                log.AppendLine($"    sample[{i}]: {FormatXyz(samplePoints[i])}");
            }
        }

        private static void AppendFloorProbeLog(
            StringBuilder log,
            XYZ samplePoint,
            XYZ probePoint)
        {
            log.AppendLine($"    probe: sample={FormatXyz(samplePoint)} -> end={FormatXyz(probePoint)}");
        }

        private static void AppendFloorAcceptedLog(
            StringBuilder log,
            Document doc,
            Element floor,
            string finishType,
            double floorArea,
            Room room,
            XYZ samplePoint,
            XYZ probePoint)
        {
            var roomNumber = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "<без номера>";
            var roomName = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "<без имени>";
            log.AppendLine("  ADD");
            log.AppendLine($"    FloorId: {Utils.GetValueOfID(floor.Id)}");
            log.AppendLine($"    FloorUniqueId: {floor.UniqueId}");
            log.AppendLine($"    Type: {finishType}");
            log.AppendLine($"    Area m2: {FormatDouble(ToSquareMeters(floorArea))}{(ToSquareMeters(floorArea) <= SmallFloorAreaForLog ? " SMALL_AREA" : string.Empty)}");
            log.AppendLine($"    RoomId: {Utils.GetValueOfID(room.Id)}");
            log.AppendLine($"    Room: {roomNumber} {roomName}");
            log.AppendLine($"    RoomLevel: {GetElementLevelName(doc, room)}");
            log.AppendLine($"    Sample: {FormatXyz(samplePoint)}");
            log.AppendLine($"    ProbeEnd: {FormatXyz(probePoint)}");
        }

        /// <summary>
        /// With a null element only the reason line is written, with an empty id; otherwise name,
        /// type and bounding box follow.
        /// </summary>
        private static void AppendFloorSkipLog(
            StringBuilder log,
            Document doc,
            Element floor,
            string reason)
        {
            log.AppendLine($"  SKIP floor {floor?.Id.Value}: {reason}");
            if (floor != null)
            {
                log.AppendLine($"    Name: {floor.Name}");
                log.AppendLine($"    Type: {GetElementTypeName(doc, floor)}");
                log.AppendLine($"    BoundingBox: {FormatBoundingBox(floor.get_BoundingBox(null))}");
            }
        }

        /// <summary>
        /// Records the numbers read from the element's room-list parameter under the
        /// OLD_ROOM_PARAMETER_IGNORED tag.
        /// </summary>
        private static void AppendFloorFallbackLog(
            StringBuilder log,
            Element floor,
            IEnumerable<string> candidateRoomNumbers)
        {
            log.AppendLine($"  OLD_ROOM_PARAMETER_IGNORED floor {Utils.GetValueOfID(floor.Id)}: {string.Join(", ", candidateRoomNumbers ?? Enumerable.Empty<string>())}");
        }

        /// <summary>
        /// One line per returned entry, with the area converted to square metres and marked
        /// SMALL_AREA where it applies.
        /// </summary>
        private static void AppendFloorRecalculationSummary(
            StringBuilder log,
            IEnumerable<FinishElementArea> result)
        {
            log.AppendLine(new string('-', 100));
            log.AppendLine("Итоговые добавления в перечень полов:");
            foreach (var item in result)
            {
                log.AppendLine($"  Room={string.Join(",", item.RoomNumbers)}; Type={item.Type}; Area m2={FormatDouble(ToSquareMeters(item.Area))}{(ToSquareMeters(item.Area) <= SmallFloorAreaForLog ? " SMALL_AREA" : string.Empty)}");
            }
        }

        /// <summary>
        /// The writer only takes a path and text, so the ceiling pass uses it too.
        /// </summary>
        private static void WriteFloorRecalculationLog(string path, StringBuilder log)
        {
            Core.Diagnostics.PluginLog.WriteToPath(path, log.ToString());
        }

        private static string BuildCeilingRecalculationLogPath(Document doc)
        {
            return Core.Diagnostics.PluginLog.CreateRunLogPath("FinishPodschet_ceiling_recalc", GetSafeProjectName(doc));
        }

        /// <summary>
        /// Mirrors the floor header; the same 500 mm offset constant is reported, here as the
        /// downward probe.
        /// </summary>
        private static StringBuilder CreateCeilingRecalculationLogHeader(Document doc, IList<Room> rooms, string logPath)
        {
            var log = new StringBuilder();
            log.AppendLine("Диагностика пересчета перечня потолков в помещениях");
            log.AppendLine($"Дата: {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
            log.AppendLine($"Документ: {doc.Title}");
            log.AppendLine($"Путь лога: {logPath}");
            log.AppendLine($"Количество помещений в расчете: {rooms.Count}");
            log.AppendLine($"Короткий вертикальный вектор вниз, мм: {FormatDouble(FloorRoomProbeOffset * 304.8)}");
            log.AppendLine($"Порог малой площади для пометки SMALL_AREA, м2: {FormatDouble(SmallFloorAreaForLog)}");
            log.AppendLine(new string('-', 100));
            return log;
        }

        private static void AppendCeilingCandidateLog(
            StringBuilder log,
            Document doc,
            Element ceiling,
            string finishType,
            double area,
            IEnumerable<string> candidateRoomNumbers)
        {
            log.AppendLine("CEILING");
            log.AppendLine($"  Id: {Utils.GetValueOfID(ceiling.Id)}");
            log.AppendLine($"  UniqueId: {ceiling.UniqueId}");
            log.AppendLine($"  Class: {ceiling.GetType().FullName}");
            log.AppendLine($"  Name: {ceiling.Name}");
            log.AppendLine($"  Type: {finishType}");
            log.AppendLine($"  Level: {GetElementLevelName(doc, ceiling)}");
            log.AppendLine($"  Category: {ceiling.Category?.Name}");
            log.AppendLine($"  Area ft2: {FormatDouble(area)}");
            log.AppendLine($"  Area m2: {FormatDouble(ToSquareMeters(area))}{(ToSquareMeters(area) <= SmallFloorAreaForLog ? " SMALL_AREA" : string.Empty)}");
            log.AppendLine($"  Th_В каких помещениях: {GetStringParameterValue(ceiling, RoomListParameterName) ?? "<пусто>"}");
            log.AppendLine($"  Распознанные помещения из параметра: {string.Join(", ", candidateRoomNumbers ?? Enumerable.Empty<string>())}");
            log.AppendLine($"  BoundingBox: {FormatBoundingBox(ceiling.get_BoundingBox(null))}");
        }

        private static void AppendCeilingSamplePointsLog(
            StringBuilder log,
            Element ceiling,
            IList<XYZ> samplePoints)
        {
            log.AppendLine($"  Sample points for ceiling {Utils.GetValueOfID(ceiling.Id)}: {samplePoints.Count}");
            for (var i = 0; i < samplePoints.Count; i++)
            {
                log.AppendLine($"    sample[{i}]: {FormatXyz(samplePoints[i])}");
            }
        }

        private static void AppendCeilingProbeLog(
            StringBuilder log,
            XYZ samplePoint,
            XYZ probePoint)
        {
            log.AppendLine($"    probe: sample={FormatXyz(samplePoint)} -> end={FormatXyz(probePoint)}");
        }

        private static void AppendCeilingAcceptedLog(
            StringBuilder log,
            Document doc,
            Element ceiling,
            string finishType,
            double ceilingArea,
            Room room,
            XYZ samplePoint,
            XYZ probePoint)
        {
            // GetRoomNumber and GetRoomName give empty strings when missing, so the ceiling log
            // shows blanks where the floor log shows placeholders.
            var roomNumber = GetRoomNumber(room);
            var roomName = GetRoomName(room);
            log.AppendLine("  ADD");
            log.AppendLine($"    CeilingId: {Utils.GetValueOfID(ceiling.Id)}");
            log.AppendLine($"    CeilingUniqueId: {ceiling.UniqueId}");
            log.AppendLine($"    Type: {finishType}");
            log.AppendLine($"    Area m2: {FormatDouble(ToSquareMeters(ceilingArea))}{(ToSquareMeters(ceilingArea) <= SmallFloorAreaForLog ? " SMALL_AREA" : string.Empty)}");
            log.AppendLine($"    RoomId: {Utils.GetValueOfID(room.Id)}");
            log.AppendLine($"    Room: {roomNumber} {roomName}");
            log.AppendLine($"    RoomLevel: {GetElementLevelName(doc, room)}");
            log.AppendLine($"    Sample: {FormatXyz(samplePoint)}");
            log.AppendLine($"    ProbeEnd: {FormatXyz(probePoint)}");
        }

        private static void AppendCeilingSkipLog(
            StringBuilder log,
            Document doc,
            Element ceiling,
            string reason)
        {
            log.AppendLine($"  SKIP ceiling {ceiling?.Id.Value}: {reason}");
            if (ceiling != null)
            {
                log.AppendLine($"    Name: {ceiling.Name}");
                log.AppendLine($"    Type: {GetElementTypeName(doc, ceiling)}");
                log.AppendLine($"    BoundingBox: {FormatBoundingBox(ceiling.get_BoundingBox(null))}");
            }
        }

        private static void AppendCeilingFallbackLog(
            StringBuilder log,
            Element ceiling,
            IEnumerable<string> candidateRoomNumbers)
        {
            log.AppendLine($"  OLD_ROOM_PARAMETER_IGNORED ceiling {Utils.GetValueOfID(ceiling.Id)}: {string.Join(", ", candidateRoomNumbers ?? Enumerable.Empty<string>())}");
        }

        private static void AppendCeilingRecalculationSummary(
            StringBuilder log,
            IEnumerable<FinishElementArea> result)
        {
            log.AppendLine(new string('-', 100));
            log.AppendLine("Итоговые добавления в перечень потолков:");
            foreach (var item in result)
            {
                log.AppendLine($"  Room={string.Join(",", item.RoomNumbers)}; Type={item.Type}; Area m2={FormatDouble(ToSquareMeters(item.Area))}{(ToSquareMeters(item.Area) <= SmallFloorAreaForLog ? " SMALL_AREA" : string.Empty)}");
            }
        }

        /// <summary>
        /// The level comes from LEVEL_PARAM when it holds an element id, otherwise from the
        /// element's LevelId; an id that does not resolve to an element gives the "&lt;не
        /// определен&gt;" placeholder.
        /// </summary>
        private static string GetElementLevelName(Document doc, Element element)
        {
            var levelId = ElementId.InvalidElementId;
            var levelParameter = element?.get_Parameter(BuiltInParameter.LEVEL_PARAM);
            if (levelParameter != null && levelParameter.StorageType == StorageType.ElementId)
            {
                levelId = levelParameter.AsElementId();
            }

            if (levelId == ElementId.InvalidElementId)
            {
                levelId = element?.LevelId ?? ElementId.InvalidElementId;
            }

            return doc.GetElement(levelId)?.Name ?? "<не определен>";
        }

        /// <summary>
        /// Returns the structural flag as integer text, such as "0" or "1", or a placeholder when
        /// the element has no integer parameter of that kind.
        /// </summary>
        private static string GetStructuralFlagValue(Element floor)
        {
            var parameter = floor?.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            if (parameter == null || parameter.StorageType != StorageType.Integer)
            {
                return "<нет параметра>";
            }

            return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatBoundingBox(BoundingBoxXYZ box)
        {
            if (box == null)
            {
                return "<нет>";
            }

            return $"Min={FormatXyz(box.Min)}; Max={FormatXyz(box.Max)}";
        }

        private static string FormatXyz(XYZ point)
        {
            if (point == null)
            {
                return "<null>";
            }

            return $"({FormatDouble(point.X)}, {FormatDouble(point.Y)}, {FormatDouble(point.Z)})";
        }

        /// <summary>
        /// Up to four decimals with trailing zeros dropped and a point as separator: 1.6404199
        /// becomes "1.6404" and 500.0 becomes "500".
        /// </summary>
        private static string FormatDouble(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses 10.7639 ft² per m²; for example, 21.5278 ft² gives 2 m².
        /// </summary>
        private static double ToSquareMeters(double squareFeet)
        {
            return squareFeet / 10.7639;
        }
        
        /// <summary>
        /// Unlike floors, ceilings need no finish flag: every non-type ceiling with a positive
        /// HOST_AREA_COMPUTED is tried. Zero-area ceilings are logged as skipped before their
        /// candidate block, and there is no stair-riser branch, so a ceiling that geometry cannot
        /// place adds nothing.
        /// </summary>
        private static List<FinishElementArea> CollectCeilingFinishAreas(
            Document doc,
            IList<Room> rooms,
            IReadOnlyDictionary<ElementId, Solid> roomSolids)
        {
            var result = new List<FinishElementArea>();
            var logPath = BuildCeilingRecalculationLogPath(doc);
            var log = CreateCeilingRecalculationLogHeader(doc, rooms, logPath);
            var random = new Random();

            foreach (var element in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Ceilings)
                         .WhereElementIsNotElementType())
            {
                var ceilingArea = GetHostArea(element);
                if (ceilingArea <= 0)
                {
                    AppendCeilingSkipLog(log, doc, element, "Площадь потолка не определена или равна нулю.");
                    continue;
                }

                var finishType = GetElementTypeName(doc, element);
                var candidateRoomNumbers = ParseRoomNumbers(GetStringParameterValue(element, RoomListParameterName));
                AppendCeilingCandidateLog(log, doc, element, finishType, ceilingArea, candidateRoomNumbers);

                if (TryAddDraftStyleCeilingRoomAreas(doc, element, rooms, roomSolids, finishType, ceilingArea, random, log, result))
                {
                    continue;
                }

                // Th_В каких помещениях у DirectShape может быть косвенным: Walls/Doors/Columns и т.п.
                // Для DWG-подложек такой параметр создает ложные SKIP (например DWGID...),
                // поэтому после провала точного расчета по геометрии не падаем обратно на параметр.
                AppendCeilingFallbackLog(log, element, candidateRoomNumbers);
                continue;
            }

            AppendCeilingRecalculationSummary(log, result);
            WriteFloorRecalculationLog(logPath, log);
            return result;
        }

        /// <summary>
        /// Mirrors the floor matcher but moves each sample point FloorRoomProbeOffset down from the
        /// bottom face, so the probe lands in the space under the ceiling; the first room whose
        /// solid contains it receives the whole ceiling area.
        /// </summary>
        private static bool TryAddDraftStyleCeilingRoomAreas(
            Document doc,
            Element ceiling,
            IList<Room> rooms,
            IReadOnlyDictionary<ElementId, Solid> roomSolids,
            string finishType,
            double ceilingArea,
            Random random,
            StringBuilder log,
            ICollection<FinishElementArea> result)
        {
            var samplePoints = GetDraftStyleCeilingRoomSamplePoints(doc, ceiling, random);
            if (samplePoints.Count == 0)
            {
                AppendCeilingSkipLog(log, doc, ceiling, "Не удалось получить контрольные точки нижней грани.");
                return false;
            }

            AppendCeilingSamplePointsLog(log, ceiling, samplePoints);

            foreach (var samplePoint in samplePoints)
            {
                var probePoint = samplePoint - XYZ.BasisZ.Multiply(FloorRoomProbeOffset);
                AppendCeilingProbeLog(log, samplePoint, probePoint);

                foreach (var room in rooms)
                {
                    // Already trimmed by GetRoomNumber, so no further Trim is needed before the
                    // number is stored.
                    var roomNumber = GetRoomNumber(room);
                    if (string.IsNullOrWhiteSpace(roomNumber))
                    {
                        continue;
                    }

                    if (!roomSolids.TryGetValue(room.Id, out var roomSolid) || roomSolid == null || roomSolid.Volume <= 0)
                    {
                        continue;
                    }

                    if (!IsPointBelongsToRoomSolid(probePoint, roomSolid))
                    {
                        continue;
                    }

                    result.Add(new FinishElementArea
                    {
                        Type = finishType,
                        Area = ceilingArea,
                        RoomNumbers = new HashSet<string> { roomNumber }
                    });
                    AppendCeilingAcceptedLog(log, doc, ceiling, finishType, ceilingArea, room, samplePoint, probePoint);
                    return true;
                }
            }

            AppendCeilingSkipLog(log, doc, ceiling, "Ни одна конечная точка короткого вертикального вектора вниз не попала внутрь solid помещений.");
            return false;
        }

        /// <summary>
        /// Same sampling as for floors (centre first, then up to 49 random grid attempts, stopping
        /// at four points), but on the lowest face; it shares IsDraftStyleFloorFacePointValid,
        /// whose upward segment starts on that face.
        /// </summary>
        private static List<XYZ> GetDraftStyleCeilingRoomSamplePoints(Document doc, Element ceiling, Random random)
        {
            var ceilingFace = TryGetDraftStyleLowerFace(ceiling);
            if (ceilingFace == null)
            {
                return new List<XYZ>();
            }

            var uv = ceilingFace.GetBoundingBox();
            var samplePoints = new List<XYZ>();
            var modelWidth = uv.Max.U - uv.Min.U;
            var modelHeight = uv.Max.V - uv.Min.V;

            for (var i = 0; i < 50; i++)
            {
                XYZ newPoint;
                if (i == 0 || modelWidth <= 0 || modelHeight <= 0)
                {
                    newPoint = ceilingFace.Evaluate((uv.Min + uv.Max) / 2);
                }
                else
                {
                    var randomUv = new UV(
                        uv.Min.U + modelWidth / 50 * random.Next(1, 50),
                        uv.Min.V + modelHeight / 50 * random.Next(1, 50));
                    newPoint = ceilingFace.Evaluate(randomUv);
                }

                if (IsDraftStyleFloorFacePointValid(doc, ceilingFace, newPoint, samplePoints))
                {
                    samplePoints.Add(newPoint);
                }

                if (samplePoints.Count == DraftFloorRoomSampleLimit)
                {
                    break;
                }
            }

            return samplePoints;
        }

        /// <summary>
        /// Mirror of TryGetDraftStyleUpperFace: keeps the face whose UV-box centre has the smallest
        /// Z, with the first such face kept on ties.
        /// </summary>
        private static Face TryGetDraftStyleLowerFace(Element element)
        {
            var geometryOptions = new Options
            {
                ComputeReferences = true
            };
            var geometry = element.get_Geometry(geometryOptions);
            if (geometry == null)
            {
                return null;
            }

            var solid = geometry.FirstOrDefault() as Solid;
            var solids = solid != null ? new[] { solid } : EnumerateSolids(geometry);
            Face lowerFace = null;
            var lowerElevation = double.PositiveInfinity;

            foreach (var candidateSolid in solids)
            {
                if (candidateSolid == null || candidateSolid.Volume <= 0)
                {
                    continue;
                }

                foreach (Face face in candidateSolid.Faces)
                {
                    var bb = face.GetBoundingBox();
                    var point = face.Evaluate((bb.Min + bb.Max) / 2);
                    if (point.Z < lowerElevation)
                    {
                        lowerElevation = point.Z;
                        lowerFace = face;
                    }
                }
            }

            return lowerFace;
        }

        private static bool TryAddProjectedRoomAreas(
            Document doc,
            Element finishElement,
            IList<Room> rooms,
            IReadOnlyDictionary<ElementId, Solid> roomFootprintSolids,
            ISet<string> candidateRoomNumbers,
            string finishType,
            double elementSurfaceArea,
            ICollection<FinishElementArea> result)
        {
            var projectedLoops = TryGetProjectedMainFaceLoops(doc, finishElement);
            if (projectedLoops.Count == 0)
            {
                return false;
            }

            Solid elementFootprint;
            try
            {
                elementFootprint = GeometryCreationUtilities.CreateExtrusionGeometry(
                    projectedLoops,
                    XYZ.BasisZ,
                    ProjectionExtrusionHeight);
            }
            catch
            {
                return false;
            }

            if (elementFootprint == null || elementFootprint.Volume <= 0)
            {
                return false;
            }

            var elementFootprintArea = elementFootprint.Volume / ProjectionExtrusionHeight;
            if (elementFootprintArea <= 0)
            {
                return false;
            }

            var addedEntries = false;
            foreach (var room in rooms)
            {
                var roomNumber = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
                if (string.IsNullOrWhiteSpace(roomNumber))
                {
                    continue;
                }

                roomNumber = roomNumber.Trim();
                if (candidateRoomNumbers != null && candidateRoomNumbers.Count > 0 && !candidateRoomNumbers.Contains(roomNumber))
                {
                    continue;
                }

                if (!roomFootprintSolids.TryGetValue(room.Id, out var roomFootprint))
                {
                    continue;
                }

                if (roomFootprint == null || roomFootprint.Volume <= 0)
                {
                    continue;
                }

                if (!ElementIntersectsRoomHeight(finishElement, room))
                {
                    continue;
                }

                var intersectionArea = TryGetProjectedIntersectionArea(
                    elementFootprint,
                    roomFootprint,
                    ProjectionExtrusionHeight);
                if (intersectionArea <= MinimumProjectedIntersectionArea)
                {
                    continue;
                }

                var finishAreaInRoom = elementSurfaceArea * intersectionArea / elementFootprintArea;
                result.Add(new FinishElementArea
                {
                    Type = finishType,
                    Area = finishAreaInRoom,
                    RoomNumbers = new HashSet<string> { roomNumber }
                });
                addedEntries = true;
            }

            return addedEntries;
        }

        /// <summary>
        /// Splits the area evenly over the room numbers parsed from the element's room-list
        /// parameter; for example, 6 ft² with "101, 102, 103" gives three entries of 2 ft², and an
        /// empty list adds nothing.
        /// </summary>
        private static void AddAreasFromRoomParameter(
            Element finishElement,
            string finishType,
            double area,
            ICollection<FinishElementArea> result)
        {
            var roomNumbers = ParseRoomNumbers(GetStringParameterValue(finishElement, RoomListParameterName));
            if (roomNumbers.Count == 0)
            {
                return;
            }

            var finishAreaPerRoom = area / roomNumbers.Count;
            foreach (var roomNumber in roomNumbers)
            {
                result.Add(new FinishElementArea
                {
                    Type = finishType,
                    Area = finishAreaPerRoom,
                    RoomNumbers = new HashSet<string> { roomNumber }
                });
            }
        }

        private static bool ElementIntersectsRoomHeight(Element element, Room room)
        {
            var elementBoundingBox = element.get_BoundingBox(null);
            if (elementBoundingBox == null)
            {
                return true;
            }

            if (!TryGetRoomVerticalRange(room, out var roomMinZ, out var roomMaxZ))
            {
                return true;
            }

            const double verticalTolerance = 150.0 / 304.8;
            return elementBoundingBox.Max.Z >= roomMinZ - verticalTolerance &&
                   elementBoundingBox.Min.Z <= roomMaxZ + verticalTolerance;
        }

        private static bool TryGetRoomVerticalRange(
            Room room,
            out double minZ,
            out double maxZ)
        {
            var roomBoundingBox = room.get_BoundingBox(null);
            if (roomBoundingBox != null)
            {
                minZ = roomBoundingBox.Min.Z;
                maxZ = roomBoundingBox.Max.Z;
                return maxZ > minZ;
            }

            var level = room.Level;
            var limitOffset = room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);

            if (level == null ||
                limitOffset == null ||
                limitOffset.StorageType != StorageType.Double)
            {
                minZ = 0;
                maxZ = 0;
                return false;
            }

            minZ = level.Elevation;
            var baseOffset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
            if (baseOffset != null && baseOffset.StorageType == StorageType.Double)
            {
                minZ += baseOffset.AsDouble();
            }

            maxZ = minZ + limitOffset.AsDouble();
            return maxZ > minZ;
        }

        /// <summary>
        /// A single SpatialElementGeometryCalculator with default options serves every room; a room
        /// whose calculation throws, or whose solid is null or has no volume, is left out of the
        /// dictionary rather than stopping the run.
        /// </summary>
        private static Dictionary<ElementId, Solid> BuildRoomSolids(
            Document doc,
            IEnumerable<Room> rooms)
        {
            var result = new Dictionary<ElementId, Solid>();
            var spatialCalculator = new SpatialElementGeometryCalculator(doc);

            foreach (var room in rooms)
            {
                try
                {
                    var geometryResult = spatialCalculator.CalculateSpatialElementGeometry(room);
                    var solid = geometryResult.GetGeometry();
                    if (solid != null && solid.Volume > 0)
                    {
                        result[room.Id] = solid;
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        private static Dictionary<ElementId, Solid> BuildRoomFootprintSolids(
            Document doc,
            IEnumerable<Room> rooms)
        {
            var result = new Dictionary<ElementId, Solid>();
            foreach (var room in rooms)
            {
                var footprint = TryCreateRoomFootprintSolid(doc, room);
                if (footprint != null && footprint.Volume > 0)
                {
                    result[room.Id] = footprint;
                }
            }

            return result;
        }

        private static List<XYZ> GetFloorRoomSamplePoints(Document doc, PlanarFace face)
        {
            var samplePoints = new List<XYZ>();
            var boundingBox = face.GetBoundingBox();
            AddFloorRoomSamplePointIfValid(doc, face, (boundingBox.Min + boundingBox.Max) / 2, samplePoints);

            var width = boundingBox.Max.U - boundingBox.Min.U;
            var height = boundingBox.Max.V - boundingBox.Min.V;
            if (width <= 0 || height <= 0)
            {
                return samplePoints;
            }

            for (var xIndex = 0; xIndex < FloorRoomSampleGridSize; xIndex++)
            {
                for (var yIndex = 0; yIndex < FloorRoomSampleGridSize; yIndex++)
                {
                    var uv = new UV(
                        boundingBox.Min.U + width * (xIndex + 0.5) / FloorRoomSampleGridSize,
                        boundingBox.Min.V + height * (yIndex + 0.5) / FloorRoomSampleGridSize);
                    AddFloorRoomSamplePointIfValid(doc, face, uv, samplePoints);
                }
            }

            return samplePoints;
        }

        private static void AddFloorRoomSamplePointIfValid(
            Document doc,
            PlanarFace face,
            UV uv,
            ICollection<XYZ> points)
        {
            try
            {
                if (!face.IsInside(uv))
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            var point = face.Evaluate(uv);
            Line searchLine;
            try
            {
                searchLine = Line.CreateBound(
                    point - XYZ.BasisZ.Multiply(1.0 / 304.8),
                    point + XYZ.BasisZ.Multiply(1.0 / 304.8));
            }
            catch
            {
                return;
            }

            if (face.Intersect(searchLine) != SetComparisonResult.Overlap)
            {
                return;
            }

            if (points.Any(existing => existing.DistanceTo(point) <= doc.Application.ShortCurveTolerance))
            {
                return;
            }

            points.Add(point);
        }

        private static void AddFloorAreasFromTrustedRoomParameter(
            Element floor,
            ISet<string> candidateRoomNumbers,
            string finishType,
            double area,
            ICollection<FinishElementArea> result)
        {
            if (candidateRoomNumbers == null || candidateRoomNumbers.Count == 0)
            {
                return;
            }

            var finishAreaPerRoom = area / candidateRoomNumbers.Count;
            foreach (var roomNumber in candidateRoomNumbers)
            {
                result.Add(new FinishElementArea
                {
                    Type = finishType,
                    Area = finishAreaPerRoom,
                    RoomNumbers = new HashSet<string> { roomNumber }
                });
            }
        }

        /// <summary>
        /// Point-in-solid test done with line intersections: lines through the point along Z, X and
        /// Y are cut by the room solid, and the point belongs to the room if it lies within 2 mm of
        /// any resulting segment along any of the three axes. A point on the boundary therefore
        /// also counts.
        /// </summary>
        private static bool IsPointBelongsToRoomSolid(XYZ point, Solid roomSolid)
        {
            var tolerance = 2.0 / 304.8;
            return IsPointOnRoomSolidIntersectionSegment(point, roomSolid, XYZ.BasisZ, tolerance) ||
                   IsPointOnRoomSolidIntersectionSegment(point, roomSolid, XYZ.BasisX, tolerance) ||
                   IsPointOnRoomSolidIntersectionSegment(point, roomSolid, XYZ.BasisY, tolerance);
        }

        /// <summary>
        /// Intersects a 200 ft line centred on the point with the solid, using default intersection
        /// options. Only the segment near the point matters, so clipping a very large room at ±100
        /// ft does not change the answer, and a null result or one with no segments means outside.
        /// </summary>
        private static bool IsPointOnRoomSolidIntersectionSegment(
            XYZ point,
            Solid roomSolid,
            XYZ direction,
            double tolerance)
        {
            Curve searchLine = Line.CreateBound(
                point - direction.Multiply(100.0),
                point + direction.Multiply(100.0));
            var intersection = roomSolid.IntersectWithCurve(searchLine, null);
            if (intersection == null || intersection.SegmentCount == 0)
            {
                return false;
            }

            for (var segmentIndex = 0; segmentIndex < intersection.SegmentCount; segmentIndex++)
            {
                var segment = intersection.GetCurveSegment(segmentIndex);
                if (segment != null && segment.Distance(point) <= tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        private static Solid TryCreateRoomFootprintSolid(Document doc, Room room)
        {
            try
            {
                IList<IList<BoundarySegment>> boundaries = room.GetBoundarySegments(new SpatialElementBoundaryOptions());

                if (boundaries == null || boundaries.Count == 0)
                {
                    return null;
                }

                var loops = new List<CurveLoop>();
                foreach (var boundary in boundaries)
                {
                    var curves = new List<Curve>();
                    foreach (var segment in boundary)
                    {
                        curves.AddRange(ProjectCurveToHorizontal(doc, segment.GetCurve()));
                    }

                    var loop = TryCreateCurveLoop(curves);
                    if (loop != null)
                    {
                        loops.Add(loop);
                    }
                }

                if (loops.Count == 0)
                {
                    return null;
                }

                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    loops,
                    XYZ.BasisZ,
                    ProjectionExtrusionHeight);
            }
            catch
            {
                return null;
            }
        }

        private static List<CurveLoop> TryGetProjectedMainFaceLoops(Document doc, Element element)
        {
            var mainFace = TryGetMainHorizontalProjectionFace(element);
            if (mainFace == null)
            {
                return new List<CurveLoop>();
            }

            var result = new List<CurveLoop>();
            foreach (var sourceLoop in mainFace.GetEdgesAsCurveLoops())
            {
                var projectedCurves = new List<Curve>();
                foreach (var curve in sourceLoop)
                {
                    projectedCurves.AddRange(ProjectCurveToHorizontal(doc, curve));
                }

                var projectedLoop = TryCreateCurveLoop(projectedCurves);
                if (projectedLoop != null)
                {
                    result.Add(projectedLoop);
                }
            }

            return result;
        }

        private static PlanarFace TryGetMainHorizontalProjectionFace(Element element)
        {
            var geometryOptions = new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            };
            var geometry = element.get_Geometry(geometryOptions);
            if (geometry == null)
            {
                return null;
            }

            PlanarFace mainFace = null;
            var maxArea = 0.0;

            foreach (var solid in EnumerateSolids(geometry))
            {
                foreach (Face rawFace in solid.Faces)
                {
                    var planarFace = rawFace as PlanarFace;
                    if (planarFace == null)
                    {
                        continue;
                    }

                    if (Math.Abs(planarFace.FaceNormal.Z) < 0.05)
                    {
                        continue;
                    }

                    if (planarFace.Area > maxArea)
                    {
                        mainFace = planarFace;
                        maxArea = planarFace.Area;
                    }
                }
            }

            return mainFace;
        }

        private static double TryGetProjectedIntersectionArea(
            Solid first,
            Solid second,
            double extrusionHeight)
        {
            try
            {
                var intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                    first,
                    second,
                    BooleanOperationsType.Intersect);

                if (intersection == null || intersection.Volume <= 0)
                {
                    return 0;
                }

                return intersection.Volume / extrusionHeight;
            }
            catch
            {
                return 0;
            }
        }

        private static CurveLoop TryCreateCurveLoop(IList<Curve> curves)
        {
            if (curves == null || curves.Count == 0)
            {
                return null;
            }

            try
            {
                return CurveLoop.Create(curves);
            }
            catch
            {
                return null;
            }
        }

        private static IEnumerable<Curve> ProjectCurveToHorizontal(Document doc, Curve curve)
        {
            if (curve is Line line)
            {
                var projectedLine = TryCreateProjectedLine(doc, line.GetEndPoint(0), line.GetEndPoint(1));
                if (projectedLine != null)
                {
                    yield return projectedLine;
                }

                yield break;
            }

            if (curve is Arc arc)
            {
                var projectedArc = TryCreateProjectedArc(doc, arc);
                if (projectedArc != null)
                {
                    yield return projectedArc;
                    yield break;
                }
            }

            XYZ previous = null;
            foreach (var point in curve.Tessellate())
            {
                if (previous != null)
                {
                    var projectedSegment = TryCreateProjectedLine(doc, previous, point);
                    if (projectedSegment != null)
                    {
                        yield return projectedSegment;
                    }
                }

                previous = point;
            }
        }

        private static Curve TryCreateProjectedLine(Document doc, XYZ start, XYZ end)
        {
            var projectedStart = ProjectToHorizontal(start);
            var projectedEnd = ProjectToHorizontal(end);
            if (projectedStart.DistanceTo(projectedEnd) <= doc.Application.ShortCurveTolerance)
            {
                return null;
            }

            return Line.CreateBound(projectedStart, projectedEnd);
        }

        private static Curve TryCreateProjectedArc(Document doc, Arc arc)
        {
            var projectedStart = ProjectToHorizontal(arc.GetEndPoint(0));
            var projectedMiddle = ProjectToHorizontal(arc.Evaluate(0.5, true));
            var projectedEnd = ProjectToHorizontal(arc.GetEndPoint(1));

            if (projectedStart.DistanceTo(projectedEnd) <= doc.Application.ShortCurveTolerance)
            {
                return null;
            }

            try
            {
                return Arc.Create(projectedStart, projectedEnd, projectedMiddle);
            }
            catch
            {
                return null;
            }
        }

        private static XYZ ProjectToHorizontal(XYZ point)
        {
            return new XYZ(point.X, point.Y, 0);
        }

        /// <summary>
        /// BuildRoomFinishTypeAreas already returns the groups sorted by type, so passing their
        /// names in that order keeps the text sorted, with numbering switched on.
        /// </summary>
        private static string BuildRoomFinishParameterValue(Room room, IEnumerable<FinishElementArea> finishAreas)
        {
            var listTypeArea = BuildRoomFinishTypeAreas(room, finishAreas);
            var sortedTypeName = listTypeArea.Select(item => item.Type).ToList();
            return BuildTypeAreaParameterValue(sortedTypeName, listTypeArea, addNumbering: true);
        }

        /// <summary>
        /// Collects the entries whose room set contains this room's trimmed number, sums them per
        /// type through AddTypeArea, and returns the groups sorted by type name. Matching uses the
        /// number alone, so rooms that share a number all receive the same entries. A null room,
        /// null entries or a blank number give an empty list.
        /// </summary>
        private static List<TypeArea> BuildRoomFinishTypeAreas(
            Room room,
            IEnumerable<FinishElementArea> finishAreas)
        {
            if (room == null || finishAreas == null)
            {
                return new List<TypeArea>();
            }

            var roomNumber = GetRoomNumber(room);
            if (string.IsNullOrWhiteSpace(roomNumber))
            {
                return new List<TypeArea>();
            }

            var groupedAreas = new List<TypeArea>();
            var sortedTypeName = new List<string>();

            foreach (var item in finishAreas.Where(item => item?.RoomNumbers != null &&
                                                           item.RoomNumbers.Contains(roomNumber)))
            {
                AddTypeArea(sortedTypeName, groupedAreas, item.Type, item.Area);
            }

            sortedTypeName.Sort();
            return sortedTypeName
                .Select(typeName => groupedAreas.FirstOrDefault(item => item.Type == typeName))
                .Where(item => item != null)
                .ToList();
        }

        /// <summary>
        /// Reverse of BuildTypeAreaParameterValue. Each non-empty line loses a leading "N. " and is
        /// split at the last " - ", so a type name containing " - " stays whole; the unit is then
        /// removed and the number parsed first as invariant, then as ru-RU, so "12,5" also works.
        /// Square metres are turned back into square feet. Lines without a separator, with the
        /// separator at the start or with an unreadable number are skipped.
        /// </summary>
        private static List<TypeArea> ParseTypeAreaParameterValue(string value)
        {
            var result = new List<TypeArea>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }

            var lines = value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var clean = line.Trim();
                clean = Regex.Replace(clean, @"^\d+\.\s*", string.Empty);

                var separatorIndex = clean.LastIndexOf(" - ", StringComparison.Ordinal);
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var type = clean.Substring(0, separatorIndex).Trim();
                var rawArea = clean.Substring(separatorIndex + 3).Replace("м²", string.Empty).Replace("м2", string.Empty).Trim();
                if (!double.TryParse(rawArea, NumberStyles.Float, CultureInfo.InvariantCulture, out var area) &&
                    !double.TryParse(rawArea, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out area))
                {
                    continue;
                }

                result.Add(new TypeArea
                {
                    Type = type,
                    Area = area * 10.7639
                });
            }

            return result;
        }

        /// <summary>
        /// Writes one line per name, in the given order, using the first group with that Type: an
        /// optional "n. " prefix, the type, " - ", the area converted to m² and rounded to two
        /// places, then " м²". StringBuilder formats the number in the current culture, which is
        /// why the parser also accepts ru-RU. Example: 107.639 ft² gives "Штукатурка - 10 м²".
        /// Numbering counts only the lines actually written, and the text ends with a line break.
        /// </summary>
        private static string BuildTypeAreaParameterValue(List<string> sortedTypeNames, List<TypeArea> typeAreas, bool addNumbering = false)
        {
            var type_areaBuilder = new StringBuilder();
            var count = 1;

            foreach (var typeName in sortedTypeNames)
            {
                var item = typeAreas.FirstOrDefault(type_area => type_area.Type == typeName);
                if (item == null)
                {
                    continue;
                }

                if (addNumbering)
                {
                    type_areaBuilder.Append(count);
                    type_areaBuilder.Append(". ");
                    count++;
                }

                type_areaBuilder.Append(item.Type);
                type_areaBuilder.Append(" - ");
                type_areaBuilder.Append(Math.Round(item.Area / 10.7639, 2));
                type_areaBuilder.Append(" м²");
                type_areaBuilder.AppendLine();
            }

            var type_area = type_areaBuilder.ToString();
            return type_area;
        }

        /// <summary>
        /// Adds the area to an existing group of the same type, or creates the group and records
        /// its name; blank types and non-positive areas are ignored, so they never reach the
        /// parameter text.
        /// </summary>
        private static void AddTypeArea(
            ICollection<string> typeNames,
            ICollection<TypeArea> listTypeArea,
            string type,
            double area)
        {
            if (string.IsNullOrWhiteSpace(type) || area <= 0)
            {
                return;
            }

            var existingArea = listTypeArea.FirstOrDefault(item => item.Type == type);
            if (existingArea != null)
            {
                existingArea.Area += area;
            }
            else
            {
                listTypeArea.Add(new TypeArea
                {
                    Type = type,
                    Area = area
                });
                typeNames.Add(type);
            }
        }

        /// <summary>
        /// An element that has neither the finish flag nor an integer structural parameter, such as
        /// many DirectShapes, is not treated as a finish.
        /// </summary>
        private static bool IsMarkedAsFinishElement(Element element)
        {
            if (string.Equals(GetStringParameterValue(element, FinishElementParameterName)?.Trim(), YesValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var structuralParameter = element?.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            if (structuralParameter == null || structuralParameter.StorageType != StorageType.Integer)
            {
                return false;
            }

            // Ненесущее перекрытие считается отделкой пола.
            return structuralParameter.AsInteger() == 0;
        }

        /// <summary>
        /// Only DirectShapes whose ApplicationId equals the fixed id, ignoring case, qualify; any
        /// other element gives a null id and false.
        /// </summary>
        private static bool IsStairRiserDirectShape(Element element)
        {
            var directShape = element as DirectShape;
            return string.Equals(directShape?.ApplicationId, "FensaTor.StairRiserFinish", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the trimmed name of the element's type and falls back to the element's own Name
        /// when the type is missing or its name is blank.
        /// </summary>
        private static string GetElementTypeName(Document doc, Element element)
        {
            var typeElement = doc.GetElement(element.GetTypeId());
            var typeName = typeElement?.Name;

            if (!string.IsNullOrWhiteSpace(typeName))
            {
                return typeName.Trim();
            }

            return element.Name;
        }

        /// <summary>
        /// Area precedence: the finish-area parameter if positive, then HOST_AREA_COMPUTED if
        /// positive, then a geometric estimate. For example, two solids whose largest faces are 4
        /// ft² and 6 ft² give 10 ft²; no geometry gives 0, and the caller then skips the element.
        /// </summary>
        private static double GetFloorFinishArea(Element floor)
        {
            var area = GetDoubleParameterValue(floor, FinishAreaParameterName);
            if (area > 0)
            {
                return area;
            }

            var hostArea = GetHostArea(floor);
            if (hostArea > 0)
            {
                return hostArea;
            }

            var surfaceArea = 0.0;
            var geometryOptions = new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            };
            var geometry = floor.get_Geometry(geometryOptions);
            if (geometry == null)
            {
                return 0;
            }

            foreach (var solid in EnumerateSolids(geometry))
            {
                var maxFaceArea = 0.0;
                foreach (Face rawFace in solid.Faces)
                {
                    maxFaceArea = Math.Max(maxFaceArea, rawFace.Area);
                }

                // Берется только наибольшая грань каждого solid, а не сумма всех граней.
                surfaceArea += maxFaceArea;
            }

            return surfaceArea;
        }

        /// <summary>
        /// Returns 0 when the element has no double-valued host-area parameter, which callers read
        /// as "no usable area".
        /// </summary>
        private static double GetHostArea(Element element)
        {
            var areaParameter = element?.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            if (areaParameter != null && areaParameter.StorageType == StorageType.Double)
            {
                return areaParameter.AsDouble();
            }

            return 0;
        }

        
        /// <summary>
        /// Yields solids with positive volume, descending recursively into geometry instances
        /// through GetInstanceGeometry; curves, meshes and other objects are ignored.
        /// </summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geometry)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid solid && solid.Volume > 0)
                {
                    yield return solid;
                    continue;
                }

                if (!(geometryObject is GeometryInstance instance))
                {
                    continue;
                }

                foreach (var nestedSolid in EnumerateSolids(instance.GetInstanceGeometry()))
                {
                    yield return nestedSolid;
                }
            }
        }

        /// <summary>
        /// Splits on semicolons, commas and line breaks, trims each part and keeps only the text
        /// before the first dot when the dot is not the first character. "101.2; 102, .5" gives
        /// {"101", "102", ".5"}, and the set makes "101.1;101.2" a single "101".
        /// </summary>
        private static HashSet<string> ParseRoomNumbers(string value)
        {
            var result = new HashSet<string>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }

            var parts = value.Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var roomNumber = part.Trim();
                if (roomNumber.Length == 0)
                {
                    continue;
                }

                var dotIndex = roomNumber.IndexOf('.');
                result.Add(dotIndex > 0 ? roomNumber.Substring(0, dotIndex).Trim() : roomNumber);
            }

            return result;
        }

        /// <summary>
        /// A blank name gives an empty string, while a missing parameter gives null; callers turn
        /// null into placeholders or an empty cell.
        /// </summary>
        private static string GetStringParameterValue(Element element, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                return string.Empty;
            }

            var parameter = element?.LookupParameter(parameterName);
            return parameter?.AsString();
        }

        /// <summary>
        /// Double values are returned in internal units and integers are widened; any other storage
        /// is parsed from its display string in the current culture, with 0 when the parameter is
        /// missing or the text cannot be parsed.
        /// </summary>
        private static double GetDoubleParameterValue(Element element, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                return 0;
            }

            var parameter = element?.LookupParameter(parameterName);
            if (parameter == null)
            {
                return 0;
            }

            if (parameter.StorageType == StorageType.Double)
            {
                return parameter.AsDouble();
            }

            if (parameter.StorageType == StorageType.Integer)
            {
                return parameter.AsInteger();
            }

            return double.TryParse(parameter.AsValueString(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
                ? value
                : 0;
        }

        /// <summary>
        /// Trimmed so that stored entries and lookups compare the same text; a missing number gives
        /// an empty string, which the callers treat as "skip this room".
        /// </summary>
        private static string GetRoomNumber(Room room)
        {
            return room?.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString()?.Trim() ?? string.Empty;
        }

        private static string GetRoomName(Room room)
        {
            return room?.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Writes only when the parameter exists and is writable; null is stored as an empty
        /// string, and the call needs an open transaction because it changes the model.
        /// </summary>
        private static void SetStringParameter(Element element, string parameterName, string value)
        {
            var parameter = element?.LookupParameter(parameterName);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value ?? string.Empty);
            }
        }

        /// <summary>
        /// Example result: "Ведомость отделки_Project_2024-01-31_14-05-09.xlsx" inside
        /// FinishUISettings.ExportFolderPath.
        /// </summary>
        private static string BuildExportFileName(Document doc)
        {
            var projectName = GetSafeProjectName(doc);
            var now = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            var fileName = $"Ведомость отделки_{projectName}_{now}.xlsx";

            return Path.Combine(FinishUISettings.ExportFolderPath, fileName);
        }

        /// <summary>
        /// Uses the file name without extension for saved documents and the title otherwise, falls
        /// back to "Проект" when both are blank, and replaces every invalid file-name character
        /// with '_', so the result can go straight into a path.
        /// </summary>
        private static string GetSafeProjectName(Document doc)
        {
            var projectName = string.IsNullOrWhiteSpace(doc.PathName)
                ? doc.Title
                : Path.GetFileNameWithoutExtension(doc.PathName);

            if (string.IsNullOrWhiteSpace(projectName))
            {
                projectName = "Проект";
            }

            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                projectName = projectName.Replace(invalidChar, '_');
            }

            return projectName.Trim();
        }

        /// <summary>
        /// Builds the reference from the column letters and the row index, for example "C" and 5
        /// give "C5". An existing cell is reused with the new style; a new one is inserted before
        /// the first cell with a higher column, because cells in a row must stay in ascending
        /// column order. Without such a cell InsertBefore receives null and the cell goes at the
        /// end of the row.
        /// </summary>
        private static void InsertCell(Row row, string cell_num, string val, CellValues type, uint styleIndex)
        {
            string cellReference = cell_num + row.RowIndex;
            var cell = row.Elements<Cell>().FirstOrDefault(item =>
                string.Equals(item.CellReference?.Value, cellReference, StringComparison.OrdinalIgnoreCase));

            if (cell == null)
            {
                var refCell = FindNextCellInRow(row, cell_num);
                cell = new Cell
                {
                    CellReference = cellReference,
                    StyleIndex = styleIndex
                };

                row.InsertBefore(cell, refCell);
            }
            else
            {
                cell.StyleIndex = styleIndex;
            }

            // The text is cleaned before storing; number cells receive invariant-culture text so
            // that spreadsheet programs can read them as numbers.
            cell.CellValue = new CellValue(ReplaceHexadecimalSymbols(val));
            cell.DataType = new EnumValue<CellValues>(type);
        }

        /// <summary>
        /// Linear scan over the row; cells are kept in column order, so the first cell with a
        /// higher column index marks the insertion point.
        /// </summary>
        private static Cell FindNextCellInRow(Row row, string columnName)
        {
            var currentColumnIndex = GetExcelColumnIndex(columnName);
            foreach (var cell in row.Elements<Cell>())
            {
                var cellColumnName = GetExcelColumnNameFromReference(cell.CellReference?.Value);
                if (GetExcelColumnIndex(cellColumnName) > currentColumnIndex)
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the leading letters of a reference, for example "AB12" gives "AB"; a blank
        /// reference gives an empty string.
        /// </summary>
        private static string GetExcelColumnNameFromReference(string cellReference)
        {
            if (string.IsNullOrWhiteSpace(cellReference))
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var character in cellReference)
            {
                if (!char.IsLetter(character))
                {
                    break;
                }

                builder.Append(character);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Bijective base 26: "AB" gives 1 × 26 + 2 = 28; characters outside A–Z are skipped and a
        /// blank name gives 0.
        /// </summary>
        private static int GetExcelColumnIndex(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return 0;
            }

            var number = 0;
            foreach (var character in columnName.ToUpperInvariant())
            {
                if (character < 'A' || character > 'Z')
                {
                    continue;
                }

                number = number * 26 + (character - 'A' + 1);
            }

            return number;
        }

        /// <summary>
        /// Null or empty input gives an empty string; otherwise the characters in the pattern are
        /// removed: control characters below 0x20 except tab, line feed and carriage return, plus
        /// the single code 0x26.
        /// </summary>
        private static string ReplaceHexadecimalSymbols(string txt)
        {
            if (txt == "" || txt == null) return string.Empty;

            string ILLEGAL_CHARACTERS_RE = "[\x00-\x08\x0B\x0C\x0E-\x1F\x26]";

            return Regex.Replace(txt, ILLEGAL_CHARACTERS_RE, "", RegexOptions.Compiled);
        }

        private static Stylesheet GenerateStyleSheet2()
        {
            var ss = new Stylesheet();

            var fts = new Fonts();
            var ft = new Font();
            var ftn = new FontName { Val = "Calibri" };
            var ftsz = new FontSize { Val = 11 };
            ft.FontName = ftn;
            ft.FontSize = ftsz;
            fts.Append(ft);
            fts.Count = (uint)fts.ChildElements.Count;

            var fills = new Fills();
            var __fill = new Fill();
            var patternFill = new PatternFill { PatternType = PatternValues.None };
            __fill.PatternFill = patternFill;
            fills.Append(__fill);
            __fill = new Fill();
            patternFill = new PatternFill { PatternType = PatternValues.Gray125 };
            __fill.PatternFill = patternFill;
            fills.Append(__fill);
            fills.Count = (uint)fills.ChildElements.Count;

            var bordrs = new Borders();
            var bordr = new Border()
            {
                LeftBorder = new LeftBorder(),
                RightBorder = new RightBorder(),
                TopBorder = new TopBorder(),
                BottomBorder = new BottomBorder(),
                DiagonalBorder = new DiagonalBorder()
            };
            bordrs.Append(bordr);
            bordrs.Count = (uint)bordrs.ChildElements.Count;

            var csfmts = new CellStyleFormats();
            var cf = new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0
            };
            csfmts.Append(cf);
            csfmts.Count = (uint)csfmts.ChildElements.Count;

            uint iExcelIndex = 164;
            var nfs = new NumberingFormats();
            var cfs = new CellFormats();

            cf = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 };
            cfs.Append(cf);

            var nf = new NumberingFormat();
            nf.NumberFormatId = iExcelIndex++;
            nf.FormatCode = "dd/mm/yyyy hh:mm:ss";
            nfs.Append(nf);
            cf = new CellFormat
            {
                NumberFormatId = nf.NumberFormatId,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true
            };
            cfs.Append(cf);

            nf = new NumberingFormat();
            nf.NumberFormatId = iExcelIndex++;
            nf.FormatCode = "#,##0.0000";
            nfs.Append(nf);
            cf = new CellFormat
            {
                NumberFormatId = nf.NumberFormatId,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true
            };
            cfs.Append(cf);

            nf = new NumberingFormat();
            nf.NumberFormatId = iExcelIndex++;
            nf.FormatCode = "#,##0.00";
            nfs.Append(nf);
            cf = new CellFormat
            {
                NumberFormatId = nf.NumberFormatId,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true
            };
            cfs.Append(cf);

            nf = new NumberingFormat();
            nf.NumberFormatId = iExcelIndex++;
            nf.FormatCode = "@";
            nfs.Append(nf);
            cf = new CellFormat
            {
                NumberFormatId = nf.NumberFormatId,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true
            };
            cfs.Append(cf);

            nfs.Count = (uint)nfs.ChildElements.Count;
            cfs.Count = (uint)cfs.ChildElements.Count;

            ss.Append(nfs);
            ss.Append(fts);
            ss.Append(fills);
            ss.Append(bordrs);
            ss.Append(csfmts);
            ss.Append(cfs);

            var css = new CellStyles();
            var cs = new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 };
            css.Append(cs);
            css.Count = (uint)css.ChildElements.Count;
            ss.Append(css);

            var dfs = new DifferentialFormats();
            dfs.Count = 0;
            ss.Append(dfs);

            var tss = new TableStyles();
            tss.Count = 0;
            tss.DefaultTableStyle = "TableStyleMedium9";
            tss.DefaultPivotStyle = "PivotStyleLight16";
            ss.Append(tss);

            return ss;
        }

        /// <summary>
        /// Child order sets the indexes that cells refer to: fonts 0 to 3 are Calibri 11, bold
        /// underlined Times New Roman 11, Times New Roman 11 and Times New Roman 14. Among the cell
        /// formats, index 1 (header) and index 2 (data) are centred, top-aligned and wrapped with
        /// fonts 1 and 2. Reordering any list here changes the look of every cell written with
        /// those indexes.
        /// </summary>
        private static Stylesheet GenerateStyleSheet()
        {
            var stylesheet = new Stylesheet(new Fonts(new DocumentFormat.OpenXml.Spreadsheet.Font(new FontSize { Val = 11 }, new Color { Rgb = "000000" }, new FontName { Val = "Calibri" }), new DocumentFormat.OpenXml.Spreadsheet.Font(new Bold(), new Underline(), new FontSize { Val = 11 }, new Color { Rgb = "000000" }, new FontName { Val = "Times New Roman" }), new DocumentFormat.OpenXml.Spreadsheet.Font(new FontSize { Val = 11 }, new Color { Rgb = "000000" }, new FontName { Val = "Times New Roman" }), new DocumentFormat.OpenXml.Spreadsheet.Font(new FontSize { Val = 14 }, new Color { Rgb = "000000" }, new FontName { Val = "Times New Roman" })), new Fills(new DocumentFormat.OpenXml.Spreadsheet.Fill(new PatternFill { PatternType = PatternValues.None }), new DocumentFormat.OpenXml.Spreadsheet.Fill(new PatternFill(new ForegroundColor { Rgb = new HexBinaryValue() { Value = "FFAAAAAA" } }) { PatternType = PatternValues.Solid }), new DocumentFormat.OpenXml.Spreadsheet.Fill(new PatternFill(new ForegroundColor { Rgb = new HexBinaryValue() { Value = "FFFFAAAA" } }) { PatternType = PatternValues.Solid })), new Borders(new DocumentFormat.OpenXml.Spreadsheet.Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()), new DocumentFormat.OpenXml.Spreadsheet.Border(new LeftBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Medium }, new RightBorder(new Color() { Indexed = 64 }) { Style = BorderStyleValues.Medium }, new TopBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Medium }, new BottomBorder(new Color() { Indexed = 64 }) { Style = BorderStyleValues.Medium }, new DiagonalBorder()), new DocumentFormat.OpenXml.Spreadsheet.Border(new LeftBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin }, new RightBorder(new Color() { Indexed = 64 }) { Style = BorderStyleValues.Thin }, new TopBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin }, new BottomBorder(new Color() { Indexed = 64 }) { Style = BorderStyleValues.Thin }, new DiagonalBorder())), new CellFormats(
                new CellFormat(new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top, WrapText = true }) { FontId = 0, FillId = 0, BorderId = 0, ApplyFont = true },
                new CellFormat(new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top, WrapText = true }) { FontId = 1, FillId = 0, BorderId = 0, ApplyFont = true },
                new CellFormat(new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top, WrapText = true }) { FontId = 2, FillId = 0, BorderId = 0, ApplyFont = true },
                new CellFormat { FontId = 3, FillId = 0, BorderId = 2, ApplyFont = true, NumberFormatId = 4 },
                new CellFormat { FontId = 0, FillId = 2, BorderId = 0, ApplyFill = true },
                new CellFormat(new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center }) { FontId = 0, FillId = 0, BorderId = 0, ApplyAlignment = true },
                new CellFormat { FontId = 0, FillId = 0, BorderId = 1, ApplyBorder = true },
                new CellFormat(new Alignment { Horizontal = HorizontalAlignmentValues.Left, Vertical = VerticalAlignmentValues.Center, WrapText = true }) { FontId = 2, FillId = 0, BorderId = 2, ApplyFont = true, NumberFormatId = 4 }));

            return stylesheet;
        }

        /// <summary>
        /// Inverse of GetExcelColumnIndex. For 28 the first pass gives (28 − 1) % 26 = 1, which is
        /// "B", and leaves (28 − 1) / 26 = 1; the second pass gives "A", so the result is "AB".
        /// Zero or a negative number gives an empty string.
        /// </summary>
        private static string GetExcelColumnName(int columnNumber)
        {
            string columnName = "";

            while (columnNumber > 0)
            {
                int modulo = (columnNumber - 1) % 26;
                char columnLetter = Convert.ToChar(65 + modulo);
                columnName = columnLetter + columnName;
                columnNumber = (columnNumber - modulo) / 26;
            }

            return columnName;
        }

        /// <summary>
        /// Pairs a room with its wall and apron groups in scan order; FindWalls fills one for each
        /// room and reads them back in the export.
        /// </summary>
        public class RoomWalls
        {
            public Room CertainRoom { get; set; }
            public List<TypeArea> TypeAreas { get; set; }
        }

        /// <summary>
        /// One finish element's area credited to rooms; wherever this code creates one, the set
        /// holds exactly one trimmed room number and Area is in square feet.
        /// </summary>
        private sealed class FinishElementArea
        {
            public string Type { get; set; }
            public double Area { get; set; }
            public HashSet<string> RoomNumbers { get; set; }
        }
    }
}
