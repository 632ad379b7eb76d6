/*
 * Declares one operation that turns a byte array into a signature byte array.
 */
namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    public interface ICryptographicSigner
    {
        byte[] Sign(byte[] data);
    }
}
