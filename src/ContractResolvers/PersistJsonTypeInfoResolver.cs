/*
 * Extends the default System.Text.Json resolver so that properties marked PersistIgnoreAttribute
 * are left out when writing. GetTypeInfo builds the normal contract first and then changes only
 * the marked properties.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Alessandria.ContractResolvers
{
    internal sealed class PersistJsonTypeInfoResolver : DefaultJsonTypeInfoResolver
    {
        public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            JsonTypeInfo ti = base.GetTypeInfo(type, options);

            // Only object contracts list properties, so collections and plain values pass through
            // unchanged.
            if (ti.Kind == JsonTypeInfoKind.Object)
            {
                foreach (JsonPropertyInfo prop in ti.Properties)
                {
                    // Properties with no backing MemberInfo are skipped. ShouldSerialize affects
                    // writing only, so marked properties are still read.
                    if (prop.AttributeProvider is MemberInfo mi &&
                        mi.GetCustomAttribute<PersistIgnoreAttribute>() is not null)
                    {
                        prop.ShouldSerialize = (_, _) => false;
                    }
                }
            }

            return ti;
        }
    }
}
