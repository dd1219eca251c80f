/*
 * Serves fixed lists of avatar and background pictures, the image files behind them, and
 * per-language JSON files, all read from folders under Resources in the application's base
 * directory. The two list endpoints return in-memory catalogues. The file endpoints build a path
 * from route values and pass it through ResolveInside before opening it, so a name that climbs out
 * of its folder is refused. A missing or refused image throws a NotFound HttpException, while a
 * missing or refused language falls back to the Italian file.
 */
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Services;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Mvc;

namespace Alessandria.Controllers;

[ApiController]
[Route("api/common")]
public class CommonController : BaseController
{
    #region "Lifecycle"

    public CommonController (ProfileService profileService, ConfigurationService configurationService, Context context) :
        base (profileService, configurationService, context)
    {
    }

    #endregion

    #region "Avatar & backgrounds"

    /// <summary>
    /// Avatar catalogue shared by every request and returned unchanged by Avatars; a client sends a
    /// FileName back to AvatarImage together with a resolution folder.
    /// </summary>
    private static readonly List<DescribedImage> _avatars =
    [
        new () { DisplayName = "Air hostess", FileName = "airhostess.png" },
        new () { DisplayName = "Alien", FileName = "alien.png" },
        new () { DisplayName = "Alieness", FileName = "alieness.png" },
        new () { DisplayName = "Angel", FileName = "angel.png" },
        new () { DisplayName = "Aphrodite", FileName = "aphrodite.png" },
        new () { DisplayName = "Astronaut", FileName = "astronaut.png" },
        new () { DisplayName = "Canary", FileName = "canary.png" },
        new () { DisplayName = "Captainess", FileName = "captainess.png" },
        new () { DisplayName = "Catwoman", FileName = "catwoman.png" },
        new () { DisplayName = "Contractor", FileName = "contractor.png" },
        new () { DisplayName = "Dandy", FileName = "dandy.png" },
        new () { DisplayName = "Devil", FileName = "devil.png" },
        new () { DisplayName = "Doctor", FileName = "doctor.png" },
        new () { DisplayName = "Fairy", FileName = "fairy.png" },
        new () { DisplayName = "Female dummy", FileName = "female_dummy.png" },
        new () { DisplayName = "Gangster", FileName = "gangster.png" },
        new () { DisplayName = "King", FileName = "king.png" },
        new () { DisplayName = "Maid", FileName = "maid.png" },
        new () { DisplayName = "Male dummy", FileName = "male_dummy.png" },
        new () { DisplayName = "Nick", FileName = "nick.png" },
        new () { DisplayName = "Ninja", FileName = "ninja.png" },
        new () { DisplayName = "Nun", FileName = "nun.png" },
        new () { DisplayName = "Nurse", FileName = "nurse.png" },
        new () { DisplayName = "Officer", FileName = "officer.png" },
        new () { DisplayName = "Priest", FileName = "priest.png" },
        new () { DisplayName = "Queen", FileName = "queen.png" },
        new () { DisplayName = "Robot", FileName = "robot.png" },
        new () { DisplayName = "Robotess", FileName = "robotess.png" },
        new () { DisplayName = "Sportsman", FileName = "sportsman.png" },
        new () { DisplayName = "Teacher", FileName = "teacher.png" }
    ];

    /// <summary>
    /// Background catalogue returned by Backgrounds; its FileName values are what a client passes
    /// to BackgroundImage.
    /// </summary>
    private static readonly List<DescribedImage> _backgrounds =
    [
        new () { FileName = "00.jpg", DisplayName = "Black wooden abstract" },
        new () { FileName = "01.jpg", DisplayName = "Yellow Watchmen Smile n.1" },
        new () { FileName = "02.jpg", DisplayName = "Alien vs. Predator" },
        new () { FileName = "03.jpg", DisplayName = "Splashy colors with butterflies" },
        new () { FileName = "04.jpg", DisplayName = "Yellow Watchmen Smile n.2" },
        new () { FileName = "05.jpg", DisplayName = "Locke & Key" },
        new () { FileName = "06.jpg", DisplayName = "Wolverine" },
        new () { FileName = "07.jpg", DisplayName = "Yellow Watchmen Smile n.3" },
        new () { FileName = "08.jpg", DisplayName = "Red vintage cassette" },
        new () { FileName = "09.jpg", DisplayName = "Red vintage turntable" },
        new () { FileName = "10.jpg", DisplayName = "Black and white guitar" },
        new () { FileName = "11.jpg", DisplayName = "Black and white headphones" },
        new () { FileName = "12.jpg", DisplayName = "Grunge radio" },
        new () { FileName = "13.jpg", DisplayName = "Old score" },
        new () { FileName = "14.jpg", DisplayName = "Black cubes with red lava" },
        new () { FileName = "15.jpg", DisplayName = "Black ink" },
        new () { FileName = "16.jpg", DisplayName = "Dark polygons on lava" },
        new () { FileName = "17.jpg", DisplayName = "Checkers" },
        new () { FileName = "18.jpg", DisplayName = "Waterfall" },
        new () { FileName = "19.jpg", DisplayName = "Tao flowers" },
        new () { FileName = "20.jpg", DisplayName = "Noisy TV" },
        new () { FileName = "21.jpg", DisplayName = "Detuned TV" },
        new () { FileName = "22.jpg", DisplayName = "Abstract polygons (blue)" },
        new () { FileName = "23.jpg", DisplayName = "Abstract polygons (pink)" },
        new () { FileName = "24.jpg", DisplayName = "Abstract polygons (grey)" },
        new () { FileName = "25.jpg", DisplayName = "Fallout" },
        new () { FileName = "26.jpg", DisplayName = "Orwell" },
        new () { FileName = "27.jpg", DisplayName = "Skyscraper" },
        new () { FileName = "28.jpg", DisplayName = "Hangar" },
        new () { FileName = "29.jpg", DisplayName = "Old TV" },
        new () { FileName = "30.jpg", DisplayName = "Family" },
        new () { FileName = "31.jpg", DisplayName = "Rainbow" },
        new () { FileName = "32.jpg", DisplayName = "Field" },
        new () { FileName = "33.jpg", DisplayName = "Blue reel" },
        new () { FileName = "34.jpg", DisplayName = "Cinema hall" },
        new () { FileName = "35.jpg", DisplayName = "Ciak" },
        new () { FileName = "36.jpg", DisplayName = "Film on reels" },
        new () { FileName = "37.jpg", DisplayName = "Snatch" },
        new () { FileName = "38.jpg", DisplayName = "More reels" },
        new () { FileName = "39.jpg", DisplayName = "Library" },
        new () { FileName = "40.jpg", DisplayName = "Book pile" },
        new () { FileName = "41.jpg", DisplayName = "Blowballs" },
        new () { FileName = "42.jpg", DisplayName = "Paper" },
        new () { FileName = "43.jpg", DisplayName = "Landscape" }
    ];

