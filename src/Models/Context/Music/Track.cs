/*
 * Models a music track as a streamable content item, with album, artist, numbering, lyrics and
 * playlist data. ForProfile builds a per-profile copy. The copy holds that profile's rating and
 * progress, plus stream, raw stream and preview URLs built from the profile's identity.
 */
using System.Collections.Generic;
using Alessandria.ContractResolvers;
using Alessandria.Controllers;
using Alessandria.Extensions;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Profiles;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using Alessandria.Helpers;
using System;
using System.Linq;

namespace Alessandria.Models.Context.Music
{
    public class Track : ContentItemStreamable
    {
        [PersistIgnore]
        private const string _BaseUrlTemplate = "musiclibrary/tracks/{0}";
        [PersistIgnore]
        public string BaseUrl
        {
            get
            {
                return string.Format(_BaseUrlTemplate, this.Id);
            }
        }

        private string _albumArtistName;
        public string AlbumArtistName
        {
            get
            {
                // Falls back to ArtistName while no album artist is set. A null album artist with
                // ArtistName "X" returns "X", and setting null brings the fallback back.
                return _albumArtistName ?? this.ArtistName;
            }
            set
            {
                _albumArtistName = value;
            }
        }
        /// <summary>
        /// Album and artist start as "N/A" rather than null.
        /// </summary>
        public string AlbumName { get; set; } = "N/A";
        public string ArtistName { get; set; } = "N/A";
        public long Number { get; set; }
        public long DiscNumber { get; set; }

        public long? GeniusLyricsId { get; set; }
        public string GeniusLyricsPageUrl { get; set; }
        public string GeniusLyricsLyrics { get; set; }

        /// <summary>
        /// Not persisted, so the playlist list is empty unless code fills it at run time.
        /// </summary>
        [PersistIgnore]
        public List<PlayList> PlayLists { get; set; } = [];

        public Track ForProfile(Profile profile)
        {
            var returnValue = new Track();
            this.CopyPropertiesTo(returnValue);
            // Rating and progress each come from this profile's relation, or take their default
            // value when there is none.
            returnValue.Rating = this.ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Rating).FirstOrDefault();
            returnValue.Progress = this.ProfileRelations.Where(o => o.ProfileId == profile.Id).Select(o => o.Progress).FirstOrDefault();

            returnValue.StreamUrl = StreamsController.GetStreamUrl(profile.IdentifiedBy, BaseTypes.Track, returnValue.Id);
            returnValue.RawStreamUrl = StreamsController.GetStreamUrl(profile.IdentifiedBy, BaseTypes.Track, returnValue.Id, raw: true);
            returnValue.PreviewImageUrl = StreamsController.GetPreviewImageUrl(profile.IdentifiedBy, BaseTypes.Track, returnValue.Id);

            return returnValue;
        }
    }
}
