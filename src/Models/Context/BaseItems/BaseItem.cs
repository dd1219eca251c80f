using Alessandria.Attributes;
using Alessandria.ContractResolvers;
using Alessandria.Extensions;
using Alessandria.Helpers;
using System;
using System.Linq;

namespace Alessandria.Models.Context.BaseItems
{
  /// <summary>
  /// Base for every library item; route, translation and slug helpers build on the path, title and
  /// progress fields here.
  /// </summary>
  public abstract class BaseItem : BaseModel
  {
    /// <summary>
    /// Placeholders are filled in order by string.Format; callers must pass all three.
    /// </summary>
    protected const string _previewImageUrlTemplate = "streams/{0}/{1}/{2}/previewimage";
    /// <summary>
    /// Relative path from context root folder
    /// </summary>
    [ResponseIgnore]
    public string RelativePath { get; set; }
    /// <summary>
    /// Absolute on disk path
    /// </summary>
    [ResponseIgnore]
    public string FullPath { get; set; }
    [UserWritableField]
    public string Title { get; set; }
    /// <summary>
    /// Recomputed from Title on each read, so it follows any title edit.
    /// </summary>
    public string TitleSlug
    {
      get => StringHelper.Slug(Title);
    }
    [UserWritableField]
    public string Description { get; set; }
    [UserWritableField]
    public int? Year { get; set; }
    /// <summary>
    /// Datetime of last context database update.
    /// </summary>
    public DateTimeOffset LastUpdate { get; set; }
    /// <summary>
    /// Datatime of the last metadata scan executed
    /// </summary>
    [ResponseIgnore]
    public DateTimeOffset? LastMetadataScan { get; set; }
    [ResponseIgnore, PersistIgnore]
    public bool ShouldScanMetadata
    {
      // Null scan date means never scanned, so a scan is due; otherwise due once the record
      // changed after the last scan.
      get => LastMetadataScan != null ? LastMetadataScan < LastUpdate : true;
    }
    /// <summary>
    /// Virtual so streamable items can take the length from the stream duration.
    /// </summary>
    public virtual long Length { get; set; }
    [PersistIgnore]
    public abstract string ProgressFormatted { get; }
    [PersistIgnore]
    public string PreviewImageUrl { get; set; }
    /// <summary>
    /// Relative to the cache folder; a leading separator is dropped so that Path.Combine keeps
    /// the cache folder on every platform.
    /// </summary>
    [ResponseIgnore]
    public string PreviewImageRelativePath { get => _previewImageRelativePath; set => _previewImageRelativePath = value?.TrimStart('/', '\\'); }
    private string _previewImageRelativePath;
    [PersistIgnore]
    public long Rating { get; protected set; }
    [PersistIgnore]
    public long Progress { get; protected set; }
    [PersistIgnore]
    public double ProgressPercent
    {
      // Zero length yields 0 rather than dividing by zero; a length of 200 with progress 50 gives
      // 0.25, a fraction rather than a percent.
      get => Length != 0 ? (double)Progress / Length : 0;
    }
  }
}
