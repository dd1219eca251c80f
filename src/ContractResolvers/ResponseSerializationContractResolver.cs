/*
 * Newtonsoft.Json resolver for responses. Property names are converted to camelCase, dictionary
 * keys keep their case, and properties marked ResponseIgnoreAttribute are never written.
 */
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace Alessandria.ContractResolvers
{
    public class ResponseSerializationContractResolver : DefaultContractResolver
    {
        public ResponseSerializationContractResolver() : base()
        {
            // With ProcessDictionaryKeys false, a property "MyKey" is written as "myKey", but a
            // dictionary key "MyKey" stays "MyKey".
            NamingStrategy = new CamelCaseNamingStrategy
            {
                ProcessDictionaryKeys = false
            };
        }
        protected override JsonProperty CreateProperty(MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            if (property.AttributeProvider.GetAttributes(typeof(ResponseIgnoreAttribute), true).Count > 0)
            {
                property.ShouldSerialize = instance =>
                {
                    return false;
                };
            }
            return property;
        }
    }
    /// <summary>
    /// AttributeUsage limits the marker to properties, so it cannot be placed on fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ResponseIgnoreAttribute : Attribute
    {

    }
}
