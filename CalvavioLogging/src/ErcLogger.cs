using Calvavio.ErcPrimitives;
using Serilog;

namespace Calvavio.Logging
{
    /// <summary>
    /// <see cref="IErcLogger"/> adapter that writes to the application log.
    /// </summary>
    public class ErcLogger : IErcLogger
    {
        public void Info(string message) => Log.Information(message);

        public void Error(string message, Exception? ex = null) => Log.Error(ex, message);

        public void Debug(string message) => Log.Debug(message);

        public void Warning(string message) => Log.Warning(message);
    }
}
