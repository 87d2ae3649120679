using System.Reflection;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Formatting.Compact;

namespace Calvavio.Logging
{
    /// <summary>
    /// Sets Serilog up from the application's configuration (section "Serilog") and writes the
    /// day's JSON log file <c>&lt;App&gt;_yyyyMMdd.json</c> to the folder the log upload reads
    /// (setting "Logging:Directory"; by default &lt;CommonApplicationData&gt;/Calvavio/Logging/Seq).
    /// </summary>
    public static class LoggerHelper
    {
        public static void SetupLogger(IConfiguration configuration)
        {
            string directory = configuration["Logging:Directory"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calvavio", "Logging", "Seq");
            string name = Assembly.GetEntryAssembly()?.GetName().Name ?? "UnknownApp";
            string appName = name.Substring(name.LastIndexOf('.') + 1);

            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .WriteTo.File(new CompactJsonFormatter(), Path.Combine(directory, $"{appName}_.json"),
                    rollingInterval: RollingInterval.Day, shared: true)
                .CreateLogger();
        }
    }
}
