/*
 * Lets a field, property or class name a converter type, and builds converter instances from such
 * a type through its parameterless constructor, rethrowing any failure with a message that names
 * the type.
 */
namespace Newtonsoft.Json
{
    using System;
    using System.Globalization;
    using Newtonsoft.Json.Utilities;

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple=false)]
    public class JsonConverterAttribute : Attribute
    {
        private readonly Type _converterType;

        public JsonConverterAttribute(Type converterType)
        {
            // Rejecting null here means ConverterType never returns null.
            if (converterType == null)
                throw new ArgumentNullException("converterType");

            _converterType = converterType;
        }

        internal static JsonConverter CreateJsonConverterInstance(Type converterType)
        {
            try
            {
                // A type not derived from JsonConverter fails at this cast; that failure is caught
                // below like any creation error and kept as the inner exception.
                return (JsonConverter) Activator.CreateInstance(converterType);
            }
            catch (Exception ex)
            {
                throw new Exception("Error creating {0}".FormatWith(CultureInfo.InvariantCulture, converterType), ex);
            }
        }

        public Type ConverterType
        {
            get { return _converterType; }
        }
    }
}
