using System;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
	#region Lookup support

	/// <summary>
	/// Wrapper over enumerations that provides basic ID and label support.
	/// </summary>
	public class EnumLookupObjectWrapper<T> : ILookupObject, IIdentifiable, INamed where T : struct
	{
		private readonly T _value;

		public EnumLookupObjectWrapper(T value)
		{
			_value = value;
		}

		public string Name
		{
			get { return "Obsolete label getter"; }
		}

		public long ID
		{
			// Takes the enum's underlying number; a ulong value above long.MaxValue throws
			// OverflowException.
			get { return Convert.ToInt64(_value); }
		}

		public T UnderlyingEnum
		{
			get { return _value; }
		}
	}

	#endregion
}
