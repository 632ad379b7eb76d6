using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Business object that holds the Identity module
    /// runtime configuration data.
    /// </summary>
    [Component(Name = "Identity.IdentityModuleConfiguration")]
    public class IdentityModuleConfiguration
    {
        #region Private members

        private Configuration.OptionsService _optionsService;
        private IDataRepository _dataRepository;

        #endregion

        #region Constructor

        /// <summary>
        /// The data repository is stored but not read by any shown member.
        /// </summary>
        public IdentityModuleConfiguration(
            Configuration.OptionsService optionsService, 
            IDataRepository dataRepository)
        {
            _optionsService = optionsService;
            _dataRepository = dataRepository;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// This is the language that the system
        /// will use as a default for all the 
        /// catalogs, custom fields, etc. where
        /// one string can be in several languages.
        /// </summary>
        public virtual Language DefaultLanguage
        {
            get
            {
                // The language repository is resolved from the container on each read rather than
                // injected.
                LanguageRepository languageRepository 
                    = IoC.Container.Resolve<LanguageRepository>();

                // Looks up the language by the ID held in the options service each time, so a
                // change to that option is seen on the next read.
                return languageRepository.GetByID(_optionsService.DefaultLanguage);
            }
        }

        #endregion
    }
}
