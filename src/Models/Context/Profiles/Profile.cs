/*
 * A user profile with display settings, nested lists of playlists, identities, keys and devices,
 * and a session. BindParent runs from BaseModel both at construction and after deserialization. It
 * sets the profile as Parent of the PlayLists, LinkedIdentities, ApiKeys and Devices lists.
 */
using Alessandria.Attributes;

namespace Alessandria.Models.Context.Profiles
{
    public class Profile : BaseModel
    {
        protected override void BindParent()
        {
            PlayLists.Parent = this;
            LinkedIdentities.Parent = this;
            ApiKeys.Parent = this;
            Devices.Parent = this;
        }

        public string Key { get; set; }

        [UserWritableField]
        public string DisplayName { get; set; }

        /// <summary>
        /// Takes Skin up to its first hyphen, so red-theme gives red, and a skin with no hyphen
        /// comes back whole. The value is computed, so it is not stored.
        /// </summary>
        [ContractResolvers.PersistIgnore]
        public string Color => Skin.Split('-')[0];

        /// <summary>
        /// Passed to the stream and preview URL builders in Episode.ForProfile and Show.ForProfile;
        /// it is never sent in responses.
        /// </summary>
        [ContractResolvers.ResponseIgnore]
        public string IdentifiedBy { get; set; }

        // Images
        [UserWritableField] public string DefaultBackgroundImage { get; set; } = "00.jpg";
        [UserWritableField] public string MusicLibraryBackgroundImage { get; set; } = "00.jpg";
        [UserWritableField] public string ComicLibraryBackgroundImage { get; set; } = "00.jpg";
        [UserWritableField] public string ShowLibraryBackgroundImage { get; set; } = "00.jpg";
        [UserWritableField] public string MovieLibraryBackgroundImage { get; set; } = "00.jpg";
        [UserWritableField] public string BookLibraryBackgroundImage { get; set; } = "00.jpg";

        [UserWritableField] public string Skin { get; set; } = "red-theme";
        [UserWritableField] public string Avatar { get; set; } = "ninja.png";
        public ContextList<Models.Context.Profiles.PlayList> PlayLists { get; set; } = new();
        public ContextList<Models.Context.Profiles.LinkedIdentity> LinkedIdentities { get; set; } = new();
        public ContextList<Models.Context.Profiles.ApiKey> ApiKeys { get; set; } = new();
        public ContextList<Models.Context.Profiles.RsaKey> RsaKeys { get; set; } = new();
        public ContextList<Models.Context.Profiles.Device> Devices { get; set; } = new();
        [ContractResolvers.ResponseIgnore]
        public Session Session { get; set; } = new();
    }

    /// <summary>
    /// Plain settings object without an Id, held by Device.PushSettings.
    /// </summary>
    public class PushSettings
    {
        public string FtpUrl { get; set; }
        public string FtpUser { get; set; }
        public string FtpPassword { get; set; }
        public string FolderPath { get; set; }
    }
}
