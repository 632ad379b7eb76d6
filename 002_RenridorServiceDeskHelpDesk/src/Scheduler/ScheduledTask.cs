/*
 * A stored task record with a data payload and an optional schedule time. The constructor sets
 * CreatedOn from the IDateTimeProvider resolved through the IoC container, so the container must
 * be configured before any instance is built.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk.Scheduler
{
  [Component]
  public class ScheduledTask : EntityBase
  {
    public ScheduledTask() : base()
    {
      IDateTimeProvider dts = IoC.Container.Resolve<IDateTimeProvider>();
      this.CreatedOn = dts.CurrentTime;
    }

    public virtual string Data { get; set; }

    /// <summary>
    /// Nullable, so a task can exist without a scheduled time.
    /// </summary>
    public virtual DateTime? ScheduledOn { get; set; }

    public virtual DateTime CreatedOn { get; set; }
  }
}
