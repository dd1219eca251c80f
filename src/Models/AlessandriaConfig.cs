namespace Alessandria.Models
{
    /// <summary>
    /// The "AlessandriaConfig" section of appsettings.json.
    /// </summary>
    public class AlessandriaConfig
    {
        public string ApiSecretKey { get; set; }
    }
}
