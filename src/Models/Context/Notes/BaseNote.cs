/*
 * A titled base model that notes derive from.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Alessandria.Models.Context.Notes;

public class BaseNote : BaseModel
{
    public string Title { get; set; }
}
