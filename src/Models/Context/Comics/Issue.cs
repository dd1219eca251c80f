/*
 * Models a comic issue as a pageable content item, along with any proposal to reorganise it.
 * ReorgMode derives the pending action from the proposal fields, and Scraped tells whether a
 * ComicVine id has been set. ForProfile builds a per-profile copy holding that profile's progress
 * and its preview URL. It also builds one page URL and one thumbnail URL for each page counted by
 * Length. IssueReorgModes holds the strings that ReorgMode can return.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Serialization;
using Alessandria.Attributes;
using Alessandria.ContractResolvers;
using Alessandria.Controllers;
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Profiles;

namespace Alessandria.Models.Context.Comics;

public class IssueReorgModes
{
    public const string None = "NONE";
    public const string CreateNewSeries = "CREATENEWSERIES";
    public const string MoveToExistingSeries = "MOVETOEXISTINGSERIES";
    public const string Rename = "RENAME";
}

[Table("Issues")]
public class Issue : ContentItemPageable
{
    [PersistIgnore]
    private const string _BaseUrlTemplate = "comiclibrary/series/{0}/issues/{1}";
    public Issue()
    {
    }

    [PersistIgnore]
    public List<string> PagesUrls { get; set; } = [];
    [PersistIgnore]
    public List<string> PagesThumbnailsUrls { get; set; } = [];

    [PersistIgnore]
    public string BaseUrl
    {
        get
        {
            // Needs Parent to be set. For example, series "s1" and issue "i7" give
            // "comiclibrary/series/s1/issues/i7".
            return string.Format(_BaseUrlTemplate, this.Parent.Id, this.Id);
        }
    }

    public bool PotentiallyMisplaced { get; set; }

    public bool PotentiallyNewSeries { get; set; }
    public string ProposedSeriesId { get; set; }

    [UserWritableField]
    public string ProposedSeriesTitle { get; set; }
    public string ProposedFileName { get; set; }
    public string ReorgMode
    {
        get
        {
            // A new series wins over a move, and a move wins over a rename. With
            // PotentiallyNewSeries true but an empty title and ProposedSeriesId "x", the result is
            // MOVETOEXISTINGSERIES. With none of the three fields set, it is NONE.
            return this.PotentiallyNewSeries && !string.IsNullOrEmpty(this.ProposedSeriesTitle)
                ? IssueReorgModes.CreateNewSeries
                : (!string.IsNullOrEmpty(this.ProposedSeriesId)
                ? IssueReorgModes.MoveToExistingSeries
                : (!string.IsNullOrEmpty(this.ProposedFileName)
                ? IssueReorgModes.Rename
                : IssueReorgModes.None));
        }
    }
    public int? ComicVineId { get; set; }
    public string ComicVinePageUrl { get; set; }
    [XmlIgnore]
    [ResponseIgnore]
    public string ComicVineApiUrl { get; set; }
    [PersistIgnore]
    public bool Scraped
    {
        get
        {
            // Both null and 0 count as not scraped.
            return this.ComicVineId != null && this.ComicVineId != 0;
        }
    }
    [UserWritableField]
    public int? Number { get; set; }
    [UserWritableField]
    public int? Volume { get; set; }
    [UserWritableField]
    public int? Month { get; set; }

    public Issue ForProfile(Profile profile)
    {
        var returnValue = new Issue();
        this.CopyPropertiesTo(returnValue);
        returnValue.Progress = this.ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Progress).FirstOrDefault();
        returnValue.PreviewImageUrl = StreamsController.GetPreviewImageUrl(profile.IdentifiedBy, BaseTypes.Issue, returnValue.Id);
        // Page numbers run from 1 to Length, so a Length of 3 gives pages 1, 2 and 3, and a Length
        // of 0 gives an empty list. Convert.ToInt32 throws OverflowException if Length is beyond
        // the int range.
        returnValue.PagesUrls = Enumerable.Range(1, Convert.ToInt32(this.Length)).Select(x => StreamsController.GetIssuePageUrl(profile.IdentifiedBy, returnValue.Id, StreamTypes.Page, x)).ToList();
        returnValue.PagesThumbnailsUrls = Enumerable.Range(1, Convert.ToInt32(this.Length)).Select(x => StreamsController.GetIssuePageUrl(profile.IdentifiedBy, returnValue.Id, StreamTypes.PageThumbnail, x)).ToList();
        return returnValue;
    }
}
