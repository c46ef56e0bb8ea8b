/*
 * Kinds of entries in a Revit Server tree: server, folder, model.
 */
namespace RevitServerFileProcessor
{
    public enum RevitServerItemType
    {
        Server,
        Folder,
        Model
    }
}
