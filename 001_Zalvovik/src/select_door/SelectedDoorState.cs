using System.Collections.Generic;

namespace select_door
{
    /// <summary>
    /// A snapshot of the selected door for the dialog: the texts, the pick lists and the current
    /// choices, as SelectedDoorService.GetState fills them.
    /// </summary>
    public class SelectedDoorState
    {
        public bool HasSelectedDoor { get; set; }
        public string Description { get; set; }
        public string FurnitureDescription { get; set; }
        public string TrimDescription { get; set; }
        public string FireLabel { get; set; }
        public IEnumerable<string> MaterialItems { get; set; }
        public IEnumerable<string> NalichnikItems { get; set; }
        public IEnumerable<string> DoborItems { get; set; }
        public IEnumerable<string> MechanismItems { get; set; }
        public IEnumerable<string> CilinderItems { get; set; }
        public IEnumerable<string> PetliItems { get; set; }
        public IEnumerable<string> FireRatingItems { get; set; }
        public string SelectedMaterial { get; set; }
        public string SelectedNalichnik { get; set; }
        public string SelectedDobor { get; set; }
        public string SelectedMechanism { get; set; }
        public string SelectedCilinder { get; set; }
        public string SelectedPetli { get; set; }
        public string SelectedFireRating { get; set; }
        public string OtkosOption { get; set; }
        public int OutInner { get; set; }
        public bool IsGlazed { get; set; }
        public bool HasCloser { get; set; }
        public bool HasSeal { get; set; }
        public bool HasThreshold { get; set; }
        public bool HasAntipanic { get; set; }
        public bool IsWetResistant { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// One entry of the outer/inner selector: the stored value (1 outer, 2 inner) and its title.
    /// </summary>
    public class SelectedDoorChoice
    {
        public int Value { get; set; }
        public string Title { get; set; }
    }
}
