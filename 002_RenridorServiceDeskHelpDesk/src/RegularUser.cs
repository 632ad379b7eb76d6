/*
 * Models an ordinary signed-in user and an administrator subtype, both registered as components,
 * with RegularUser also offered as the Identity.User service. Neither type counts as a system or
 * anonymous user.
 */
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk
{
  [Indexed]
  [Component(Name = "Identity.RegularUser")]
  [Service(Name = "Identity.User", ServiceType = typeof(User))]
  public class RegularUser : User
  {
    #region Constructor

    internal RegularUser(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, UserRepository userRepository)
      : base(dateTimeProvider, identityContext, userRepository)
    { }

    /// <summary>
    /// The parameterless path gets no dependencies and first asserts it is not running in
    /// production.
    /// </summary>
    protected RegularUser()
    { ExecutionPolicy.AssertNotRunningInProductionEnvironment(); }

    #endregion

    public override bool IsSystemUser { get { return false; } }

    public override bool IsAnonymousUser { get { return false; } }

    /// <summary>
    /// Administrator inherits this check unchanged, so an Administrator whose ID is not 2 reports
    /// false.
    /// </summary>
    public override bool IsAdministratorUser { get { return ID == 2; } }
  }

  [Component]
  public class Administrator : RegularUser
  {
    public Administrator(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, UserRepository userRepository)
      : base(dateTimeProvider, identityContext, userRepository)
    { }

    protected Administrator() { ExecutionPolicy.AssertNotRunningInProductionEnvironment(); }
  }
}
