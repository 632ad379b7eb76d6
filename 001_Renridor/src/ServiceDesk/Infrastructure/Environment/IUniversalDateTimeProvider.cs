/*
 * Declares a clock source that exposes only the current UTC time.
 */
namespace Renridor.ServiceDesk.Infrastructure.Environment
{
    using System;

    public interface IUniversalDateTimeProvider
    {
        DateTime CurrentUtcTime { get; }
    }
}
