/*
 * Marks objects that have a parameterless Initialize step.
 */
namespace Renridor.ServiceDesk.Infrastructure.Core
{
    public interface IInitializable
    {
        void Initialize();
    }
}
