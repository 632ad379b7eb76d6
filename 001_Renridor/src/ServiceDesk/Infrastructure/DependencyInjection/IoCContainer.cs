using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Spring.Objects;
using Spring.Objects.Factory;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    /// <summary>
    /// The container of both libraries. It registers the classes of the given assemblies marked
    /// [Component] (by type, and by Name when given), [Service] (the class also serves ServiceType,
    /// under Name) and the [FactoryMethod] methods of [FactoryObject] classes (named objects).
    /// Objects are built through their constructor with dependencies, which gets the resolved
    /// objects of its parameter types; then the members marked [DependencyOnObject] get their
    /// named objects, and IInitializable objects are initialised. A registered IFactoryObject
    /// stands for the object it produces.
    /// </summary>
    public class IoCContainer : MockableIoCContainer, IEntityFactory
    {
        private const BindingFlags AllInstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private readonly Dictionary<string, ChildScopedObjectDefinition> _definitions = new Dictionary<string, ChildScopedObjectDefinition>();
        private readonly Dictionary<Type, string> _namesByType = new Dictionary<Type, string>();
        private readonly object _creationLock = new object();
        private IObjectScopeController _scopeController = new ObjectScopeController();

        public IoCContainer(params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    RegisterAttributedType(type);
                }
            }
        }

        public override IObjectScopeController ScopeController
        {
            get { return _scopeController; }
            set { _scopeController = value; }
        }

        /// <summary>
        /// Registers an object of the type under the name; the property values are set on each
        /// object created.
        /// </summary>
        public void RegisterObject(string name, Type type, ObjectScope scope, MutablePropertyValues properties)
        {
            lock (_definitions)
            {
                _definitions[name] = new ChildScopedObjectDefinition(null, type, null, properties) { Scope = scope };
                if (!_namesByType.ContainsKey(type))
                    _namesByType[type] = name;
            }
        }

        public override object Resolve(Type objectType)
        {
            if (objectType.IsInstanceOfType(this))
                return this;

            string name = NameOf(objectType);
            if (name != null)
                return GetObjectByName(name);
            if (objectType.IsAbstract || objectType.IsInterface)
                throw new ArgumentException("No implementation of " + objectType + " is registered in the container.");

            // A class that is not registered is created as a transient object.
            return Create(objectType.FullName, new ChildScopedObjectDefinition(null, objectType, null, null));
        }

        public override object GetObjectByName(string name)
        {
            ChildScopedObjectDefinition definition;
            lock (_definitions)
            {
                if (!_definitions.TryGetValue(name, out definition))
                    throw new ArgumentException("No object is registered in the container under the name " + name + ".");
            }

            object instance;
            if (definition.Scope == ObjectScope.Transient)
            {
                instance = Create(name, definition);
            }
            else
            {
                lock (_creationLock)
                {
                    instance = _scopeController.RetreiveScopeControlledObject(name, definition.Scope);
                    if (instance == null)
                    {
                        instance = Create(name, definition);
                        _scopeController.StoreScopeControlledObject(name, definition.Scope, instance);
                    }
                }
            }

            IFactoryObject factoryObject = instance as IFactoryObject;
            return factoryObject != null ? factoryObject.GetObject() : instance;
        }

        public TEntityType CreateEntity<TEntityType>() where TEntityType : IEntity
        {
            return (TEntityType) Resolve(typeof (TEntityType));
        }

        public override string[] GetNamesOfAllRegisteredObjects()
        {
            lock (_definitions)
            {
                return _definitions.Keys.ToArray();
            }
        }

        /// <summary>
        /// The name the object's class is registered under (for a generated proxy, its entity
        /// class's), or null.
        /// </summary>
        public override string GetNameForObject(object obj)
        {
            lock (_definitions)
            {
                for (Type type = obj.GetType(); type != null; type = type.BaseType)
                {
                    foreach (KeyValuePair<string, ChildScopedObjectDefinition> definition in _definitions)
                    {
                        if (definition.Value.ParentName == null && definition.Value.ObjectType == type)
                            return definition.Key;
                    }
                }
            }
            return null;
        }

        public override bool IsObjectRegisteredInContainer(object obj)
        {
            return GetNameForObject(obj) != null;
        }

        /// <summary>
        /// Gives an object made elsewhere what the container gives its own: its registered property
        /// values, its [DependencyOnObject] members and Initialize().
        /// </summary>
        public override void ConfigureExistingObject(object obj)
        {
            string name = GetNameForObject(obj);
            ChildScopedObjectDefinition definition = null;
            if (name != null)
            {
                lock (_definitions)
                {
                    definition = _definitions[name];
                }
            }
            Configure(obj, definition);
        }

        /// <summary>
        /// Checks, without creating anything, that every registered class has a constructor whose
        /// parameters the container can supply, and that every object its [DependencyOnObject]
        /// members name is registered.
        /// </summary>
        public override void ValidateObjectDefinitions()
        {
            List<string> problems = new List<string>();
            foreach (string name in GetNamesOfAllRegisteredObjects())
            {
                ChildScopedObjectDefinition definition = _definitions[name];
                if (definition.ParentName != null)
                    continue;

                ConstructorInfo constructor = ConstructorOf(definition.ObjectType);
                if (constructor == null)
                {
                    problems.Add(name + ": no constructor");
                    continue;
                }
                foreach (ParameterInfo parameter in constructor.GetParameters())
                {
                    if (!definition.ConstructorArgumentValues.ContainsKey(parameter.Position) && !CanResolve(parameter.ParameterType))
                        problems.Add(name + ": nothing to give for " + parameter.ParameterType);
                }
                foreach (MemberInfo member in DependencyMembers(definition.ObjectType))
                {
                    string objectName = ((DependencyOnObjectAttribute) member.GetCustomAttributes(typeof (DependencyOnObjectAttribute), false)[0]).ObjectName;
                    if (!_definitions.ContainsKey(objectName))
                        problems.Add(name + ": no object named " + objectName);
                }
            }

            if (problems.Count > 0)
                throw new InvalidOperationException("Invalid object definitions: " + string.Join("; ", problems.ToArray()));
        }

        private void RegisterAttributedType(Type type)
        {
            ComponentAttribute component = (ComponentAttribute) Attribute.GetCustomAttribute(type, typeof (ComponentAttribute), false);
            if (component != null)
                RegisterObject(component.Name ?? type.FullName, type, component.Scope, null);

            ServiceAttribute service = (ServiceAttribute) Attribute.GetCustomAttribute(type, typeof (ServiceAttribute), false);
            if (service != null)
            {
                string name = service.Name ?? type.FullName;
                RegisterObject(name, type, component != null ? component.Scope : ObjectScope.Transient, null);
                _namesByType[service.ServiceType] = name;
            }

            if (Attribute.IsDefined(type, typeof (FactoryObjectAttribute), false))
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    FactoryMethodAttribute factoryMethod = (FactoryMethodAttribute) Attribute.GetCustomAttribute(method, typeof (FactoryMethodAttribute));
                    // The factory class is kept as the parent of the definition.
                    if (factoryMethod != null)
                        _definitions[factoryMethod.ObjectName] = new ChildScopedObjectDefinition(type.AssemblyQualifiedName, method.ReturnType, null, null);
                }
            }
        }

        /// <summary>
        /// The name of the object that serves the type: the one registered for it, else the only
        /// registered class assignable to it; null when there is none.
        /// </summary>
        private string NameOf(Type type)
        {
            lock (_definitions)
            {
                string name;
                if (_namesByType.TryGetValue(type, out name))
                    return name;

                List<string> candidates = new List<string>();
                foreach (KeyValuePair<string, ChildScopedObjectDefinition> definition in _definitions)
                {
                    Type candidateType = definition.Value.ObjectType;
                    if (definition.Value.ParentName == null && type.IsAssignableFrom(candidateType) && _namesByType[candidateType] == definition.Key)
                        candidates.Add(definition.Key);
                }
                // An implementation of a more derived interface (a GMT-correcting clock asked for
                // as a plain UTC clock) gives way to one that implements the type itself.
                List<string> direct = candidates.FindAll(candidate => !_definitions[candidate].ObjectType.GetInterfaces().Any(i => i != type && type.IsAssignableFrom(i)));
                if (direct.Count > 0)
                    candidates = direct;
                if (candidates.Count > 1)
                    throw new ArgumentException("More than one registered object serves " + type + ": " + string.Join(", ", candidates.ToArray()) + ".");
                if (candidates.Count == 0)
                    return null;

                _namesByType[type] = candidates[0];
                return candidates[0];
            }
        }

        private bool CanResolve(Type type)
        {
            try
            {
                return type.IsInstanceOfType(this) || NameOf(type) != null || (type.IsClass && !type.IsAbstract && type != typeof (string));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private object Create(string name, ChildScopedObjectDefinition definition)
        {
            object instance;
            if (definition.ParentName != null)
            {
                MethodInfo factoryMethod = Type.GetType(definition.ParentName, true).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .First(method => Attribute.IsDefined(method, typeof (FactoryMethodAttribute)) &&
                                     ((FactoryMethodAttribute) Attribute.GetCustomAttribute(method, typeof (FactoryMethodAttribute))).ObjectName == name);
                instance = Invoke(() => factoryMethod.Invoke(null, Arguments(factoryMethod.GetParameters(), definition)));
            }
            else
            {
                ConstructorInfo constructor = ConstructorOf(definition.ObjectType);
                if (constructor == null)
                    throw new InvalidOperationException("The container cannot construct " + definition.ObjectType + ".");
                instance = Invoke(() => constructor.Invoke(Arguments(constructor.GetParameters(), definition)));
            }

            Configure(instance, definition);
            return instance;
        }

        /// <summary>
        /// Runs a reflected call and lets its own exception out, not the reflection wrapper.
        /// </summary>
        private static object Invoke(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        private object[] Arguments(ParameterInfo[] parameters, ChildScopedObjectDefinition definition)
        {
            object[] arguments = new object[parameters.Length];
            foreach (ParameterInfo parameter in parameters)
            {
                object value;
                arguments[parameter.Position] = definition.ConstructorArgumentValues.TryGetValue(parameter.Position, out value)
                    ? value
                    : Resolve(parameter.ParameterType);
            }
            return arguments;
        }

        /// <summary>
        /// The constructor with the most dependencies (of any access but private), else the
        /// parameterless one. A constructor that takes a value or a string is not for the
        /// container.
        /// </summary>
        private static ConstructorInfo ConstructorOf(Type type)
        {
            return type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(constructor => !constructor.IsPrivate && constructor.GetParameters().All(parameter => !parameter.ParameterType.IsValueType && parameter.ParameterType != typeof (string)))
                .OrderByDescending(constructor => constructor.GetParameters().Length)
                .FirstOrDefault();
        }

        private void Configure(object instance, ChildScopedObjectDefinition definition)
        {
            if (definition != null)
            {
                foreach (KeyValuePair<string, object> property in definition.PropertyValues)
                    instance.GetType().GetProperty(property.Key).SetValue(instance, property.Value, null);
            }

            foreach (MemberInfo member in DependencyMembers(instance.GetType()))
            {
                string objectName = ((DependencyOnObjectAttribute) member.GetCustomAttributes(typeof (DependencyOnObjectAttribute), false)[0]).ObjectName;
                object dependency = GetObjectByName(objectName);
                if (member is FieldInfo)
                    ((FieldInfo) member).SetValue(instance, dependency);
                else
                    ((PropertyInfo) member).SetValue(instance, dependency, null);
            }

            IInitializable initializable = instance as IInitializable;
            if (initializable != null)
                initializable.Initialize();
        }

        /// <summary>
        /// The fields and properties of the type and its base types marked [DependencyOnObject]
        /// with an object name.
        /// </summary>
        private static IEnumerable<MemberInfo> DependencyMembers(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                foreach (MemberInfo member in type.GetFields(AllInstanceMembers).Cast<MemberInfo>().Concat(type.GetProperties(AllInstanceMembers)))
                {
                    DependencyOnObjectAttribute dependency = (DependencyOnObjectAttribute) Attribute.GetCustomAttribute(member, typeof (DependencyOnObjectAttribute));
                    if (dependency != null && dependency.ObjectName != string.Empty)
                        yield return member;
                }
            }
        }
    }
}
