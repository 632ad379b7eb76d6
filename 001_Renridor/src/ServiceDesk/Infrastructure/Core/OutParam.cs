/*
 * One static field per closed T, usable as a throwaway target for out or ref arguments.
 */
namespace Renridor.ServiceDesk.Infrastructure.Core
{
    public static class OutParam<T>
    {
        public static T Ignore;
    }
}
