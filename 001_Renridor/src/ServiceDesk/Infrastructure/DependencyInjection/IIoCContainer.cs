/*
 * Container contract: resolves objects by type or by name, reports registered names and objects,
 * configures existing objects, validates definitions, and has a settable scope controller.
 */
using System;
using Spring.Objects.Factory;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    public interface IIoCContainer
    {
        object Resolve(Type objectType);

        T Resolve<T>();

        object GetObjectByName(string name);

        string[] GetNamesOfAllRegisteredObjects();

        string GetNameForObject(object obj);

        bool IsObjectRegisteredInContainer(object obj);

        IObjectScopeController ScopeController { get; set; }

        void ConfigureExistingObject(object obj);

        void ValidateObjectDefinitions();
    }
}
