/*
 * Read-only data about a user: full, first and last name, username, password, a long ID and an
 * email.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IAuthenticatedUserInfo
    {
        string Name { get; }
        string FirstName { get; }
        string LastName { get; }
        string Username { get; }
        string Password { get; }
        long ID { get; }
        string Email { get; }
    }
}
