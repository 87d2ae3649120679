using Serilog;

namespace Calvavio.Logging
{
    /// <summary>
    /// Static entry point the parts use to write to the application log (Serilog's global logger).
    /// </summary>
    public static class TraceLog
    {
        public static void Info(string message) => Log.Information(message);

        public static void Warning(string message) => Log.Warning(message);

        public static void Error(string message) => Log.Error(message);

        public static void Error(Exception ex) => Log.Error(ex, ex.Message);
    }
}
