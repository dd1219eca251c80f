/*
 * Base for items that contain other items, supplying a folder name, a content URL and progress
 * shown as a count.
 */
using Alessandria.ContractResolvers;
using Alessandria.Helpers;
using System.IO;
using System.Linq;

namespace Alessandria.Models.Context.BaseItems
{
  public abstract class ContainerItem : BaseItem
  {
    [PersistIgnore]
    public string FolderName
    {
      get => FullPath.Split(Path.DirectorySeparatorChar).Last();
    }
    [PersistIgnore]
    protected string _contentItemsUrlTemplate { get; set; }

    [PersistIgnore]
    public string ContentItemsUrl
    {
      // Formats Id into a template that a subclass must set; a null template makes string.Format
      // throw.
      get => string.Format(_contentItemsUrlTemplate, Id);
    }
    [PersistIgnore]
    public override string ProgressFormatted => $"{Progress} {TranslateHelper.Translate("ui.of")} {Length}";
  }
}
