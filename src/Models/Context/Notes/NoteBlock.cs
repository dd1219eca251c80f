/*
 * One block of a note, with an optional type and its content.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Alessandria.Models.Context.Notes;

public class NoteBlock
{
    public NoteBlockTypes? Type { get; set; }
    public string Content { get; set; }
}
