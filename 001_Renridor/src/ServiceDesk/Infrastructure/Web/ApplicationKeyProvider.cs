using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.Infrastructure.Web
{
    /// <summary>
    /// A key of 36 characters (a GUID) made for this application when it starts, which keeps its
    /// cache entries apart from those of other applications sharing the process cache.
    /// </summary>
    [Component(Scope = ObjectScope.Application)]
    public class ApplicationKeyProvider : IApplicationKeyProvider
    {
        private readonly string _key = Guid.NewGuid().ToString();

        public object GetApplicationKey()
        {
            return _key;
        }
    }
}
