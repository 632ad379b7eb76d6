using System;
using Spring.Objects.Factory;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    /// <summary>
    /// Some core services - such as Caching or Queuing - may have more than one implementation available (such as SQL2000 caching vs.
    /// MemCached or MSMQ messaging vs. my-favorite-message-software). This selection of service implementation should be controlled (and configurable) via web.config.
    /// Since I cannot get Spring.NET conditional injection in place using '{}' (see http://www.springframework.net/docs/reference/xviii.conditional-registration.html) 
    /// nor do I want to use a IoC Container switch/if-Statement to resolve the correct service - I need a container-agnostic solution. This should be it...
    /// </summary>
    public class ConfigurableObjectInstantiator : IFactoryObject
    {
        private bool _isSingleton;
        private Type _objectType;
        private string _nameOfActualObjectToInstantiate;

        /// <summary>
        /// Each call asks the container for the object registered under
        /// NameOfActualObjectToInstantiate, so configuration decides which implementation is
        /// returned without this class naming it.
        /// </summary>
        public object GetObject()
        {
            return IoC.Container.GetObjectByName(_nameOfActualObjectToInstantiate);
        }

        /// <summary>
        /// Reported to the container as the factory's product type; it is not checked against what
        /// GetObject returns.
        /// </summary>
        public Type ObjectType
        {
            get { return _objectType; }
            set { _objectType = value; }
        }

        /// <summary>
        /// Only reported to the container; GetObject does no caching of its own, so sharing depends
        /// on how the named object is registered.
        /// </summary>
        public bool IsSingleton
        {
            get { return _isSingleton; }
            set { _isSingleton = value; }
        }

        public string NameOfActualObjectToInstantiate
        {
            get { return _nameOfActualObjectToInstantiate; }
            set { _nameOfActualObjectToInstantiate = value; }
        }
    }
}
