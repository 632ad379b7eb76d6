/*
 * Lists the four HTTP verbs: GET, POST, PUT and DELETE.
 */
namespace Renridor.ServiceDesk.Infrastructure.Net
{
    public enum HttpMethod {Get, Post, Put, Delete}
}
