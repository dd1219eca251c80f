/*
 * Models a book in the library as a pageable content item, with its bookmarks, series data,
 * authors and target devices. ForProfile builds a per-profile view. It fills a new Book through
 * CopyPropertiesTo, then overwrites the progress, bookmarks, preview URL and device list with
 * values scoped to the given profile. BindParent points the bookmark list back at this book.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Alessandria.Attributes;
using Alessandria.ContractResolvers;
using Alessandria.Controllers;
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models.Context;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Profiles;

namespace Alessandria.Models.Context.Books;

public class Book : ContentItemPageable
{
    protected override void BindParent()
    {
        this.Bookmarks.Parent = this;
    }

    public ContextList<BookBookmark> Bookmarks { get; set; } = [];
    public bool InBlackhole { get; set; }
    [PersistIgnore]
    public string BaseUrl
    {
        get
        {
            // Not persisted. For example, Id "abc" gives "booklibrary/books/abc".
            return "booklibrary/books/" + this.Id;
        }
    }
    [UserWritableField]
    public string PrimaryAuthorName { get; set; }
    [UserWritableField]
    public string SeriesName { get; set; }
    [UserWritableField]
    public decimal? SeriesOrder { get; set; }
    public string FormattedSeriesOrder
    {
        get
        {
            // The en-GB culture keeps a dot as the decimal separator whatever the server culture
            // is, so 2.5 gives "2.5". A null order gives an empty string.
            return this.SeriesOrder?.ToString(CultureInfo.CreateSpecificCulture("en-GB")) ?? string.Empty;
        }
    }
    [UserWritableField]
    public string ISBN { get; set; }
    public List<string> Authors { get; set; }
    public string OpenLibraryId { get; set; }
    public List<string> ToDevices { get; set; } = [];

    public Book ForProfile(Profile profile)
    {
        var returnValue = new Book();
        this.CopyPropertiesTo(returnValue);

        // Uses this profile's relation, or the type's default value when the profile has none.
        returnValue.Progress = this.ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Progress).FirstOrDefault();
        // Keeps only the bookmarks whose ProfileId matches this profile, with this book passed in
        // as the list's parent.
        returnValue.Bookmarks = new ContextList<BookBookmark>(this, this.Bookmarks.Where(o => o.ProfileId == profile.Id));
        returnValue.PreviewImageUrl = StreamsController.GetPreviewImageUrl(profile.IdentifiedBy, BaseTypes.Book, returnValue.Id);
        // Keeps only device ids found both on the book and among the profile's devices. Intersect
        // also drops duplicates.
        returnValue.ToDevices = this.ToDevices.Intersect(profile.Devices.Select(o => o.Id)).ToList();

        return returnValue;
    }
}
