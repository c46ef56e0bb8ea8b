/*
 * Stair scope choices: selection, active view, level, or whole project.
 */
namespace stair
{
    public enum StairFinishSelectionMode
    {
        SelectedStairs,
        ActiveView,
        Level,
        WholeProject
    }
}
