// Stand-in for the few Spring.NET object-definition types that the infrastructure's container files
// name (Spring.NET is not served). Only the members the project calls: a definition records the
// object type (or its name), its parent definition, and the constructor and property values.
using System;
using System.Collections.Generic;

namespace Spring.Objects
{
    /// <summary>Property values to set on a created object, by property name.</summary>
    public class MutablePropertyValues : Dictionary<string, object>
    {
    }
}

namespace Spring.Objects.Factory.Config
{
    /// <summary>Constructor argument values, by position.</summary>
    public class ConstructorArgumentValues : Dictionary<int, object>
    {
    }
}

namespace Spring.Objects.Factory
{
    /// <summary>An object that produces the object registered under its name.</summary>
    public interface IFactoryObject
    {
        object GetObject();

        Type ObjectType { get; }

        bool IsSingleton { get; }
    }
}

namespace Spring.Objects.Factory.Support
{
    using Spring.Objects.Factory.Config;

    /// <summary>A definition of an object that inherits from a parent definition.</summary>
    public class ChildObjectDefinition
    {
        public ChildObjectDefinition(string parentName, Type type, ConstructorArgumentValues arguments, MutablePropertyValues properties)
            : this(parentName, type.AssemblyQualifiedName, arguments, properties)
        {
            ObjectType = type;
        }

        public ChildObjectDefinition(string parentName, string typeName, ConstructorArgumentValues arguments, MutablePropertyValues properties)
        {
            ParentName = parentName;
            ConstructorArgumentValues = arguments ?? new ConstructorArgumentValues();
            PropertyValues = properties ?? new MutablePropertyValues();
        }

        public string ParentName { get; private set; }

        public Type ObjectType { get; private set; }

        public ConstructorArgumentValues ConstructorArgumentValues { get; private set; }

        public MutablePropertyValues PropertyValues { get; private set; }
    }
}
