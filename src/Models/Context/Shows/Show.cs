/*
 * A show that holds its episodes as a nested list. Counts, length, URL and aggregated progress are
 * computed from the episodes each time they are read and are not persisted. ForProfile builds a
 * copy for one profile, with per-profile episode copies, a preview image URL and only those target
 * devices that belong to that profile.
 */
using Alessandria.Controllers;
using Alessandria.Extensions;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Profiles;

namespace Alessandria.Models.Context.Shows
{
    public class Show : ContainerItem, IContainerItemOfT<Episode>
    {
        [ContractResolvers.PersistIgnore]
        private const string _baseUrlTemplate = "showlibrary/shows/{0}";

        [ContractResolvers.ResponseIgnore]
        public ContextList<Episode> ContentItems { get; set; } = new();

        protected override void BindParent()
        {
            ContentItems.Parent = this;
        }

        [ContractResolvers.PersistIgnore]
        public override long Length => ContentItems == null ? 0 : ContentItems.Count;

        public List<string> ToDevices { get; set; } = new();

        [ContractResolvers.PersistIgnore]
        public string BaseUrl => string.Format(_baseUrlTemplate, Id);

        [ContractResolvers.ResponseIgnore]
        [ContractResolvers.PersistIgnore]
        public IEnumerable<ContentItemProfileRelation> ProfileRelations => ContentItems.SelectMany(o => o.ProfileRelations).GroupBy(o => o.ProfileId).Select(grp => new ContentItemProfileRelation() { ProfileId = grp.Key, Progress = grp.Sum(o => (int)((double)o.Progress / (o.Parent as Episode).StreamDescriptor.DurationSeconds)) });

        public Show()
        {
            _contentItemsUrlTemplate = "showlibrary/shows/{0}/episodes";
        }

        /// <summary>
        /// A show with no episodes counts as seen, because its unseen count is zero.
        /// </summary>
        [ContractResolvers.PersistIgnore] public bool Seen => UnseenEpisodeCount == 0;
        [ContractResolvers.PersistIgnore] public int EpisodeCount => ContentItems.Count;
        /// <summary>
        /// Only a ProgressPercent of exactly 1 counts as seen, so the seen and unseen counts always
        /// add up to EpisodeCount.
        /// </summary>
        [ContractResolvers.PersistIgnore] public int SeenEpisodeCount => ContentItems.Count(a => a.ProgressPercent == 1);
        [ContractResolvers.PersistIgnore] public int UnseenEpisodeCount => ContentItems.Count(a => a.ProgressPercent != 1);

        [ContractResolvers.ResponseIgnore] public string NFOFileName { get; set; }
        [ContractResolvers.ResponseIgnore] public string BannerFileName { get; set; }
        [ContractResolvers.ResponseIgnore] public string PosterFileName { get; set; }
        [ContractResolvers.ResponseIgnore] public string FanartFileName { get; set; }
        [ContractResolvers.ResponseIgnore] public string ThumbnailFileName { get; set; }

        public Show ForProfile(Profile profile)
        {
            Show ret = new Show();
            this.CopyPropertiesTo(ret);
            ret.Progress = ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Progress).FirstOrDefault();
            // The new list is given ret as its parent, and each episode is replaced by its
            // ForProfile copy.
            ret.ContentItems = new(ret, this.ContentItems.Select(o => o.ForProfile(profile)));
            ret.PreviewImageUrl = StreamsController.GetPreviewImageUrl(profile.IdentifiedBy, BaseTypes.Show, ret.Id);
            // Intersect also drops duplicates: [d1, d2, d1] with profile devices [d1] gives [d1].
            ret.ToDevices = ToDevices.Intersect(profile.Devices.Select(o => o.Id)).ToList();
            return ret;
        }
    }
}
