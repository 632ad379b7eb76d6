/*
 * Builds a T from a string; the out variance lets a factory of a derived type be used where a
 * base-type factory is expected.
 */
namespace Renridor.ServiceDesk.Infrastructure.Core
{
    public interface IFactoryFromString<out T>
    {
        T Create(string value);
    }
}
