using System;   
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Represents the presence of some external objects provided 
    /// to support the data entry in the object this is used in
    /// </summary>
    [Component(Name = "HelpDesk.Attachment")]
    public class Attachment : EntityBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Attachment"/> class.
        /// </summary>
        public Attachment()
        {
            // Every attachment gets a fresh GUID at construction, while the persistence layer can
            // overwrite it on load.
            this.GUID = Guid.NewGuid();
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public virtual string Name { get; set; }
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public virtual byte[] Data { get; set; }
        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        /// <value>The length.</value>
        public virtual int Length { get; set; }

        /// <summary>
        /// Gets or sets the received on.
        /// </summary>
        /// <value>The received on.</value>
        public virtual DateTime ReceivedOn { get; set; }

        /// <summary>
        /// Gets or sets the GUID.
        /// </summary>
        /// <value>The GUID.</value>
        public virtual Guid GUID { get; set; }
    }
}
