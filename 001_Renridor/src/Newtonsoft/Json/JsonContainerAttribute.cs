using System;

namespace Newtonsoft.Json
{
    /// <summary>
    /// Instructs the <see cref="JsonSerializer"/> how to serialize the collection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public abstract class JsonContainerAttribute : Attribute
    {
        /// <summary>
        /// Nullable so an unset value can be told apart from an explicit false; only IsReference
        /// reads it here, and internal code in the same assembly can see which case holds.
        /// </summary>
        internal bool? _isReference;

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether to preserve object references.
        /// </summary>
        /// <value>
        /// 	<c>true</c> to keep object reference; otherwise, <c>false</c>. The default is <c>false</c>.
        /// </value>
        public bool IsReference
        {
            // Unset reads as false, so callers of the property never see null.
            get { return _isReference ?? false; }
            set { _isReference = value; }
        }

        protected JsonContainerAttribute()
        {
        }

        /// <summary>
        /// Sets only Id; Title, Description and IsReference stay unset.
        /// </summary>
        protected JsonContainerAttribute(string id)
        {
            Id = id;
        }
    }
}
