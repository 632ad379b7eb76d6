using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    /// <summary>
    /// Keeps the scoped objects of one container: Singleton, Application and HelpDeskInstance
    /// objects for the container's life, Request objects in the current HttpContext (or, outside a
    /// web request, for the current thread until EndRequest), and Thread objects per thread.
    /// Transient objects are never kept.
    /// </summary>
    public class ObjectScopeController : IObjectScopeController
    {
        private readonly Dictionary<string, object> _containerObjects = new Dictionary<string, object>();
        private readonly ThreadLocal<Dictionary<string, object>> _threadObjects = new ThreadLocal<Dictionary<string, object>>(() => new Dictionary<string, object>());
        private readonly ThreadLocal<Dictionary<string, object>> _requestObjects = new ThreadLocal<Dictionary<string, object>>(() => new Dictionary<string, object>());

        public object RetreiveScopeControlledObject(string objectName, ObjectScope objectScope)
        {
            if (objectScope == ObjectScope.Transient)
                return null;

            Dictionary<string, object> objects = ObjectsOf(objectScope);
            lock (objects)
            {
                object stored;
                return objects.TryGetValue(objectName, out stored) ? stored : null;
            }
        }

        public void StoreScopeControlledObject(string objectName, ObjectScope objectScope, object objectToStore)
        {
            if (objectScope == ObjectScope.Transient)
                return;

            Dictionary<string, object> objects = ObjectsOf(objectScope);
            lock (objects)
            {
                objects[objectName] = objectToStore;
            }
        }

        /// <summary>
        /// Ends the request scope of the current thread when there is no HttpContext: the next
        /// request-scoped look-up creates new objects.
        /// </summary>
        public void EndRequest()
        {
            _requestObjects.Value.Clear();
        }

        private Dictionary<string, object> ObjectsOf(ObjectScope objectScope)
        {
            switch (objectScope)
            {
                case ObjectScope.Thread:
                    return _threadObjects.Value;
                case ObjectScope.Request:
                    HttpContext context = HttpContext.Current;
                    if (context == null)
                        return _requestObjects.Value;
                    var objects = context.Items[this] as Dictionary<string, object>;
                    if (objects == null)
                        context.Items[this] = objects = new Dictionary<string, object>();
                    return objects;
                default:
                    return _containerObjects;
            }
        }
    }
}
