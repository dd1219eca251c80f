/*
 * Exposes a REST API for profiles and the collections each profile owns: linked identities, API
 * keys, RSA keys and devices. Each per-profile endpoint first resolves the profile through
 * GetProfileOrThrow, so an unknown id ends the request with 404 before anything changes. It then
 * edits the loaded entity in memory and calls _context.Save() to persist it. The two login
 * endpoints hand credential checks to ProfileService and share one helper that turns an empty
 * result into 401.
 */
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Profiles;
using Alessandria.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Mvc;

namespace Alessandria.Controllers;

[Route("api/profiles")]
public class ProfilesController(ProfileService profileService, ConfigurationService configurationService, Context context) : BaseController(profileService, configurationService, context)
{
    [HttpGet]
    [Route("")]
    public IEnumerable<Profile> List()
    {
        return _context.Profiles;
    }
    
    [HttpPost]
    [Route("")]
    public void Add([FromBody]Profile newProfile)
    {
        // When the client sends no Key, it is derived from DisplayName through KeepWDOnly and then
        // lowercased. The duplicate check below therefore also applies to derived keys.
        if (string.IsNullOrEmpty(newProfile.Key))
            newProfile.Key = Alessandria.Helpers.StringHelper.KeepWDOnly(newProfile.DisplayName).ToLower();

        // Keys must be unique across profiles, so a second profile whose name yields the same key
        // is rejected with 409.
        if (_context.Profiles.Any(o => o.Key == newProfile.Key))
            throw new HttpException(HttpStatusCode.Conflict, "A profile with this name already exists");

        _context.Profiles.Add(newProfile);
        _context.Save();
    }
    
    /// <summary>
    /// Returns a session key; the first login creates the first profile.
    /// </summary>
    [HttpPost]
    [Route("login")]
    public string Login([FromForm] string userName, [FromForm] string password)
    {
        return NotEmptyOrUnauthorized(_profileService.LocalLogin(userName, password));
    }

    [HttpPost]
    [Route("apikeylogin")]
    public string ApiKeyLogin([FromForm] string apiKey)
    {
        return NotEmptyOrUnauthorized(_profileService.ApiKeyLogin(apiKey));
    }

    /// <summary>
    /// Both login paths treat a null or empty session key from ProfileService as failed credentials
    /// and answer 401. Any other value goes back to the caller unchanged.
    /// </summary>
    private static string NotEmptyOrUnauthorized(string sessionKey)
    {
        return string.IsNullOrEmpty(sessionKey) ? throw new HttpException(HttpStatusCode.Unauthorized, "Wrong credentials") : sessionKey;
    }

    [HttpGet]
    [Route("{profileId}")]
    public Profile Single(string profileId)
    {
        return GetProfileOrThrow(profileId);
    }
    
    [HttpDelete]
    [Route("{profileId}")]
    public void Delete(string profileId)
    {
        var profile = GetProfileOrThrow(profileId);

        _context.Profiles.Remove(profile);
        _context.Save();
    }

    [HttpPut]
    [Route("{profileId}/properties/{fieldName}")]
    public void UpdateProperty(string profileId, string fieldName, [FromBody]System.Text.Json.JsonElement newValue)
    {
        var profile = GetProfileOrThrow(profileId);

        profile.UpdatePropertyValue(fieldName, newValue);
        _context.Save();
    }

    [HttpPost]
    [Route("{profileId}/linkedidentities")]
    public void AddLinkedIdentity(string profileId, [FromBody]LinkedIdentity linkedIdentity)
    {
        var profile = GetProfileOrThrow(profileId);
        // The lookup compares the hashed incoming key, which shows that stored keys are kept
        // hashed. It has to run before the Key assignment below replaces the key with its hash.
        if (profile.LinkedIdentities.Any(o => o.Key == linkedIdentity.Key.Hash()))
            throw new HttpException(HttpStatusCode.Conflict, "This identity already exists");

        // Password and Key are both passed through Hash() before storage, so the plain values the
        // client sent are not saved.
        linkedIdentity.Password = linkedIdentity.Password.Hash();
        linkedIdentity.Key = linkedIdentity.Key.Hash();

        profile.LinkedIdentities.Add(linkedIdentity);
        _context.Save();
    }

