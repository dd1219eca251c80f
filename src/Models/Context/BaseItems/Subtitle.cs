/*
 * A model that holds only a subtitle file name on top of BaseModel.
 */
namespace Alessandria.Models.Context.BaseItems
{
  public class Subtitle : BaseModel
  {
    public string FileName { get; set; }
  }
}
