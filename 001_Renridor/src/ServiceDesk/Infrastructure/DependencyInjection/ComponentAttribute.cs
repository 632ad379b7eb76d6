using System;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    /// <summary>
    /// Registers the class in the container, by its type and, when given, by Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ComponentAttribute : Attribute
    {
        public string Name { get; set; }

        public ObjectScope Scope { get; set; }
    }

    /// <summary>
    /// Registers the class as the implementation of ServiceType, under Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ServiceAttribute : Attribute
    {
        public string Name { get; set; }

        public Type ServiceType { get; set; }
    }

    /// <summary>
    /// Marks a class whose static methods marked with FactoryMethodAttribute create named objects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class FactoryObjectAttribute : Attribute
    {
    }

    /// <summary>
    /// The static method creates the object registered under ObjectName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class FactoryMethodAttribute : Attribute
    {
        public string ObjectName { get; set; }
    }
}
