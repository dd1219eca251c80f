/*
 * Serves notes over HTTP, limiting reads and writes to notes whose VisibleToProfiles holds the
 * current profile's id. Listing returns ids and titles, fetching returns a note or null, and
 * posting creates or updates a note, then saves.
 */
using System.Net;
using Alessandria.Models.Context.Notes;
using Alessandria.Services;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Mvc;

namespace Alessandria.Controllers;

[Route("api/notes")]
public class NotesController : BaseController
{
    public NotesController(ProfileService profileService, ConfigurationService configurationService, Models.Context.Context context) : base(profileService, configurationService, context)
    {
        
    }

    [HttpGet]
    [Route("")]
    public IEnumerable<BaseNote> List()
    {
        // Projecting to BaseNote keeps blocks out of the list response.
        return _context.Notes.Where(o => o.VisibleToProfiles.Contains(_profileService.CurrentProfile.Id))
            .Select(o => new BaseNote()
            {
                Id = o.Id,
                Title = o.Title
            });
    }

    [HttpGet]
    [Route("{id}")]
    public Note? Get(string id)
    {
        var note = _context.Notes.FindById(id);
        // A note that exists but is hidden returns the same null as a missing one.
        if (note != null && !note.VisibleToProfiles.Contains(_profileService.CurrentProfile.Id))
        {
            return null;
        }

        return note;
    }

    [HttpPost]
    [Route("")]
    public void Ensure(Note newNote)
    {
        var note = _context.Notes.FindById(newNote.Id);
        if (note != null)
        {
            if (!note.VisibleToProfiles.Contains(_profileService.CurrentProfile.Id))
            {
                // A hidden note answers 404, like a missing one, and is left unchanged.
                throw new HttpException(HttpStatusCode.NotFound);
            }
        }
        else
        {
            // The new note does not take newNote.Id; only blocks and title are copied below.
            note = new Note();
            note.VisibleToProfiles.Add(_profileService.CurrentProfile.Id);
            
            _context.Notes.Add(note);
        }
        
        note.Blocks = newNote.Blocks;
        note.Title = newNote.Title;
        _context.Save();
    }
}
