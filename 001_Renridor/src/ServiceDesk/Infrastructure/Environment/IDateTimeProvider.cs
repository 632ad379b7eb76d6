/*
 * Declares a clock that gives the current time on top of the inherited UTC time.
 */
namespace Renridor.ServiceDesk.Infrastructure.Environment
{
    using System;

    public interface IDateTimeProvider : IUniversalDateTimeProvider
    {
        DateTime CurrentTime { get; }
    }
}
