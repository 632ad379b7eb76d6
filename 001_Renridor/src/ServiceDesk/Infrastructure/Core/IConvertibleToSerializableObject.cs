/*
 * Lets a type give, through Convert, an object to serialize.
 */
namespace Renridor.ServiceDesk.Infrastructure.Core
{
    public interface IConvertibleToSerializableObject
    {
        object Convert();
    }
}
