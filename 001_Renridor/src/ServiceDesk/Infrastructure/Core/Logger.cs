/*
 * The level methods differ only in the level they pass, and each one funnels into Write. Write
 * formats nothing for a level the source's logger would drop. Enable and Disable change the
 * threshold of the whole log4net repository, so they affect every logger, including loggers used
 * without this class.
 */
using System;
using log4net;
using log4net.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.Infrastructure.Core
{
    /// <summary>
    /// Writes to log4net under the logger of the source's type. The source is the calling object
    /// or a Type. The instance, resolved from the container, turns logging on and off.
    /// </summary>
    [Component(Scope = ObjectScope.Singleton)]
    public class Logger
    {
        public static void Debug(object source, string format, params object[] args)
        {
            Write(source, Level.Debug, null, format, args);
        }

        public static void Debug(object source, Exception exception, string format, params object[] args)
        {
            Write(source, Level.Debug, exception, format, args);
        }

        public static void Info(object source, string format, params object[] args)
        {
            Write(source, Level.Info, null, format, args);
        }

        public static void Info(object source, Exception exception, string format, params object[] args)
        {
            Write(source, Level.Info, exception, format, args);
        }

        public static void Warn(object source, string format, params object[] args)
        {
            Write(source, Level.Warn, null, format, args);
        }

        public static void Warn(object source, Exception exception, string format, params object[] args)
        {
            Write(source, Level.Warn, exception, format, args);
        }

        public static void Error(object source, string format, params object[] args)
        {
            Write(source, Level.Error, null, format, args);
        }

        public static void Error(object source, Exception exception, string format, params object[] args)
        {
            Write(source, Level.Error, exception, format, args);
        }

        /// <summary>
        /// The log4net level with this value, or null when no level has it.
        /// </summary>
        public static Level GetLevelByValue(long value)
        {
            // The first level in the map's order with an equal numeric value is returned.
            foreach (Level level in LogManager.GetRepository().LevelMap.AllLevels)
            {
                if (level.Value == value)
                    return level;
            }
            return null;
        }

        public void Enable()
        {
            LogManager.GetRepository().Threshold = Level.All;
        }

        public void Disable()
        {
            LogManager.GetRepository().Threshold = Level.Off;
        }

        private static void Write(object source, Level level, Exception exception, string format, object[] args)
        {
            // A Type is used as given, any other object by its runtime type, and null falls back
            // to Logger. For example, Info(typeof(Foo), ...) logs under Foo.
            Type sourceType = source as Type ?? (source != null ? source.GetType() : typeof (Logger));
            ILog log = LogManager.GetLogger(sourceType);
            // Checking the level first skips string.Format when the message would be dropped.
            if (!log.Logger.IsEnabledFor(level))
                return;

            // With no args the format is written as it stands, so braces in a plain message raise
            // no FormatException.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            // sourceType is passed as the boundary type that log4net uses to find the caller's
            // location.
            log.Logger.Log(sourceType, level, message, exception);
        }
    }
}
