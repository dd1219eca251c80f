/*
 * Authenticates requests against stored profiles and issues RSA-encrypted share tokens.
 * CurrentProfile reads a session or API key from the HTTP context. VerifyAuth checks that key
 * against profile API keys or unexpired sessions, and ResolveProfile returns the matching profile
 * tagged with the key. LocalLogin and ApiKeyLogin find a profile and hand it to EnsureSession,
 * which creates or extends the session and returns its key; VerifyAuth also calls EnsureSession
 * when a session nears expiry. Share tokens are encrypted with one of the current profile's keys
 * and accepted by VerifyShareToken when any profile's key decrypts them.
 */
using Alessandria.Extensions;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Profiles;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alessandria.Services
{
    public class ProfileService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Context _context;
        private readonly ConfigurationService _configurationService;
        /// <summary>
        /// Used only to pick one of the profile's RSA keys at random.
        /// </summary>
        private readonly Random _random = new();

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public ProfileService(IHttpContextAccessor httpContextAccessor,
            Context context,
            ConfigurationService configurationService)
        {
            _httpContextAccessor = httpContextAccessor;
            _context = context;
            _configurationService = configurationService;
        }
        public Profile CurrentProfile
        {
            get
            {
                string sessionKey = _httpContextAccessor.HttpContext.GetSessionKey();
                string apiKey = _httpContextAccessor.HttpContext.GetApiKey();
                // With neither key present, no lookup is made.
                if (string.IsNullOrEmpty(apiKey) && string.IsNullOrEmpty(sessionKey))
                {
                    return null;
                }
                // A non-null API key is used in preference to the session key.
                return ResolveProfile(apiKey ?? sessionKey);
            }
        }
        public Profile ResolveProfile(string sessionOrApiKey)
        {
            // VerifyAuth runs first, applying session expiry and possibly extending the session.
            // The profile is then fetched by session key or by any of its API keys, and
            // IdentifiedBy records which key matched.
            if (VerifyAuth(sessionOrApiKey))
            {
                var profile = _context.Profiles.FirstOrDefault(o => o.Session.Key == sessionOrApiKey || o.ApiKeys.Any(a => a.Key == sessionOrApiKey));
                profile.IdentifiedBy = sessionOrApiKey;
                return profile;
            }
            else
            {
                return null;
            }
        }
        public bool VerifyAuth(string key) // Session key or api key
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            // An API key matches regardless of time, while a session key matches only if its
            // expiration is set and still in the future.
            var profile = _context.Profiles.FirstOrDefault(o => (o.ApiKeys.Any(a => a.Key == key)) || (o.Session.Key == key && o.Session.Expiration != null && o.Session.Expiration > DateTimeOffset.Now));
            if (profile != null)
            {
                if (profile.Session?.Expiration != null)
                {
                    // A session within 20 minutes of expiring is extended. For example, a session
                    // expiring at 10:15 that is checked at 10:00 qualifies because 09:55 is before
                    // 10:00, and its expiration moves to now plus SessionInactivityExpiration.
                    // This also happens when the match came from an API key.
                    if (profile.Session.Expiration.Value.AddMinutes(-20) < DateTimeOffset.Now)
                    {
                        EnsureSession(profile);
                    }
                }
                return true;
            }
            return false;
        }
        public string GenerateShareToken(string itemId, DateTimeOffset? notAfter)
        {
            // The key comes from GetRandomRsaKeyForCurrentProfile, which creates keys on demand.
            // Without notAfter, the token expires ten days after creation, in UTC.
            var rsaKey = GetRandomRsaKeyForCurrentProfile();
            var token = new ShareLinkToken
            {
                ItemId = itemId,
                NotAfter = notAfter ?? DateTimeOffset.UtcNow.AddDays(10)
            };
            var tokenStr = JsonSerializer.Serialize(token);
            var rsa = RSA.Create(rsaKey.Parameters);
            // The token JSON is UTF-8 encoded, encrypted with OAEP SHA-1 padding and returned as
            // Base64.
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(tokenStr), RSAEncryptionPadding.OaepSHA1));
        }
        public bool VerifyShareToken(string token, string itemId)
        {
            // Every RSA key of every profile is tried, because the token does not identify the key
            // that made it. A key that cannot decrypt the token throws and is skipped.
            var rsaKeys = _context.Profiles.SelectMany(o => o.RsaKeys);
            foreach (var rsaKey in rsaKeys)
            {
                var rsa = RSA.Create(rsaKey.Parameters);
                string decrypted = null;
                try
                {
                    decrypted = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(token), RSAEncryptionPadding.OaepSHA1));
                }
                catch
                {
                    continue;
                }
                var decryptedToken = JsonSerializer.Deserialize<ShareLinkToken>(decrypted);
                // The first key that yields a token for this item, with NotAfter still later than
                // the current UTC time, accepts it.
                if (decryptedToken.ItemId == itemId && decryptedToken.NotAfter > DateTimeOffset.UtcNow)
                {
                    return true;
                }
            }
            return false;
        }
        public string LocalLogin(string userName, string password)
        {
            _log.Info("Performing local login, username is " + userName);
            Profile profile = null;
            // The very first login, when no profile exists, creates a profile with a local
            // identity whose user name and password are stored hashed. Whatever credentials are
            // used first become the stored ones.
            if (!_context.Profiles.Any())
            {
                profile = new Profile
                {
                    Key = userName,
                    DisplayName = userName
                };
                _context.Profiles.Add(profile);
                profile.LinkedIdentities.Add(new LinkedIdentity
                {
                    DisplayName = userName,
                    Key = StringHelper.Hash(userName),
                    Password = StringHelper.Hash(password)
                });
                _context.Save();
            }
            else
            {
                // Later logins compare the hashed user name and password with linked identities.
                // With no match, profile stays null and EnsureSession returns an empty string.
                profile = _context.Profiles.FirstOrDefault(o => o.LinkedIdentities.Any(l => l.Key == StringHelper.Hash(userName) && l.Password == StringHelper.Hash(password)));
            }
            return EnsureSession(profile);
        }
        public string ApiKeyLogin(string apikey)
        {
            _log.Info("Performing api key login.");
            var profile = _context.Profiles.FirstOrDefault(o => o.ApiKeys.Any(l => l.Key == apikey));
            return EnsureSession(profile);
        }
        private string EnsureSession(Profile profile)
        {
            if (profile == null)
            {
                _log.Info("Profile is null, aborting.");
                return string.Empty;
            }
            _log.Info("Ensuring session for " + profile.Key + ".");
            // An unset or past expiration replaces the whole session, which drops the old key so a
            // new one is generated below.
            if (profile.Session.Expiration == null || profile.Session.Expiration < DateTimeOffset.Now)
            {
                _log.Info("Current session for " + profile.Key + " has expired, removing.");
                profile.Session = new Session();
            }
            // A still-valid key keeps its value, and only its expiration is pushed to now plus
            // SessionInactivityExpiration.
            if (!string.IsNullOrEmpty(profile.Session.Key))
            {
                _log.Info("Found a valid session key, extending lifetime.");
                profile.Session.Expiration = DateTimeOffset.Now.Add(_configurationService.Configuration.SessionInactivityExpiration);
            }
            else
            {
                _log.Info("Generating a new session cache key.");
                // Two GUIDs in N format give a 64-character hex key.
                var key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                profile.Session.Key = key;
                profile.Session.Expiration = DateTimeOffset.Now.Add(_configurationService.Configuration.SessionInactivityExpiration);
            }
            _context.Save();
            return profile.Session.Key;
        }
        public RsaKey GetRandomRsaKeyForCurrentProfile()
        {
            // Whenever a profile has fewer than two keys, two new RSA key pairs including their
            // private parts are added. A profile with one key therefore ends up with three.
            if (CurrentProfile.RsaKeys.Count < 2)
            {
                var rsaKeys = Enumerable.Range(0, 2).Select(o => new RsaKey
                {
                    Date = DateTimeOffset.UtcNow,
                    Parameters = RSA.Create().ExportParameters(true)
                });
                CurrentProfile.RsaKeys.AddRange(rsaKeys);
                _context.Save();
            }
            // Sorting by a fresh random number per key picks one key at random.
            return CurrentProfile.RsaKeys.OrderBy(o => _random.Next()).First();
        }
    }
}
