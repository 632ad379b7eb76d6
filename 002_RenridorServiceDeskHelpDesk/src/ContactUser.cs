/*
 * Defines a User subtype with fixed role flags: it is an account user and not a system, anonymous
 * or administrator user. NHibernate.Search's Indexed attribute marks it for full-text indexing.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using NHibernate.Search.Attributes;
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Environment;

    [Indexed]
    [Component(Name = "Identity.ContactUser")]
    public class ContactUser : User
    {
        internal ContactUser(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, UserRepository userRepository)
            : base(dateTimeProvider, identityContext, userRepository)
        { }

        /// <summary>
        /// Unlike the internal constructor, takes no dependencies. It calls
        /// ExecutionPolicy.AssertNotRunningInProductionEnvironment before returning.
        /// </summary>
        protected ContactUser()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public override bool IsAccountUser
        {
            get { return true; }
        }

        public override bool IsSystemUser
        {
            get { return false; }
        }

        /// <summary>
        /// AnonymousUser overrides this to return true and keeps the other flags set here.
        /// </summary>
        public override bool IsAnonymousUser
        {
            get { return false; }
        }

        public override bool IsAdministratorUser
        {
            get { return false; }
        }
    }
}
