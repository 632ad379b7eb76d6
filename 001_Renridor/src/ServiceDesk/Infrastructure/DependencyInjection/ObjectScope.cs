namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    /// <summary>
    /// Default is an alias of Transient (both 0). The others are Request 1, Application 2,
    /// Singleton 3, HelpDeskInstance 4 and Thread 5.
    /// </summary>
    public enum ObjectScope
    {
        Default = Transient,
        Transient = 0,
        Request,
        Application,
        Singleton,
        HelpDeskInstance,
        Thread
    }
}
