using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json.Utilities;

namespace Newtonsoft.Json
{
	/// <summary>
	/// Values are explicit. Include (0) is the enum's default.
	/// </summary>
	public enum DefaultValueHandling
	{
		Include = 0,
		Ignore = 1,
	}
}

namespace Newtonsoft.Json
{
	/// <summary>
	/// None (0) is the enum's default value.
	/// </summary>
	public enum Formatting
	{
		None,
		Indented
	}
}

namespace Newtonsoft.Json
{
    /// <summary>
    /// Provides an interface to enable a class to return line and position information.
    /// </summary>
    public interface IJsonLineInfo
    {
        /// <summary>
        /// Gets a value indicating whether the class can return line information.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if LineNumber and LinePosition can be provided; otherwise, <c>false</c>.
        /// </returns>
        bool HasLineInfo();

        /// <summary>
        /// Gets the current line number.
        /// </summary>
        /// <value>The current line number or 0 if no line information is available (for example, HasLineInfo returns false).</value>
        int LineNumber { get; }

        /// <summary>
        /// Gets the current line position.
        /// </summary>
        /// <value>The current line position or 0 if no line information is available (for example, HasLineInfo returns false).</value>
        int LinePosition { get; }
    }
}

namespace Newtonsoft.Json
{
	/// <summary>
	/// Values follow member order, so inserting a member renumbers everything after it. Raw sits
	/// before Integer here, so Integer is 7.
	/// </summary>
	public enum JsonToken
	{
		None,

