/*
 * Stores one profile's progress and rating, identified by ProfileId.
 */
using System;

namespace Alessandria.Models.Context.BaseItems
{
  public class ContentItemProfileRelation : BaseModel
  {
    public long Progress { get; set; }
    public int Rating { get; set; }
    public string ProfileId { get; set; }
  }
}
