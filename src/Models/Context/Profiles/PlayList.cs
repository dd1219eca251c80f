namespace Alessandria.Models.Context.Profiles
{
    /// <summary>
    /// Track ids are kept out of responses.
    /// </summary>
    public class PlayList : BaseModel
    {
        public string DisplayName { get; set; }

        [ContractResolvers.ResponseIgnore]
        public List<string> TracksIds { get; set; } = new();
    }
}
