/*
 * Serves a paged, sortable list of proposed downloads that are not hidden, and lets a caller hide
 * or unhide one. Each listed item is passed through ForProfile with the current profile before it
 * is returned.
 */
using System.Net;
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Monitoring;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Humanizer;
using Microsoft.AspNetCore.Mvc;
using Alessandria.Services;

namespace Alessandria.Controllers;

[ApiController]
[Route("api/proposeddownloads")]
public class ProposedDownloadsController(ProfileService profileService, ConfigurationService configurationService, Context context) : BaseController(profileService, configurationService, context)
{
    [HttpGet]
    [Route("")]
    public Pageable<ProposedDownload> List([FromQuery]GetElementsParameters parameters)
    {
        Pageable<ProposedDownload> bag = new();

        string sortByFieldName = string.Empty;
        bool descending = false;
        if (!string.IsNullOrEmpty(parameters.SortBy))
        {
            // SortBy is a field name with an optional direction, for example "title DESC". That
            // gives field "title" and descending order. Any second word other than exactly "DESC"
            // sorts ascending.
            sortByFieldName = parameters.SortBy.Split(' ')[0];
            descending = parameters.SortBy.Split(' ').ElementAtOrDefault(1) == "DESC";
        }
            
        List<string> filterView = [];
        if (!string.IsNullOrEmpty(parameters.FilterView))
            filterView.AddRange(parameters.FilterView.CleanSplit(","));

        var elements = _context.ProposedDownloads.Where(o => !o.Hidden);
        if (parameters.Id != null)
            elements = elements.Where(o => o.Id == parameters.Id);

        // This counts before paging, so Count is the total number of matching items rather than
        // the size of the current page.
        bag.Count = elements.Count();
        // With no SortBy the list is ordered by Title. Otherwise the field name is Pascalized, so
        // "title" becomes "Title", and passed to string-based OrderBy.
        var sorted = string.IsNullOrEmpty(sortByFieldName) ? elements.OrderBy(o => o.Title) : descending ? elements.OrderByDescending(sortByFieldName.Pascalize()) : elements.OrderBy(sortByFieldName.Pascalize());
        // PageNumber is zero-based here. For example, page 2 with size 20 skips 40 items and takes
        // the next 20.
        bag.CurrentPage = sorted.Skip(parameters.PageNumber * parameters.PageSize).Take(parameters.PageSize).Select(o => o.ForProfile(_profileService.CurrentProfile));
            
        return bag;
    }

    [HttpPut]
    [Route("{proposedDownloadId}/hidden/{hidden}")]
    public void SetHidden(string proposedDownloadId, bool hidden)
    {
        var proposedDownload = _context.ProposedDownloads.FindById(proposedDownloadId);
        if (proposedDownload == null)
            throw new HttpException(HttpStatusCode.NotFound, "Proposed download could not be found");
        // This sets the flag whichever way it was before. Hidden items then drop out of List.
        proposedDownload.Hidden = hidden;
        _context.Save();
    }
}
