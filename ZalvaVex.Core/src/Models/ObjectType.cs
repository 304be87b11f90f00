/*
 * Kinds of item, folder or file, either local or cloud; Folder is the default.
 */
namespace ZalvaVex.Core.Models
{
    public enum ObjectType
    {
        Folder,
        File,
        CloudFolder,
        CloudFile
    }
}
