using Microsoft.Extensions.Logging;

namespace Ixnemex.Common.Logging
{
    /// <summary>
    /// Creates the library's loggers from one shared factory.
    /// </summary>
    public static class ApplicationLogging
    {
        private static readonly ILoggerFactory Factory = new LoggerFactory();

        public static ILogger CreateLogger(string categoryName)
        {
            return Factory.CreateLogger(categoryName);
        }
    }
}
