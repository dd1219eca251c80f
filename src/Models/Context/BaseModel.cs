/*
 * Base for every stored entity. Each instance gets a random Nanoid Id unless one is already set.
 * Derived types link their child lists back to themselves in BindParent, because the persisted
 * JSON leaves Parent out.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using NanoidDotNet;

namespace Alessandria.Models.Context
{
    public class BaseModel : IJsonOnDeserialized
    {
        public BaseModel()
        {
            Id ??= Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ");
            BindParent();
        }

        virtual protected void BindParent()
        {
        }

        /// <summary>
        /// System.Text.Json assigns properties after the constructor has run, which replaces the Id
        /// and the child lists. The Id check and BindParent therefore run again here.
        /// </summary>
        public void OnDeserialized()
        {
            Id ??= Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ");
            BindParent();
        }

        public string Id { get; set; }

        [ContractResolvers.PersistIgnore]
        public BaseModel Parent { get; set; }

        public object this[string propertyName]
        {
            get
            {
                // An unknown name gives null instead of throwing.
                PropertyInfo propertyInfo = GetType().GetProperty(propertyName);
                if (propertyInfo == null)
                    return null;
                return propertyInfo.GetValue(this);
            }
        }
    }
}
