namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    /// <summary>
    /// The container of the running application, set by its start-up code.
    /// </summary>
    public static class IoC
    {
        public static IIoCContainer Container { get; set; }
    }
}
