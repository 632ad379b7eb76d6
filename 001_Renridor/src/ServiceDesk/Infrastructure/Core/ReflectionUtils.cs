using System;
using System.Collections.Generic;
using System.Reflection;

namespace Renridor.ServiceDesk.Infrastructure.Core
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// Every instance field of the type and of its base types, public or not.
        /// </summary>
        public static IList<FieldInfo> AllFieldsOfClass(Type type)
        {
            List<FieldInfo> fields = new List<FieldInfo>();
            for (; type != null; type = type.BaseType)
            {
                fields.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            return fields;
        }
    }
}
