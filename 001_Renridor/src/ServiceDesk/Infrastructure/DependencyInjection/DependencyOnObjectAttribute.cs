using System;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
	/// <summary>
	/// Attribute used to override the default "auto wire by constructor" behavior, if set <see cref="DependencyInjectionSupport"/> dependency injection module 
	/// will wire object up to the object with specified name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class DependencyOnObjectAttribute : Attribute
	{
		/// <summary>
		/// Gets or sets object name this object depends on. Auto wiring will connect this object to an object with specified name.
		/// </summary>
		public string ObjectName
		{
			get { return _objectName; }
			set { _objectName = value; }
		}

		/// <summary>
		/// An empty name is the default, so the attribute does nothing until ObjectName is set.
		/// </summary>
		private string _objectName = "";
	}
}
