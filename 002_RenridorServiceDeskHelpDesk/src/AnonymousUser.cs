/*
 * Models an anonymous contact: it inherits ContactUser's flags, so it is an account user and not a
 * system or administrator user, and only changes the anonymous flag to true.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using NHibernate.Search.Attributes;
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Environment;

    [Component(Name = "Identity.AnonymousUser")]
    public class AnonymousUser : ContactUser
    {
        /// <summary>
        /// Passes its three dependencies straight to the ContactUser constructor.
        /// </summary>
        internal AnonymousUser(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, UserRepository userRepository)
            : base(dateTimeProvider, identityContext, userRepository)
        { }

        protected AnonymousUser()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public override bool IsAnonymousUser
        {
            get { return true; }
        }
    }
}
