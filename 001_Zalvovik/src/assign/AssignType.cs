/*
 * Two assignment modes, named Certain and Fuzzy.
 */
namespace assign
{
    public enum AssignType
    {
        Certain,
        Fuzzy
    }
}
