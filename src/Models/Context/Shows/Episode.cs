/*
 * A show episode whose URLs are built from its own Id and its parent's Id. ForProfile returns a
 * copy that carries stream, preview and subtitle URLs and the progress for one profile.
 */
using Alessandria.Controllers;
using Alessandria.Extensions;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Profiles;

namespace Alessandria.Models.Context.Shows
{
    public class Episode : ContentItemStreamable
    {
        private const string _baseUrlTemplate = "showlibrary/shows/{0}/episode/{1}";
        /// <summary>
        /// Needs Parent to be set. With a Parent Id of s1 and an Id of e1, the result is
        /// showlibrary/shows/s1/episode/e1.
        /// </summary>
        public string BaseUrl => string.Format(_baseUrlTemplate, Parent.Id, this.Id);
        public int? Season { get; set; }
        public int? Number { get; set; }
        public bool HasSubtitles => Subtitles.Count > 0;
        [ContractResolvers.ResponseIgnore] public ContextList<Subtitle> Subtitles { get; set; } = new();

        [ContractResolvers.ResponseIgnore] public string NFOFileName { get; set; }
        [ContractResolvers.ResponseIgnore] public string ThumbnailFileName { get; set; }

        public string Plot { get; set; }

        /// <summary>
        /// Copies the properties, then builds URLs from the profile's IdentifiedBy. One subtitle
        /// URL pair is made per subtitle index, so two subtitles give indices 0 and 1. Progress
        /// comes from the first relation for this profile, or is the default when there is none.
        /// </summary>
        public Episode ForProfile(Profile profile)
        {
            Episode ret = new Episode();
            this.CopyPropertiesTo(ret);
            ret.StreamUrl = StreamsController.GetStreamUrl(profile.IdentifiedBy, BaseTypes.Episode, ret.Id, false);
            ret.RawStreamUrl = StreamsController.GetStreamUrl(profile.IdentifiedBy, BaseTypes.Episode, ret.Id, true);
            ret.PreviewImageUrl = StreamsController.GetPreviewImageUrl(profile.IdentifiedBy, BaseTypes.Episode, ret.Id);
            ret.SubtitlesUrls = Enumerable.Range(0, Subtitles.Count)
                .Select(x => string.Format(_subtitleUrlTemplate, "episode", Id, x)).ToList();
            ret.RawSubtitlesUrls = Enumerable.Range(0, Subtitles.Count)
                .Select(x => string.Format(_rawSubtitleUrlTemplate, "episode", Id, x)).ToList();
            ret.Progress = ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Progress)
                .FirstOrDefault();

            return ret;
        }

        public List<string> SubtitlesUrls { get; set; } = new();

        public List<string> RawSubtitlesUrls { get; set; } = new();
    }
}
