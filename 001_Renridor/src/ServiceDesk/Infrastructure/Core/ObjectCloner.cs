using System;
using System.Collections;
using System.Reflection;

namespace Renridor.ServiceDesk.Infrastructure.Core
{
    /// <summary>
    /// Copies the state of one object into another of the same type, field by field, base types
    /// included. A collection field gets the source's items in its own collection, so the two
    /// objects never share a collection instance.
    /// </summary>
    public static class ObjectCloner
    {
        public static object Clone(object source, object target)
        {
            foreach (FieldInfo field in ReflectionUtils.AllFieldsOfClass(source.GetType()))
            {
                object value = field.GetValue(source);
                if (value is IEnumerable && !(value is string))
                {
                    object targetCollection = field.GetValue(target);
                    if (targetCollection == null || ReferenceEquals(targetCollection, value))
                    {
                        targetCollection = Activator.CreateInstance(value.GetType());
                        field.SetValue(target, targetCollection);
                    }
                    CopyItems((IEnumerable) value, targetCollection);
                }
                else
                {
                    field.SetValue(target, value);
                }
            }
            return target;
        }

        private static void CopyItems(IEnumerable items, object targetCollection)
        {
            ArrayList copy = new ArrayList();
            foreach (object item in items)
                copy.Add(item);

            Type type = targetCollection.GetType();
            MethodInfo add = Array.Find(type.GetMethods(), method => method.Name == "Add" && method.GetParameters().Length == 1);
            type.GetMethod("Clear", Type.EmptyTypes).Invoke(targetCollection, null);
            foreach (object item in copy)
                add.Invoke(targetCollection, new[] { item });
        }
    }
}
