using System;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
  /// <summary>Represents the version number of the database.</summary>
  public partial class DatabaseVersion : EntityBase
  {
    /// <summary></summary>
    public virtual Int32 Major { get; set; }

    /// <summary></summary>
    public virtual Int32 Minor { get; set; }

    /// <summary></summary>
    public virtual Int32 Revision { get; set; }
  }
}
