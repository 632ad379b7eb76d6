/*
 * Two yes-or-no checks: whether access is authorized and whether it is read-only.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface ICustomPermissionPolicy
    {
        bool IsAuthorizedAccess();
        bool IsReadOnly();
    }
}
