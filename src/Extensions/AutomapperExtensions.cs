/*
 * Reflection helpers that copy matching properties between two objects, compare them through their
 * string forms, give a type's default value, and set one property from a JSON value. The copy and
 * compare methods read the public properties of the generic type arguments, not the runtime types,
 * and pair them by exact name and type full name. UpdatePropertyValue instead looks the property
 * up on the runtime type and only writes properties marked with UserWritableFieldAttribute.
 */
using System.Reflection;
using System.Text.Json;
using Alessandria.Attributes;

namespace Alessandria.Extensions;

public static class AutomapperExtensions
{
    /// <summary>
    /// Properties missing on the destination or of a different type there are skipped, so the
    /// destination keeps its current values for them.
    /// </summary>
    public static void CopyPropertiesTo<SourceType, DestinationType>(
        this SourceType source, DestinationType destination)
    {
        var sourceProps = typeof(SourceType).GetProperties().Where(x => x.CanRead).ToList();
        var destProps = typeof(DestinationType).GetProperties().Where(x => x.CanWrite).ToList();

        foreach (var sourceProp in sourceProps)
        {
            if (destProps.Any(x => x.Name == sourceProp.Name
                                   && x.PropertyType.FullName == sourceProp.PropertyType.FullName))
            {
                var p = destProps.First(x => x.Name == sourceProp.Name);

                if (p.PropertyType.FullName == sourceProp.PropertyType.FullName) // Only set this properties if they're of the same type.
                    if (p.CanWrite) // check if the property can be set or no.
                        p.SetValue(destination, sourceProp.GetValue(source, null), null);
            }
        }
    }

    /// <summary>
    /// Value types give their zeroed instance, e.g. int gives 0; reference types give null.
    /// </summary>
    public static object? GetDefaultValue(this Type t)
    {
        if (t.IsValueType) return Activator.CreateInstance(t);

        return null;
    }

    // check if 2 classes/objects are the same
    public static bool HasSameDataAs<SourceType, DestinationType>(this SourceType source,
                                                                  DestinationType destination,
                                                                  List<string> excludeProperties)
    {
        // Starts true and is ANDed with each comparison, so one mismatch makes the result false
        // and stops the loop; properties absent on the destination or of a different type there
        // count as matching.
        var passes = true;
        var sourceProps = typeof(SourceType).GetProperties().Where(x => x.CanRead).ToList();
        var destProps = typeof(DestinationType).GetProperties().Where(x => x.CanWrite).ToList();

        foreach (var sourceProp in sourceProps)
        {
            if (excludeProperties.Contains(sourceProp.Name)) continue;

            if (destProps.Any(x => x.Name == sourceProp.Name))
            {
                var p = destProps.First(x => x.Name == sourceProp.Name);

                if (p.PropertyType.FullName == sourceProp.PropertyType.FullName)
                    // Only compare this properties if they're of the same type.
                    if (p.CanRead)
                    {
                        // check if the property can be read or no.
                        var targetValue = p.GetValue(destination);
                        var sourceValue = sourceProp.GetValue(source);

                        // Values are compared as strings, so an int 5 and a long 5 both give "5"
                        // and match, and two nulls both give the empty string.
                        passes &= Convert.ToString(sourceValue) == Convert.ToString(targetValue);
                    }
            }

            if (!passes)
                break;
        }

        return passes;
    }

    public static bool UpdatePropertyValue(this object target, string fieldName, JsonElement newValue)
    {
        // The name match ignores case, so "title" finds Title; a missing property leaves
        // targetProperty null, which the attribute check below turns into
        // UnauthorizedAccessException just as for an unmarked property.
        var targetProperty = target.GetType().GetProperties().Where(o => o.Name.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
        if (targetProperty?.GetCustomAttribute<UserWritableFieldAttribute>() is null)
            throw new UnauthorizedAccessException();
        // Unwraps Nullable<T>, so an int? property converts to int.
        var propType = Nullable.GetUnderlyingType(targetProperty.PropertyType) ?? targetProperty.PropertyType;
        // Every JSON value is first turned into a string, e.g. the number 42 becomes "42" via
        // decimal; arrays and objects throw.
        var stringValue = newValue.ValueKind switch
        {
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.String => newValue.GetString(),
            JsonValueKind.Number => newValue.GetDecimal().ToString(),
            JsonValueKind.True => true.ToString(),
            JsonValueKind.False => false.ToString(),
            _ => throw new InvalidOperationException("Unsupported JSON value type")
        };

        // JSON null clears a Nullable<T> property; anything else goes through Convert.ChangeType,
        // e.g. "42" into an int property gives 42 and "True" into a bool gives true.
        targetProperty.SetValue(target, stringValue == null && propType != targetProperty.PropertyType ? null : Convert.ChangeType(stringValue, propType));
        return true;
    }
}
