/*
 * Models a comic series as a container of issues and derives its summary state from them. This
 * covers the length, scraping status, completeness against ComicVine's issue count, missing
 * numbers, read counts and per-profile progress. BindParent points the issue list back at this
 * series. ForProfile returns a copy whose issues are themselves per-profile copies made with
 * Issue.ForProfile.
 */
using System.Collections.Generic;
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

public class Series : ContainerItem, IContainerItemOfT<Issue>
{
    [PersistIgnore]
    private const string _BaseUrlTemplate = "comiclibrary/series/{0}";
    public Series()
    {
        // Sets the URL template for the issue list, a field the base container keeps.
        _contentItemsUrlTemplate = "comiclibrary/series/{0}/issues";
    }

    [ResponseIgnore]
    public ContextList<Issue> ContentItems { get; set; } = [];
    protected override void BindParent()
    {
        this.ContentItems.Parent = this;
    }

    [PersistIgnore]
    public override long Length
    {
        get
        {
            // The series length is its issue count, and 0 when the list is null.
            return this.ContentItems?.Count ?? 0;
        }
    }

    [PersistIgnore]
    public string BaseUrl
    {
        get
        {
            return string.Format(_BaseUrlTemplate, this.Id);
        }
    }
    [UserWritableField]
    public bool Monitor { get; set; } = true;
    public bool BlackHole { get; set; }

    [UserWritableField]
    public int? ComicVineId { get; set; }
    public string ComicVinePageUrl { get; set; }
    [ResponseIgnore]
    public string ComicVineApiUrl { get; set; }
    public int ComicVineIssueCount { get; set; }
    public bool IgnoreScraping { get; set; }

    [PersistIgnore]
    public bool Scraped
    {
        get
        {
            // Scraped once the series has a ComicVine id (null and 0 count as none) and every issue
            // is scraped.
            return this.ComicVineId != null && this.ComicVineId != 0 && this.ContentItems.All(o => o.Scraped);
        }
    }
    public bool PotentiallyMisplaced { get; set; }
    public string ProposedFolderName { get; set; }

    [PersistIgnore]
    public bool Whole
    {
        get
        {
            // Compares ComicVine's count with the issues held, so 12 against 12 is whole. A series
            // with a count of 0 and no issues also reports whole.
            return this.ComicVineIssueCount == this.Length;
        }
    }

    [PersistIgnore]
    public List<int> MissingIssues
    {
        get
        {
            // Returns no numbers when there are no issues or when every issue number is null or 0.
            if (this.ContentItems.Count == 0 || this.ContentItems.Max(o => o.Number.GetValueOrDefault()) == 0)
            {
                return [];
            }
            // Numbers 1, 2 and 5 give [3, 4]. Gaps above the highest number held can't show up. A
            // black-hole series always reports none.
            return !this.BlackHole ? Enumerable.Range(1, this.ContentItems.Max(o => o.Number.GetValueOrDefault())).Except(this.ContentItems.Select(o => o.Number.GetValueOrDefault())).ToList() : [];
        }
    }

    /// <summary>
    /// The summed fraction is truncated by the long cast, so three half-read issues give 1, not
    /// 1.5.
    /// </summary>
    [ResponseIgnore]
    [PersistIgnore]
    public IEnumerable<ContentItemProfileRelation> ProfileRelations
    {
        get
        {
            // Each profile's progress is the sum over issues of progress divided by that issue's
            // page count, so two half-read issues add up to 1.0; an issue with no pages adds 0.
            return this.ContentItems.SelectMany(o => o.ProfileRelations).GroupBy(o => o.ProfileId).Select(grp => new ContentItemProfileRelation() { ProfileId = grp.Key, Progress = (long)grp.Sum(o => (o.Parent as Issue).Length != 0 ? (double)o.Progress / (o.Parent as Issue).Length : 0) });
        }
    }
    [PersistIgnore]
    public bool Read
    {
        get
        {
            // True when no issue is unread, so an empty series counts as read.
            return this.UnReadIssuesCount == 0;
        }
    }

    [PersistIgnore]
    public int ReadIssuesCount
    {
        get
        {
            // The comparison is exact, so an issue at 0.999 counts as unread.
            return this.ContentItems.Where(a => a.ProgressPercent == 1d).Count();
        }
    }

    [PersistIgnore]
    public int UnReadIssuesCount
    {
        get
        {
            return this.ContentItems.Where(a => a.ProgressPercent != 1d).Count();
        }
    }

    public List<string> ToDevices { get; set; } = [];

    public Series ForProfile(Profile profile)
    {
        var returnValue = new Series();
        this.CopyPropertiesTo(returnValue);

        // Takes the aggregated relations above, so series progress is counted in issue-equivalents
        // rather than pages.
        returnValue.Progress = this.ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Progress).FirstOrDefault();
        // Each issue is converted for the profile, so the copy's issues carry that profile's
        // progress and URLs.
        returnValue.ContentItems = new ContextList<Issue>(this, this.ContentItems.Select(o => o.ForProfile(profile)));
        returnValue.PreviewImageUrl = StreamsController.GetPreviewImageUrl(profile.IdentifiedBy, BaseTypes.Series, returnValue.Id);
        // Keeps only device ids shared by the series and the profile.
        returnValue.ToDevices = this.ToDevices.Intersect(profile.Devices.Select(o => o.Id)).ToList();

        return returnValue;
    }
}
