/*
 * Points the logger at a temporary directory through in-memory configuration and logs a unique
 * marker through TraceLog. It then checks that the marker appears in that day's JSON file, which
 * is named after the entry assembly.
 */
using System.Reflection;
using Calvavio.Logging;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Calvavio.Tests.Logging;

/// <summary>Tests that replace Serilog's global logger; they run alone, after the parallel tests.</summary>
[CollectionDefinition(nameof(GlobalSerilogCollection), DisableParallelization = true)]
public class GlobalSerilogCollection { }

[Collection(nameof(GlobalSerilogCollection))]
public class LoggerHelperTests
{
    [Fact]
    public void TraceLogLineLandsInTheDaysJsonFile()
    {
        string dir = Directory.CreateTempSubdirectory("calvavio-log-").FullName;
        try
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Logging:Directory"] = dir })
                .Build();
            string marker = $"marker-{Guid.NewGuid():N}";
            var before = DateTime.Now;

            LoggerHelper.SetupLogger(configuration);
            TraceLog.Info(marker);
            // Closing flushes the file sink, so the line is on disk before it is read.
            Log.CloseAndFlush();

            string name = Assembly.GetEntryAssembly()?.GetName().Name ?? "UnknownApp";
            // Keeps only the last dot-separated part. With no dot, LastIndexOf gives -1, the
            // substring starts at 0, and the whole name stays.
            string app = name.Substring(name.LastIndexOf('.') + 1);
            // Dates taken before and after logging cover a run across midnight. On the same day,
            // Distinct folds them to one path, so exactly one file must exist.
            var candidates = new[] { before, DateTime.Now }.Select(d => Path.Combine(dir, $"{app}_{d:yyyyMMdd}.json"));
            string file = Assert.Single(candidates.Distinct().Where(File.Exists));
            Assert.Contains(marker, File.ReadAllText(file));
        }
        finally
        {
            // Flushing again also releases the file if an assertion failed, so the directory can
            // be deleted.
            Log.CloseAndFlush();
            Directory.Delete(dir, recursive: true);
        }
    }
}
