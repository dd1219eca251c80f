/*
 * Declares an empty marker attribute that has meaning only where code checks for it.
 */
namespace Alessandria.Attributes
{
    class UserWritableFieldAttribute : Attribute
    {
    }
}
