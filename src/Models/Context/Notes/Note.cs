/*
 * A note made of a list of blocks, plus the profiles it is visible to; both lists start empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alessandria.Models.Context.Notes;

public class Note : BaseNote
{
    public List<string> VisibleToProfiles { get; set; } = new List<string>();
    public List<NoteBlock> Blocks { get; set; } = new List<NoteBlock>();
}
