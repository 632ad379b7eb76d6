/*
 * Holds one reflected member's mapping as an immutable value: the name it maps to, the member
 * itself, and flags for whether it is ignored, readable and writable.
 */
namespace Renridor.Newtonsoft.Json
{
	using System.Reflection;

	public struct MemberMapping
	{
		private readonly string _mappingName;
		private readonly MemberInfo _member;
		private readonly bool _ignored;
		private readonly bool _readable;
		private readonly bool _writable;

		/// <summary>
		/// No argument is checked, and a default instance of the struct has a null name and member
		/// with all three flags false.
		/// </summary>
		public MemberMapping(string mappingName, MemberInfo member, bool ignored, bool readable, bool writable)
		{
			_mappingName = mappingName;
			_member = member;
			_ignored = ignored;
			_readable = readable;
			_writable = writable;
		}

		public string MappingName
		{
			get { return _mappingName; }
		}

		public MemberInfo Member
		{
			get { return _member; }
		}

		public bool Ignored
		{
			get { return _ignored; }
		}

		public bool Readable
		{
			get { return _readable; }
		}

		public bool Writable
		{
			get { return _writable; }
		}
	}
}
