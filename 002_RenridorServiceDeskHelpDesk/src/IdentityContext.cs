using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Who the current request acts for, and in which language. The caller sets AuthenticatedUser
    /// after a successful log-in; null means nobody has logged in.
    /// </summary>
    [Component(Scope = ObjectScope.Request)]
    public class IdentityContext
    {
        private readonly ContactRepository _contactRepository;

        internal IdentityContext(ContactRepository contactRepository)
        {
            _contactRepository = contactRepository;
        }

        public virtual User AuthenticatedUser { get; set; }

        public virtual void AuthenticateAsAnonymousUser()
        {
            AuthenticatedUser = _contactRepository.GetAnonymousUser();
        }

        /// <summary>
        /// The authenticated user's language, else the help desk's default language.
        /// </summary>
        public virtual Language CurrentLanguage()
        {
            Language language = AuthenticatedUser != null ? AuthenticatedUser.Data.Language : null;
            return language ?? IoC.Container.Resolve<IdentityModuleConfiguration>().DefaultLanguage;
        }
    }
}
