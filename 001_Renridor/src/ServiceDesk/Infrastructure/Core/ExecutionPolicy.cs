using System;
using System.Diagnostics;

namespace Renridor.ServiceDesk.Infrastructure.Core
{
    /// <summary>
    /// Guards the parameterless constructors that are meant for NHibernate's proxies and for tests:
    /// in production, objects come from the container through their constructors with
    /// dependencies.
    /// </summary>
    public static class ExecutionPolicy
    {
        /// <summary>
        /// Set by the start-up code of a production installation.
        /// </summary>
        public static bool IsRunningInProductionEnvironment { get; set; }

        public static void AssertNotRunningInProductionEnvironment()
        {
            if (!IsRunningInProductionEnvironment)
                return;

            // A lazy-loading proxy is generated at run time and calls the entity's parameterless
            // constructor: that path is allowed.
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                Type type = frame.GetMethod().DeclaringType;
                if (type != null && type.Assembly.IsDynamic)
                    return;
            }

            throw new InvalidOperationException("This constructor is not meant to be called in the production environment.");
        }
    }
}
