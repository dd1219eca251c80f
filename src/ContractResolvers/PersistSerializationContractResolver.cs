/*
 * Newtonsoft.Json counterpart of the System.Text.Json resolver. It builds each property normally,
 * and if PersistIgnoreAttribute is found, that property is never written. It also declares the
 * marker attribute that both resolvers use.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace Alessandria.ContractResolvers
{
    public class PersistSerializationContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            // Passing true includes attributes that are inherited from overridden members.
            if (property.AttributeProvider.GetAttributes(typeof(PersistIgnoreAttribute), true).Count > 0)
            {
                property.ShouldSerialize = instance => { return false; };
            }

            return property;
        }
    }
    public class PersistIgnoreAttribute : Attribute
    {

    }
}
