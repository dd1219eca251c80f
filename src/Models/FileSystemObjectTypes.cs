/*
 * Kinds of node in a file system listing, from the root down to a file.
 */
namespace Alessandria.Models
{
    public enum FileSystemObjectTypes
    {
        Root,
        Drive,
        Directory,
        File,
    }
}
