/*
 * A Spring.NET child object definition that also stores an ObjectScope, exposed through
 * IScopedObjectDefinition. Both constructors pass everything to ChildObjectDefinition, taking the
 * type either as a Type or as a type name. Until Scope is set, it stays at 0, which is Transient,
 * also named Default.
 */
using Spring.Objects.Factory.Config;
using Spring.Objects.Factory.Support;
using Spring.Objects;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    internal class ChildScopedObjectDefinition : ChildObjectDefinition, IScopedObjectDefinition
    {
        private ObjectScope _scope;

        public ChildScopedObjectDefinition(string parentName, System.Type type, ConstructorArgumentValues arguments, MutablePropertyValues properties) : base(parentName, type, arguments, properties)
        {
        }

        public ChildScopedObjectDefinition(string parentName, string typeName, ConstructorArgumentValues arguments, MutablePropertyValues properties) : base(parentName, typeName, arguments, properties)
        {
        }

        public ObjectScope Scope
        {
            get
            {
                return _scope;
            }
            set
            {
                _scope = value;
            }
        }
    }
}
