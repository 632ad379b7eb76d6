namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    /// <summary>
    /// Default is an alias of Transient (both 0). The others are Request 1, Application 2,
    /// Singleton 3 and HelpDeskInstance 4.
    /// </summary>
    public enum ObjectScope
    {
        Default = Transient,
        Transient = 0,
        Request,
        Application,
        Singleton,
        HelpDeskInstance
    }
}