    /// <summary>
    /// Returns the absolute path of parts joined under baseFolder, or null when that path is not
    /// strictly inside it. Both sides go through GetFullPath, so ".." segments are collapsed before
    /// the test. For example, base /app/Resources/Languages with part "../x.json" resolves to
    /// /app/Resources/x.json and gives null. A path equal to the base itself also gives null,
    /// because it lacks the trailing separator the prefix carries.
    /// </summary>
    private static string? ResolveInside (string baseFolder, params string[] parts)
    {
        var basePath = Path.GetFullPath (baseFolder);
        // If any part is rooted, Path.Combine drops everything before it, so the result is that
        // absolute path; the prefix test below then decides whether it is accepted.
        var fullPath = Path.GetFullPath (Path.Combine (basePath, Path.Combine (parts)));
        // The trailing separator stops a sibling folder such as "AvatarImagesX" from matching a
        // base of "AvatarImages".
        var prefix = Path.EndsInDirectorySeparator (basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        // Ordinal comparison is case-sensitive, even on file systems that are not.
        return fullPath.StartsWith (prefix, StringComparison.Ordinal) ? fullPath : null;
    }

    [HttpGet]
    [Route("avatars")]
    public List<DescribedImage> Avatars () => _avatars;

    /// <summary>
    /// In the URL the file name comes before the resolution, but on disk the resolution is the
    /// folder. For example, /api/common/avatarimage/ninja.png/64 reads
    /// Resources/AvatarImages/64/ninja.png. Parameters bind by name, so the order in the signature
    /// does not matter.
    /// </summary>
    [HttpGet]
    [Route("avatarimage/{fileName}/{resolution}")]
    public IActionResult AvatarImage (string resolution, string fileName)
    {
        var path = ResolveInside (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Resources", "AvatarImages"), resolution, fileName);
        // An escaping path and an absent file throw the same exception, so callers cannot tell the
        // two cases apart.
        if (path == null || !System.IO.File.Exists (path))
            throw new HttpException (System.Net.HttpStatusCode.NotFound);

        // ASP.NET Core disposes the opened stream after writing the response; the content type is
        // always image/png, whatever the extension.
        return File (System.IO.File.OpenRead (path), "image/png");
    }

    [HttpGet]
    [Route("backgrounds")]
    public List<DescribedImage> Backgrounds () => _backgrounds;

    /// <summary>
    /// Background images sit in one flat folder, so only a single name segment is resolved.
    /// </summary>
    [HttpGet]
    [Route("backgroundimage/{fileName}")]
    public IActionResult BackgroundImage (string fileName)
    {
        var path = ResolveInside (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Resources", "BackgroundImages"), fileName);
        if (path == null || !System.IO.File.Exists (path))
            throw new HttpException (System.Net.HttpStatusCode.NotFound);

        // The content type is always sent as "image/jpg", whatever the file's extension.
        return File (System.IO.File.OpenRead (path), "image/jpg");
    }

    #endregion

    #region "Localisation"

    [HttpGet]
    [Route("langfile/{langCode}")]
    public IActionResult LangFile (string langCode)
    {
        // ".json" is appended to the code, so "en" reads Languages/en.json, while "../x" resolves
        // outside the folder and gives null.
        var path = ResolveInside (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Resources", "Languages"), langCode + ".json");
        // Unknown and refused codes both fall back to it.json instead of failing, so this endpoint
        // never reports NotFound itself.
        if (path == null || !System.IO.File.Exists (path))
            path = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Resources", "Languages", "it.json");

        return File (System.IO.File.OpenRead (path), "application/json");
    }

    #endregion
}
