/*
 * Turns a NameValueCollection into a list of key/value pairs; a null collection throws
 * ArgumentNullException.
 */
using System.Collections.Specialized;

namespace Alessandria.Extensions;

internal static class NameValueCollectionExtensions
{
    public static List<KeyValuePair<string, string>> ToPairs(this NameValueCollection collection)
    {
        if (collection == null) throw new ArgumentNullException(nameof(collection));

        return collection.AllKeys.Select(key => new KeyValuePair<string, string>(key, collection[key]))
                         .ToList();
    }
}
