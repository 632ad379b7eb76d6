/*
 * Registers a factory method named "Identity.CurrentLanguageLabelLoader" that resolves
 * IdentityContext from the container on each call and returns its current language as the label
 * loader.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using Infrastructure.DependencyInjection;
    using Infrastructure.Domain;

    [FactoryObject]
    public class CurrentLanguageLabelLoaderFactory
    {
        [FactoryMethod(ObjectName = "Identity.CurrentLanguageLabelLoader")]
        public static ILabelLoader Create()
        {
            IdentityContext identityContext = (IdentityContext) IoC.Container.Resolve(typeof (IdentityContext));

            return identityContext.CurrentLanguage();
        }
    }
}