        StartObject,
        StartArray,
        StartConstructor,
        PropertyName,
        Comment,
        Raw,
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

namespace Newtonsoft.Json
{
    /// <summary>
    /// OptOut is 0, so it is also the enum's default value.
    /// </summary>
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

namespace Newtonsoft.Json
{
	/// <summary>
	/// Ignore is 0 here, the reverse of the Renridor.Newtonsoft.Json copy, where Error is 0.
	/// </summary>
	public enum MissingMemberHandling
	{
		Ignore = 0,
		Error = 1,
	}
}

namespace Newtonsoft.Json
{
	/// <summary>
	/// Values are explicit. Include (0) is the enum's default.
	/// </summary>
	public enum NullValueHandling
	{
		Include = 0,
		Ignore = 1,
	}
}

namespace Newtonsoft.Json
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

namespace Newtonsoft.Json
{
	/// <summary>
	/// Preserve references when serializing into JSON.
	/// </summary>
	[Flags]
	public enum PreserveReferencesHandling
	{
		/// <summary>Do not preserve references when serializing types.</summary>
		None = 0,
		/// <summary>Preserve references when serializing into a JSON object structure.</summary>
		Objects = 1,
		/// <summary>Preserve references when serializing into a JSON array structure.</summary>
		Arrays = 2,
		/// <summary>Preserve references when serializing into a JSON object and array structure.</summary>
		All = Objects | Arrays
	}
}

namespace Newtonsoft.Json
{
	/// <summary>
	/// Error is 0, so it is the default value even though it has no summary.
	/// </summary>
	public enum ReferenceLoopHandling
	{
		Error,
		/// <summary>
		/// Ignore loop references and do not serialize.
		/// </summary>
		Ignore,
		/// <summary>
		/// Serialize loop references.
		/// </summary>
		Serialize
	}
}

namespace Newtonsoft.Json
{
	/// <summary>
	/// Specifies type name handling options for the <see cref="JsonSerializer"/>.
	/// </summary>
	[Flags]
	public enum TypeNameHandling
	{
	    /// <summary>Do not include the .NET type name when serializing types.</summary>
		None = 0,
	    /// <summary>Include the .NET type name when serializing into a JSON object structure.</summary>
		Objects = 1,
	    /// <summary>Include the .NET type name when serializing into a JSON array structure.</summary>
		Arrays = 2,
		/// <summary>Always include the .NET type name when serializing.</summary>
		All = Objects | Arrays
	}
}

namespace Newtonsoft.Json
{
    /// <summary>
    /// Values follow member order, from Error = 0 to Start = 6. Reordering changes the stored
    /// numbers.
    /// </summary>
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

namespace Newtonsoft.Json.Converters
{
    /// <summary>
    /// Specifies how dates are formatted when writing JSON text.
    /// </summary>
    public enum JsonDateTimeSerializationMode
    {
        /// <summary>
        /// Local is 0 and therefore the default. RoundtripKind is 3.
        /// </summary>
        Local,
        Utc,
        Unspecified,
        RoundtripKind
    }
}

namespace Newtonsoft.Json.Linq
{
    /// <summary>
    /// Represents a collection of <see cref="JToken"/> objects.
    /// </summary>
    /// <typeparam name="T">The type of token</typeparam>
    public interface IJEnumerable<T> : IEnumerable<T> where T : JToken
    {
        /// <summary>
        /// Indexing by key returns a sequence typed as JToken, whatever T is.
        /// </summary>
        IJEnumerable<JToken> this[object key] { get; }
    }
}

namespace Newtonsoft.Json.Linq
{
    /// <summary>
    /// Specifies the type of JSON token.
    /// </summary>
    public enum JTokenType
    {
        /// <summary>
        /// This is returned by the <see cref="JsonReader"/> if a read method has not been called.
        /// </summary>
        None,
        /// <summary>
        /// An object.
        /// </summary>
        Object,
        /// <summary>
        /// An array.
        /// </summary>
        Array,
        /// <summary>
        /// A constructor, such as `new Date(...)`.
        /// </summary>
        Constructor,
        /// <summary>
        /// An object property.
        /// </summary>
        Property,
        /// <summary>
        /// A comment.
        /// </summary>
        Comment,
        /// <summary>
        /// Integral number.
        /// </summary>
        Integer,
        /// <summary>
        /// Floating point number.
        /// </summary>
        Float,
        /// <summary>
        /// A string.
        /// </summary>
        String,
        /// <summary>
        /// Boolean.
        /// </summary>
        Boolean,
        /// <summary>
        /// A null token.
        /// </summary>
        Null,
        /// <summary>
        /// An undefined token.
        /// </summary>
        Undefined,
        /// <summary>
        /// A date token.
        /// </summary>
        Date,
        /// <summary>
        /// Raw JSON.
        /// </summary>
        Raw,
    }
}

namespace Newtonsoft.Json.Schema
{
    /// <summary>
    /// Specifies the types of JSON schema validation that can be performed.
    /// </summary>
    [Flags]
    public enum JsonSchemaType
    {
        /// <summary>
        /// No type.
        /// </summary>
        None = 0,
        /// <summary>
        /// String type.
        /// </summary>
        String = 1,
        /// <summary>
        /// Floating point type.
        /// </summary>
        Float = 2,
        /// <summary>
        /// Integer type.
        /// </summary>
        Integer = 4,
        /// <summary>
        /// Boolean type.
        /// </summary>
        Boolean = 8,
        /// <summary>
        /// Object type.
        /// </summary>
        Object = 16,
        /// <summary>
        /// Array type.
        /// </summary>
        Array = 32,
        /// <summary>
        /// Null type.
        /// </summary>
        Null = 64,
        /// <summary>
        /// Any type.
        /// </summary>
        Any = String | Float | Integer | Boolean | Object | Array | Null
    }
}

namespace Newtonsoft.Json.Schema
{
    /// <summary>
    /// The handler receives the sender and a ValidationEventArgs for each notification.
    /// </summary>
    public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);
}

namespace Newtonsoft.Json.Schema
{
	/// <summary>
	/// Specifies undefined schema Id handling options for the <see cref="JsonSchemaWriter"/>.
	/// </summary>
	public enum UndefinedSchemaIdHandling
	{
		/// <summary>
		/// Do not infer a schema Id.
		/// </summary>
		None = 0,
		/// <summary>
		/// Use the .NET type name as the schema Id.
		/// </summary>
		UseTypeName = 1,
		/// <summary>
		/// Use the assembly qualified .NET type name as the schema Id.
		/// </summary>
		UseAssemblyQualifiedName = 2,
	}
}

namespace Newtonsoft.Json.Serialization
{
    /// <summary>
    /// Maps a .NET type to the JsonContract used to serialize it.
    /// </summary>
    public interface IContractResolver
    {
        JsonContract ResolveContract(Type type);
    }
}

namespace Newtonsoft.Json.Serialization
{
    /// <summary>
    /// Used to resolve references when serializing and deserializing JSON by the <see cref="JsonSerializer"/>.
    /// </summary>
    public interface IReferenceResolver
    {
        /// <summary>
        /// Resolves a reference to its object.
        /// </summary>
        /// <param name="reference">The reference to resolve.</param>
        /// <returns>The object that was resolved from the reference.</returns>
        object ResolveReference(string reference);
        /// <summary>
        /// Gets the reference for the sepecified object.
        /// </summary>
        /// <param name="value">The object to get a reference for.</param>
        /// <returns>The reference to the object.</returns>
        string GetReference(object value);
        /// <summary>
        /// Determines whether the specified object is referenced.
        /// </summary>
        /// <param name="value">The object to test for a reference.</param>
        /// <returns>
        /// 	<c>true</c> if the specified object is referenced; otherwise, <c>false</c>.
        /// </returns>
        bool IsReferenced(object value);
        /// <summary>
        /// Adds a reference to the specified object.
        /// </summary>
        /// <param name="reference">The reference.</param>
        /// <param name="value">The object to reference.</param>
        void AddReference(string reference, object value);
    }
}

namespace Newtonsoft.Json.Utilities
{
    /// <summary>
    /// A parameterless factory delegate. Being internal, it is usable only inside this assembly.
    /// </summary>
    internal delegate T Creator<T>();

    /// <summary>
    /// Exposes the wrapped object typed as object, so callers must cast it to use it.
    /// </summary>
    internal interface IWrappedCollection : IList
    {
        object UnderlyingCollection { get; }
    }
}

namespace Newtonsoft.Json.Utilities
{
    /// <summary>
    /// Exposes the wrapped dictionary typed as object, so callers cast before use.
    /// </summary>
    internal interface IWrappedDictionary : IDictionary
    {
        object UnderlyingDictionary { get; }
    }
}

namespace Newtonsoft.Json.Utilities
{
    /// <summary>
    /// Exposes the wrapped list typed as object, so callers cast before use.
    /// </summary>
    internal interface IWrappedList : IList
    {
        object UnderlyingList { get; }
    }
}
