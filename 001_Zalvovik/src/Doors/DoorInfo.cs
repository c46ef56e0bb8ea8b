/*
 * Plain data holder for one door's analysed attributes and the values that fill its schedule
 * parameters. It has no behaviour, and every member is an auto-property with a public setter.
 */
using Autodesk.Revit.DB;
using Core;

namespace Doors
{
    public class DoorInfo
    {
        public int Polotna { get; set; }
        public string Problems { get; set; }
        /// <summary>
        /// Coded as int rather than enum, so a newly created DoorInfo holds 0, meaning neither 1
        /// nor 2 has been set.
        /// </summary>
        public int LeftRight { get; set; } // 1 – левая. 2 – правая
        public int OutInner { get; set; } // 1 – Наружная. 2 – внутренняя
        public string Material { get; set; }
        public int Ognestoykost { get; set; }
        public bool Vlagostoykost { get; set; }
        /// <summary>
        /// Opening and wall dimensions are stored as double without conversion here. Their unit is
        /// whatever the filling code writes.
        /// </summary>
        public double ProemHeight { get; set; }
        public double ProemWidth { get; set; }
        public bool Osteklennost { get; set; }
        public bool Dovodchik { get; set; }
        public bool SPorogom { get; set; }
        public bool UplotneniyaVPritvorah { get; set; }
        public bool Antipanika { get; set; }
        public string EIWS { get; set; }
        public string Primechanie { get; set; }
        public string Opisanie { get; set; }
        public double WallWidth { get; set; }
        public string Nalichnik { get; set; }
        /// <summary>
        /// Count fields start at 0 and string fields at null until they are filled.
        /// </summary>
        public int kol_nalichnikov { get; set; }
        public string dobor { get; set; }
        public int kol_doborov { get; set; }
        public string obrabotka_otkosov { get; set; }
        public string mechanism { get; set; }
        public string cilinder { get; set; }
        public string petli { get; set; }
        public int kol_petel { get; set; }
    }
}
