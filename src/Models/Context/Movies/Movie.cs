/*
 * Models a movie as a streamable content item, with its external ids, descriptive texts, artwork
 * file names and subtitles. The file names and the subtitle list are kept out of responses.
 * ForProfile gives each profile a copy with stream, raw stream, preview and subtitle URLs, that
 * profile's progress and the devices it shares with the movie.
 */
using System;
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

namespace Alessandria.Models.Context.Movies;

public class Movie : ContentItemStreamable
{
    [PersistIgnore]
    private const string _BaseUrlTemplate = "movielibrary/movies/{0}";
    [PersistIgnore]
    public string BaseUrl
    {
        get
        {
            return string.Format(_BaseUrlTemplate, this.Id);
        }
    }
    public string ImdbId { get; set; }
    public int? TmdbId { get; set; }
    public string OriginalTitle { get; set; }
    public string Tagline { get; set; }
    public string Plot { get; set; }
    public string Outline { get; set; }
    public string Directors { get; set; }
    public string Writers { get; set; }
    public string Genres { get; set; }

    [ResponseIgnore]
    public ContextList<Subtitle> Subtitles { get; set; } = [];

    [PersistIgnore]
    public bool HasSubtitles
    {
        get
        {
            // Lets responses show whether subtitles exist while the list itself stays hidden.
            return this.Subtitles.Count > 0;
        }
    }

    [ResponseIgnore]
    public string NFOFileName { get; set; } = string.Empty;
    [ResponseIgnore]
    public string BannerFileName { get; set; } = string.Empty;
    [ResponseIgnore]
    public string PosterFileName { get; set; } = string.Empty;
    [ResponseIgnore]
    public string BackdropFileName { get; set; } = string.Empty;
    [ResponseIgnore]
    public string FanartFileName { get; set; } = string.Empty;
    [ResponseIgnore]
    public string ThumbnailFileName { get; set; } = string.Empty;

    [PersistIgnore]
    public List<string> SubtitlesUrls { get; set; } = [];
    [PersistIgnore]
    public List<string> RawSubtitlesUrls { get; set; } = [];

    public List<string> ToDevices { get; set; } = [];

    public Movie ForProfile(Profile profile)
    {
        var returnValue = new Movie();
        this.CopyPropertiesTo(returnValue);

        returnValue.StreamUrl = StreamsController.GetStreamUrl(profile.IdentifiedBy, BaseTypes.Movie, returnValue.Id);
        returnValue.RawStreamUrl = StreamsController.GetStreamUrl(profile.IdentifiedBy, BaseTypes.Movie, returnValue.Id, raw: true);
        returnValue.PreviewImageUrl = StreamsController.GetPreviewImageUrl(profile.IdentifiedBy, BaseTypes.Movie, returnValue.Id);
        // One URL per subtitle index, starting at 0, so two subtitles give indexes 0 and 1. These
        // URLs are built from the movie id alone, with no profile identity.
        returnValue.SubtitlesUrls = Enumerable.Range(0, this.Subtitles.Count).Select(x => string.Format(_subtitleUrlTemplate, "movie", this.Id, x)).ToList();
        returnValue.RawSubtitlesUrls = Enumerable.Range(0, this.Subtitles.Count).Select(x => string.Format(_rawSubtitleUrlTemplate, "movie", this.Id, x)).ToList();

        // Uses this profile's relation, or the default value when the profile has none.
        returnValue.Progress = ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Progress).FirstOrDefault();
        // Keeps only device ids present both on the movie and among the profile's devices.
        returnValue.ToDevices = this.ToDevices.Intersect(profile.Devices.Select(o => o.Id)).ToList();

        return returnValue;
    }
}
