using System;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
	/// <summary>
	/// This class was added because <see cref="IIoCContainer"/> is part of public API, so we cannot just add new members to it.
	/// </summary>
	public abstract class MockableIoCContainer : IIoCContainer
	{
		public T Resolve<T>()
		{
			// The cast throws InvalidCastException if the container returns an object not
			// assignable to T.
			return (T) Resolve(typeof (T));
		}

		public abstract object GetObjectByName(string name);
		public abstract object Resolve(Type objectType);
		public abstract string[] GetNamesOfAllRegisteredObjects();
		public abstract string GetNameForObject(object obj);
		public abstract bool IsObjectRegisteredInContainer(object obj);
		public abstract IObjectScopeController ScopeController { get; set; }
		public abstract void ConfigureExistingObject(object obj);
		public abstract void ValidateObjectDefinitions();
	}
}
