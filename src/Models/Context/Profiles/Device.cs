/*
 * A profile's target device: push method and FTP settings, disk quota and used space in GB, and
 * flags for media conversion, folder layout and publishing seen or read items.
 */
namespace Alessandria.Models.Context.Profiles
{
    public class Device : BaseModel
    {
        public string Name { get; set; }

        public string PushMethod { get; set; }
        public virtual PushSettings PushSettings { get; set; } = new();
        public int DiskQuotaInGB { get; set; }
        public int UsedSpaceInGB { get; set; }
        public bool ConvertAudioToMp3 { get; set; }
        public bool ConvertVideoToMp4 { get; set; }
        public bool FlattenDirectoryStructure { get; set; }
        public bool FavouriteMusicDestination { get; set; }
        public bool PublishSeenElements { get; set; }
        public bool PublishReadElements { get; set; }
    }
}