    [HttpDelete]
    [Route("{profileId}/linkedidentities/{linkedIdentityId}")]
    public void DeleteLinkedIdentity(string profileId, string linkedIdentityId)
    {
        var profile = GetProfileOrThrow(profileId);
        var linkedIdentity = profile.LinkedIdentities.FirstOrDefault(o => o.Id == linkedIdentityId);
        if (linkedIdentity == null)
            throw new HttpException(HttpStatusCode.NotFound, "Identity could not be found");

        profile.LinkedIdentities.Remove(linkedIdentity);
        _context.Save();
    }

    [HttpPost]
    [Route("{profileId}/apikeys")]
    public void AddApiKey(string profileId, [FromBody]ApiKey apiKey)
    {
        var profile = GetProfileOrThrow(profileId);
        // This is added without a duplicate check, unlike linked identities and RSA keys.
        profile.ApiKeys.Add(apiKey);
        _context.Save();
    }

    [HttpDelete]
    [Route("{profileId}/apikeys/{apiKeyId}")]
    public void DeleteApiKey(string profileId, string apiKeyId)
    {
        var profile = GetProfileOrThrow(profileId);
        var apiKey = profile.ApiKeys.FirstOrDefault(o => o.Id == apiKeyId);
        // An unknown API key id returns quietly with no error and no save, while the other delete
        // endpoints answer 404.
        if (apiKey == null)
            return;

        profile.ApiKeys.Remove(apiKey);
        _context.Save();
    }

    [HttpPost]
    [Route("{profileId}/rsakeys")]
    public void AddRsaKey(string profileId, [FromBody]RsaKey rsaKey)
    {
        var profile = GetProfileOrThrow(profileId);
        if (profile.RsaKeys.Any(o => o.Key == rsaKey.Key))
            throw new HttpException(HttpStatusCode.Conflict, "This rsakey already exists");

        // A new key pair is generated on the server. Any key material in the request body is
        // overwritten, and only the client-supplied Key is used for the duplicate check above.
        using (var rsa = RSA.Create())
        {
            // Passing true exports the private parameters as well, so the stored RsaKey holds the
            // full key pair. The RSA instance is disposed once the using block ends, after the
            // save.
            rsaKey.Parameters = rsa.ExportParameters(true);
        
            profile.RsaKeys.Add(rsaKey);
            _context.Save();
        }
    }

    [HttpDelete]
    [Route("{profileId}/rsakeys/{rsaKeyId}")]
    public void DeleteRsaKey(string profileId, string rsaKeyId)
    {
        var profile = GetProfileOrThrow(profileId);
        var rsaKey = profile.RsaKeys.FirstOrDefault(o => o.Id == rsaKeyId);
        if (rsaKey == null)
            throw new HttpException(HttpStatusCode.NotFound, "API key could not be found");

        profile.RsaKeys.Remove(rsaKey);
        _context.Save();
    }
    
    [HttpPost]
    [Route("{profileId}/devices")]
    public void AddDevice(string profileId, [FromBody]Device device)
    {
        var profile = GetProfileOrThrow(profileId);
        profile.Devices.Add(device);
        _context.Save();
    }
    
    [HttpPut]
    [Route("{profileId}/devices")]
    public void UpdateDevice(string profileId, [FromBody]Device device)
    {
        var profile = GetProfileOrThrow(profileId);
        profile.Devices.Update(device);
        _context.Save();
    }
    
    [HttpDelete]
    [Route("{profileId}/devices/{deviceId}")]
    public void DeleteDevice(string profileId, string deviceId)
    {
        var profile = GetProfileOrThrow(profileId);
        var device = profile.Devices.FindById(deviceId);
        if (device == null)
            throw new HttpException(HttpStatusCode.NotFound, "Device could not be found");

        profile.Devices.Remove(device);
        _context.Save();
    }

    [HttpPut]
    [Route("{profileId}/devices/{deviceId}/favouriteMusicDestination/{favouriteMusicDestination}")]
    public void SetDeviceFavouriteMusicDestination(string profileId, string deviceId, bool favouriteMusicDestination)
    {
        var profile = GetProfileOrThrow(profileId);
        var device = profile.Devices.FindById(deviceId);
        if (device == null)
            throw new HttpException(HttpStatusCode.NotFound, "Device could not be found");

        // Only this one flag changes on the device; the rest of the device is left as it is.
        device.FavouriteMusicDestination = favouriteMusicDestination;
        _context.Save();
    }

    private Profile GetProfileOrThrow(string profileId)
    {
        // Returns the profile FindById gives back, or throws 404 when it returns null.
        return _context.Profiles.FindById(profileId) ?? throw new HttpException(HttpStatusCode.NotFound, "Profile not found");
    }
}
