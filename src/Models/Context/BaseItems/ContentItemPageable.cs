/*
 * Base for file items whose progress reads as a position out of Length, in the same text form as
 * ContainerItem.
 */
using Alessandria.ContractResolvers;
using Alessandria.Helpers;
using System;

namespace Alessandria.Models.Context.BaseItems
{
  public abstract class ContentItemPageable : ContentItem
  {
    [PersistIgnore]
    public override string ProgressFormatted => $"{Progress} {TranslateHelper.Translate("ui.of")} {Length}";
  }
}
