/*
 * Base for items backed by a single file. It keeps per-profile relations whose parent is bound to
 * this item, and it derives the file name, folder, extension and formatted size from FullPath and
 * MainFileSize.
 */
using Alessandria.ContractResolvers;
using Alessandria.Extensions;
using Alessandria.Helpers;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace Alessandria.Models.Context.BaseItems
{
  public abstract class ContentItem : BaseItem
  {
    /// <summary>
    /// Declared with new, so code that reads through a base-type reference gets the base member
    /// rather than this list; BindParent sets this list's parent to the item.
    /// </summary>
    [ResponseIgnore]
    public new ContextList<ContentItemProfileRelation> ProfileRelations { get; set; } = new ContextList<ContentItemProfileRelation>();
    protected override void BindParent()
    {
      this.ProfileRelations.Parent = this;
    }

    public long? MainFileSize { get; set; }
    [PersistIgnore]
    public string MainFileSizeFormatted
    {
      get => FileHelpers.FormatBytes(this.MainFileSize);
    }
    [PersistIgnore]
    public string FileName
    {
      get => Path.GetFileName(FullPath);
    }
    [PersistIgnore]
    public string FolderName
    {
      get => FolderPath.Split(Path.DirectorySeparatorChar).Last();
    }
    [ResponseIgnore, PersistIgnore]
    public string FolderPath
    {
      get => String.Join(Convert.ToString(Path.DirectorySeparatorChar), FullPath.Split(Path.DirectorySeparatorChar).WithoutLast().ToArray());
    }
    [PersistIgnore]
    public string Extension
    {
      get => Path.GetExtension(FullPath);
    }
    [PersistIgnore]
    public string DownloadUrl { get; set; }
  }
}
