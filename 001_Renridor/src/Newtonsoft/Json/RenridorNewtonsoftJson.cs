using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Renridor.Newtonsoft.Json.Utilities;

namespace Renridor.Newtonsoft.Json
{
	/// <summary>
	/// A type distinct from Newtonsoft.Json.Formatting despite identical members. Values must be
	/// converted, not cast implicitly.
	/// </summary>
	public enum Formatting
	{
		None,
		Indented
	}
}

namespace Renridor.Newtonsoft.Json
{
	/// <summary>
	/// Has no Raw member, so values from Integer onward are one lower than in
	/// Newtonsoft.Json.JsonToken (Integer is 6 here and 7 there). Convert by name, not by number.
	/// </summary>
	public enum JsonToken
	{
		None,

        StartObject,
        StartArray,
        StartConstructor,
        PropertyName,
        Comment,
        Integer,
        Float,
        String,
        Boolean,
        Null,
        Undefined,
        EndObject,
        EndArray,
        EndConstructor,
        Date
	}
}

namespace Renridor.Newtonsoft.Json
{
    public enum MemberSerialization
    {
        /// <summary>
        /// All public members are serialized by default. Members can be excluded using <see cref="JsonIgnoreAttribute"/> or <see cref="NonSerializedAttribute"/>.
        /// This is the default member serialization mode.
        /// </summary>
        OptOut,
        /// <summary>
        /// Only members marked with <see cref="JsonPropertyAttribute"/> are serialized.
        /// This member serialization mode can also be set by marking the class with <see cref="JsonObjectAttribute"/>.
        /// </summary>
        OptIn
    }
}

namespace Renridor.Newtonsoft.Json
{
	/// <summary>
	/// Error is 0 here, while Newtonsoft.Json.MissingMemberHandling has Ignore as 0, so the two
	/// defaults differ.
	/// </summary>
	public enum MissingMemberHandling
	{
		Error,
		Ignore
	}
}

namespace Renridor.Newtonsoft.Json
{
	/// <summary>
	/// Include is 0 and therefore the default.
	/// </summary>
	public enum NullValueHandling
	{
		Include,
		Ignore
	}
}

namespace Renridor.Newtonsoft.Json
{
    /// <summary>
    /// Specifies the settings used when creating objects for properties or items that specify types by name.
    /// </summary>
    public enum ObjectCreationHandling
    {
        /// <summary>
        /// Reuse objects when deserializing if a property exists and it has an existing value.
        /// </summary>
        Auto,
        /// <summary>
        /// Reuse objects when deserializing if a property exists and it has an existing value of the correct type.
        /// </summary>
        Reuse,
        /// <summary>
        /// Always create new objects when deserializing and populating lists and dictionaries.
        /// </summary>
        Replace
    }
}

namespace Renridor.Newtonsoft.Json
{
	/// <summary>
	/// Error is 0, so it is the default value.
	/// </summary>
	public enum ReferenceLoopHandling
	{
		Error,
		Ignore,
		Serialize
	}
}

namespace Renridor.Newtonsoft.Json
{
    public enum WriteState
    {
        Error,
        Closed,
        Object,
        Array,
        Constructor,
        Property,
        Start
    }
}

namespace Renridor.Newtonsoft.Json.Converters
{
    /// <summary>
    /// Specifies how dates are formatted when writing JSON text.
    /// </summary>
    public enum JsonDateTimeSerializationMode
    {
        Local,
        Utc,
        Unspecified,
        RoundtripKind
    }
}

namespace Renridor.Newtonsoft.Json.Linq
{
    /// <summary>
    /// Every member shares its number with Newtonsoft.Json.Linq.JTokenType (Date is 12 in both).
    /// Only Raw is absent here.
    /// </summary>
    public enum JsonTokenType
    {
        None,
        Object,
        Array,
        Constructor,
        Property,
        Comment,
        Integer,
        Float,
        String,
        Boolean,
        Null,
        Undefined,
        Date
    }
}

namespace Renridor.Newtonsoft.Json.Utilities
{
    /// <summary>
    /// Internal factory delegate, separate from Newtonsoft.Json.Utilities.Creator&lt;T&gt;.
    /// </summary>
    internal delegate T Creator<T>();
}

namespace Renridor.Newtonsoft.Json.Utilities
{
    /// <summary>
    /// Exposes the wrapped dictionary typed as object, so callers cast before use.
    /// </summary>
    internal interface IWrappedDictionary : IDictionary
    {
        object UnderlyingDictionary { get; }
    }
}

namespace Renridor.Newtonsoft.Json.Utilities
{
    /// <summary>
    /// Exposes the wrapped list typed as object, so callers cast before use.
    /// </summary>
    internal interface IWrappedList : IList
    {
        object UnderlyingList { get; }
    }
}
