/*
 * Describes a download candidate that a provider offers for a library, with its links, text and
 * direct-download state. UniqueId and ImageLink are kept out of responses, and clients get their
 * Base64-encoded forms instead. ForProfile returns a copy whose preview image URL comes from
 * StreamsController.GetProxyUrl, built from the profile's identity and the encoded image link.
 */
using System.Collections.Generic;
using Alessandria.Attributes;
using Alessandria.ContractResolvers;
using System.Xml.Serialization;
using Alessandria.Models.Context.Profiles;
using Alessandria.Helpers;
using Alessandria.Controllers;
using Alessandria.Extensions;

namespace Alessandria.Models.Context.Monitoring
{
    public class ProposedDownload : BaseModel
    {
        public string LibraryName { get; set; }
        public string LibraryId { get; set; }
        public string Provider { get; set; }
        public string ProviderId { get; set; }
        [ResponseIgnore]
        public string UniqueId { get; set; }
        [PersistIgnore]
        public string EncodedUniqueId
        {
            get
            {
                return this.UniqueId.Base64Encode();
            }
        }

        public bool Hidden { get; set; }
        public string DetailsLink { get; set; }
        [ResponseIgnore]
        public string ImageLink { get; set; }
        [PersistIgnore]
        public string EncodedImageLink
        {
            get
            {
                // A null image link yields null rather than an encoded string.
                return this.ImageLink?.Base64Encode();
            }
        }
        [PersistIgnore]
        public string PreviewImageUrl { get; set; }
        public string Title { get; set; }
        public string Abstract { get; set; }
        public List<string> DownloadUrls { get; set; } = [];
        public string DirectDownloadUrl { get; set; }
        public string DirectDownloadFileName { get; set; }
        public bool DirectDownloadDownloaded { get; set; }
        [PersistIgnore]
        public string BaseUrl
        {
            get
            {
                // For example, Id "d1" gives "proposeddownloads/d1".
                return "proposeddownloads/" + this.Id;
            }
        }

        public ProposedDownload ForProfile(Profile profile)
        {
            var returnValue = new ProposedDownload();
            this.CopyPropertiesTo(returnValue);
            // When ImageLink is null, the encoded link passed here is null as well.
            returnValue.PreviewImageUrl = StreamsController.GetProxyUrl(profile.IdentifiedBy, this.EncodedImageLink);
            return returnValue;
        }
    }
}
