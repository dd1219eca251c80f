/*
 * Kinds of block that make up a note, numbered 0 to 3.
 */
namespace Alessandria.Models.Context.Notes
{
    public enum NoteBlockTypes
    {
        SectionTitle,
        Text,
        Image,
        Link
    }
}
