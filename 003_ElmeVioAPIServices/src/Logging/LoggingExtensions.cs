using log4net;

namespace ElmeVio.Logging
{
    /// <summary>
    /// log4net loggers named after the calling type.
    /// </summary>
    public static class LoggingExtensions
    {
        public static ILog GetLogger(this object source) => LogManager.GetLogger(source.GetType());

        public static ILog GetLogger<T>(this object source) => LogManager.GetLogger(typeof(T));
    }
}
