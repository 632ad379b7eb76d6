/*
 * Lets an object declare fields of Property<T> that know their own field name. Reflection walks
 * the fields returned by ReflectionUtils.AllFieldsOfClass, and each non-null field whose declared
 * type is NamedProperty or derives from it gets Name set to that field's name.
 * InitializePropertyFieldsToDummies first stores a new empty Property<T> in each such field, so
 * those fields end up non-null and named. SetValue and GetValue give untyped access to the value
 * that Property<T> keeps.
 */
using System;
using System.Reflection;

namespace Renridor.ServiceDesk.Infrastructure.Core
{
    public abstract class NamedProperty
    {
        private string _name;

        abstract internal void SetValue(object value);
        abstract internal object GetValue();

        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }

        /// <summary>
        /// Walks up the base types until it reaches the closed Property&lt;T&gt; and returns T. For
        /// example, a class deriving from Property&lt;int&gt; gives int. A type with no such base
        /// reaches object, whose BaseType is null, and the next loop test throws.
        /// </summary>
        public static Type GetTypeOfPropertyField(Type fieldType)
        {
            while (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(Property<>))
            {
                fieldType = fieldType.BaseType;
            }
            return fieldType.GetGenericArguments()[0];
        }
        
        public static void GiveNamesToPropertyFields(object objectWithProperties)
        {
            InitalizePropertyFields(objectWithProperties, null);
        }
        
        public static void InitializePropertyFieldsToDummies(object objectWithProperties)
        {
            InitalizePropertyFields(objectWithProperties, @field => @field.SetValue(objectWithProperties, Activator.CreateInstance(typeof(Property<>).MakeGenericType(GetTypeOfPropertyField(@field.FieldType)))));
        }

        private static void InitalizePropertyFields(object objectWithProperties, Action<FieldInfo> fieldInitializer)
        {
            var allFields = ReflectionUtils.AllFieldsOfClass(objectWithProperties.GetType());

            foreach (FieldInfo field in allFields)
            {
                if (typeof(NamedProperty).IsAssignableFrom(field.FieldType))
                {
                    // The initializer runs before the field is read, so a freshly stored instance
                    // is the one that gets named; fields that are still null are left unnamed.
                    if (fieldInitializer != null)
                        fieldInitializer(field);

                    NamedProperty propertyField = field.GetValue(objectWithProperties) as NamedProperty;
                    if (propertyField != null)
                    {
                        propertyField.Name = field.Name;
                    }
                }
            }
        }
    }

    public class Property<T> : NamedProperty
    {
        private T _value;

        public Property()
        {
        }

        public Property(T value)
        {
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set { _value = value; }
        }

        override public string ToString()
        {
            return _value != null ? _value.ToString() : "";
        }

        internal override void SetValue(object value)
        {
            // The cast throws InvalidCastException when the value is of another type.
            _value = (T) value;
        }

        internal override object GetValue()
        {
            return _value;
        }
    }
}
