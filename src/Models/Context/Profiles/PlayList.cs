namespace Alessandria.Models.Context.Profiles
{
    /// <summary>
    /// Track ids are kept out of responses; the list is null until assigned.
    /// </summary>
    public class PlayList : BaseModel
    {
        public string DisplayName { get; set; }

        [ContractResolvers.ResponseIgnore]
        public List<string> TracksIds { get; set; }
    }
}
