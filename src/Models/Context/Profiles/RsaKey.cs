/*
 * A profile's RSA key; its parameters are stored but kept out of responses.
 */
using System.Security.Cryptography;

namespace Alessandria.Models.Context.Profiles
{
    public class RsaKey : BaseModel
    {
        [ContractResolvers.ResponseIgnore]
        public RSAParameters Parameters { get; set; }
        public string Key { get; set; }
        public DateTimeOffset Date { get; set; }
    }
}
