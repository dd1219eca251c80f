/*
 * Serves endpoints under api/profiles/current that act on the profile ProfileService reports as
 * current, by passing that profile's Id to the matching ProfilesController method. Callers never
 * supply a profile id, so these routes can only reach the current profile. The message routes skip
 * the profile id and go straight to MessageService.
 */
using System.Text.Json;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Profiles;
using Alessandria.Models.Context.System;
using Alessandria.Services;
using Microsoft.AspNetCore.Mvc;

namespace Alessandria.Controllers;

[ApiController, Route("api/profiles/current"),]
public class CurrentProfileController : BaseController
{
    /// <summary>
    /// ProfilesController is injected and its actions are called as plain methods, so MVC filters
    /// and routing attached to it do not run for these calls.
    /// </summary>
    private readonly ProfilesController _profilesController;

    private readonly MessageService _messageService;

    public CurrentProfileController(
        ProfileService profileService,
        ConfigurationService configurationService,
        Context context,
        ProfilesController profilesController,
        MessageService messageService)
        : base(profileService, configurationService, context)
    {
        _profilesController = profilesController;
        _messageService = messageService;
    }

    /// <summary>
    /// Each action reads CurrentProfile at request time instead of capturing it in the constructor.
    /// </summary>
    [HttpGet, Route("")]
    public Alessandria.Models.Context.Profiles.Profile Single()
    {
        return _profilesController.Single(_profileService.CurrentProfile.Id);
    }

    /// <summary>
    /// fieldName comes from the route and the body stays a raw JsonElement, so any JSON value type
    /// can be forwarded.
    /// </summary>
    [HttpPut, Route("properties/{fieldName}")]
    public void UpdateProperty(string fieldName, [FromBody] JsonElement newValue)
    {
        _profilesController.UpdateProperty(_profileService.CurrentProfile.Id, fieldName, newValue);
    }

    /// <summary>
    /// Void actions send an empty success response after the delegated call returns, and an
    /// exception thrown there propagates into the request pipeline.
    /// </summary>
    [HttpPost, Route("linkedidentities")]
    public void AddLinkedIdentity([FromBody] LinkedIdentity linkedIdentity)
    {
        _profilesController.AddLinkedIdentity(_profileService.CurrentProfile.Id, linkedIdentity);
    }

    [HttpDelete, Route("linkedidentities/{linkedIdentityId}")]
    public void DeleteLinkedIdentity(string linkedIdentityId)
    {
        _profilesController.DeleteLinkedIdentity(_profileService.CurrentProfile.Id, linkedIdentityId);
    }

    [HttpPost, Route("apikeys")]
    public void AddApiKey([FromBody] ApiKey apiKey)
    {
        _profilesController.AddApiKey(_profileService.CurrentProfile.Id, apiKey);
    }

    [HttpDelete, Route("apikeys/{apiKeyId}")]
    public void DeleteApiKey(string apiKeyId)
    {
        _profilesController.DeleteApiKey(_profileService.CurrentProfile.Id, apiKeyId);
    }

    [HttpPost, Route("rsakeys")]
    public void AddRsaKey([FromBody] RsaKey rsaKey)
    {
        _profilesController.AddRsaKey(_profileService.CurrentProfile.Id, rsaKey);
    }

    [HttpDelete, Route("rsakeys/{rsaKeyId}")]
    public void DeleteRsaKey(string rsaKeyId)
    {
        _profilesController.DeleteRsaKey(_profileService.CurrentProfile.Id, rsaKeyId);
    }

    /// <summary>
    /// PUT on devices updates and POST on the same route adds, both taking a Device body.
    /// </summary>
    [HttpPut, Route("devices")]
    public void UpdateDevice([FromBody] Device device)
    {
        _profilesController.UpdateDevice(_profileService.CurrentProfile.Id, device);
    }

    [HttpPost, Route("devices")]
    public void AddDevice([FromBody] Device device)
    {
        _profilesController.AddDevice(_profileService.CurrentProfile.Id, device);
    }

    [HttpDelete, Route("devices/{deviceId}")]
    public void DeleteDevice(string deviceId)
    {
        _profilesController.DeleteDevice(_profileService.CurrentProfile.Id, deviceId);
    }
    
    /// <summary>
    /// The flag is bound from the last route segment, and text that does not parse as a bool fails
    /// model binding, so ApiController answers 400.
    /// </summary>
    [HttpPut, Route("devices/{deviceId}/favouriteMusicDestination/{favouriteMusicDestination}")]
    public void SetDeviceFavouriteMusicDestination(string deviceId,bool favouriteMusicDestination){
        _profilesController.SetDeviceFavouriteMusicDestination(_profileService.CurrentProfile.Id,deviceId,favouriteMusicDestination);
    }

    /// <summary>
    /// No profile id is passed here, so MessageService alone decides which messages are returned.
    /// </summary>
    [HttpGet, Route("messages/received")]
    public IEnumerable<Message> ReceivedMessages()
    {
        return _messageService.ReceivedMessages();
    }

    [HttpPut, Route("messages/{messageId}/dismissed")]
    public void DismissMessage(string messageId)
    {
        _messageService.Dismiss(messageId);
    }

    /// <summary>
    /// This route has three segments against four for the per-message route, so the two never match
    /// the same path.
    /// </summary>
    [HttpPut, Route("messages/dismissed")]
    public void DismissAllMessages()
    {
        _messageService.DismissAll();
    }
}
