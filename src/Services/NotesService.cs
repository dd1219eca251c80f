/*
 * Declares an empty service that has only a parameterless constructor.
 */
namespace Alessandria.Services
{
    public class NotesService
    {
        public NotesService()
        {

        }
    }
}
