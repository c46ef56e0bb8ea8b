using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Doors
{
    /// <summary>
    /// Данные подготовки анализа дверей.
    /// </summary>
    public class DoorAnalysisPreparation
    {
        public int DoorCount { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new instance can be read without a null check.
        /// </summary>
        public List<string> FireCategoryParameters { get; set; } = new List<string>();

        /// <summary>
        /// Stays empty until a parameter is chosen.
        /// </summary>
        public string SelectedFireCategoryParameter { get; set; } = string.Empty;

        /// <summary>Параметр материала полотна двери.</summary>
        public string Material { get; set; } = string.Empty;

        /// <summary>Параметр наличника.</summary>
        public string Nalichnik { get; set; } = string.Empty;

        /// <summary>Параметр добора.</summary>
        public string Dobor { get; set; } = string.Empty;

        /// <summary>Параметр механизма открывания.</summary>
        public string Mechanism { get; set; } = string.Empty;

        /// <summary>Параметр цилиндра.</summary>
        public string Cilinder { get; set; } = string.Empty;

        /// <summary>Параметр дверных петель.</summary>
        public string Petli { get; set; } = string.Empty;

        /// <summary>Ключевые слова влажных помещений.</summary>
        public string WetRoomKeywords { get; set; } = string.Empty;

        /// <summary>Ключевые слова помещений с остеклением.</summary>
        public string GlassRoomKeywords { get; set; } = string.Empty;

        public string FoundDoorsText { get; set; } = string.Empty;

        public string ExcludedDoorsText { get; set; } = string.Empty;

        public string StageText { get; set; } = string.Empty;

        public bool CanRun { get; set; }
    }

    public class DoorAnalysisOptions
    {
        /// <summary>
        /// Used as the SortDoors prefix, it gives marks Д-1, Д-2, and so on.
        /// </summary>
        public string SortPrefix { get; set; } = "Д-";

        public string FireCategoryParameter { get; set; } = string.Empty;

        /// <summary>Выбранный параметр материала полотна двери.</summary>
        public string Material { get; set; } = string.Empty;

        /// <summary>Выбранный параметр наличника.</summary>
        public string Nalichnik { get; set; } = string.Empty;

        /// <summary>Выбранный параметр добора.</summary>
        public string Dobor { get; set; } = string.Empty;

        /// <summary>Выбранный параметр механизма открывания.</summary>
        public string Mechanism { get; set; } = string.Empty;

        /// <summary>Выбранный параметр цилиндра.</summary>
        public string Cilinder { get; set; } = string.Empty;

        /// <summary>Выбранный параметр дверных петель.</summary>
        public string Petli { get; set; } = string.Empty;

        /// <summary>Ключевые слова влажных помещений.</summary>
        public string WetRoomKeywords { get; set; } = string.Empty;

        /// <summary>Ключевые слова помещений с остеклением.</summary>
        public string GlassRoomKeywords { get; set; } = string.Empty;

        /// <summary>
        /// All three steps are on by default. Turning one off skips only that step.
        /// </summary>
        public bool CreateSchedule { get; set; } = true;

        public bool SortNumbers { get; set; } = true;

        public bool SortTypes { get; set; } = true;
    }
}
