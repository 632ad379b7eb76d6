/*
 * Lets an object definition carry the ObjectScope its instances are kept under.
 */
namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    internal interface IScopedObjectDefinition
    {
        ObjectScope Scope { get; set; }
    }
}
