/*
 * Uploads log data for support in two stages. Unless sameComputer is true, each local Seq JSON log
 * of the entry app whose file-name date falls in the range is copied to a temporary file and
 * uploaded with its creation and last-write times, with per-file percent progress. Then the API is
 * asked to transfer logs for the reference and the yyyyMMdd date strings, while a background task
 * advances a simulated progress bar until that call ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Calvavio.ErcBasics;
using static Serilog.Log;
using Calvavio.ErcCoreWebClient;
using System.Net.Http;

namespace Calvavio.ErcBasicsUi.Helpers;

public class LogSender
{
    public static async Task TransferLogsToCalvavioAsync(string reference, DateTime startDate, DateTime endDate,
        ErcCoreApi api, bool sameComputer, Action<int, string>? reportProgress = null)
    {
        var startDateString = startDate.ToString("yyyyMMdd");
        var endDateString = endDate.ToString("yyyyMMdd");
        if (!sameComputer)
        {
            // An empty list skips the loop, so totalFiles is never used as a zero divisor.
            var logFiles = GetMatchingLogFiles(startDate, endDate);
            var totalFiles = logFiles.Count;
            var currentIndex = 0;
            foreach (var logFile in logFiles)
            {
                currentIndex++;
                // The multiply comes before the integer divide, e.g. file 1 of 3 reports 33 and
                // file 3 of 3 reports 100.
                reportProgress?.Invoke(currentIndex * 100 / totalFiles, Path.GetFileName(logFile));

                var fileInfo = new FileInfo(logFile);
                var creationTime = new DateTimeOffset(fileInfo.CreationTimeUtc).ToUnixTimeMilliseconds();
                var lastWriteTime = new DateTimeOffset(fileInfo.LastWriteTimeUtc).ToUnixTimeMilliseconds();

                var tempFilePath = Path.GetTempFileName();
                try
                {
                    // The upload stream reads this copy, not the log file itself; overwrite is
                    // needed because GetTempFileName has already created an empty file at that
                    // path.
                    File.Copy(logFile, tempFilePath, true);

                    using var tempStream = new FileStream(tempFilePath,
                        FileMode.Open, FileAccess.Read, FileShare.Read);

                    var fileParameter = new FileParameter(tempStream, Path.GetFileName(logFile),
                        "application/octet-stream");

                    await api.LogUploadFileAsync(
                        creationTime, lastWriteTime, fileParameter
                    );
                }
                finally
                {
                    if (File.Exists(tempFilePath))
                    {
                        // Delete failures are swallowed so cleanup cannot replace an upload
                        // exception or stop the remaining files.
                        try { File.Delete(tempFilePath); } catch { }
                    }
                }
            }
        }

        const string subject = "Transferring files to Calvavio support.";
        reportProgress?.Invoke(0, subject);
        
        var progress = 0;
        var apiCallCompleted = false;   // -------- stop the progress bar when API call completes

        // Adds one percent every 250 ms and stops at 99, about 25 seconds in, or as soon as the
        // flag is set.
        var progressTask = Task.Run(async () =>
        {
            while (progress < 99 && !apiCallCompleted)
            {
                progress++;
                reportProgress?.Invoke(progress, subject);
                await Task.Delay(250);
            }
        });
        
        try
        {
            await api.LogUploadLogsToCalvavioAsync(reference, startDateString, endDateString);
        }
        finally
        {
            // Runs whether the call succeeds or throws, so the bar is completed and the progress
            // task awaited before any exception propagates.
            apiCallCompleted = true;
            reportProgress?.Invoke(100, subject);
            await progressTask;
        }
    }

    private static List<string> GetMatchingLogFiles(DateTime startDate, DateTime endDate)
    {
        string seqDir = Path.Combine(BasicInfo.StorageBasePath, BasicInfo.LoggingDir, "Seq");
        // The app name is the part after the last dot of the entry assembly name; with no dot
        // LastIndexOf gives -1, so the whole name is used.
        string name = Assembly.GetEntryAssembly()?.GetName().Name ?? "UnknownApp";
        string appName = name.Substring(name.LastIndexOf('.') + 1);

        var result = new List<string>();

        if (Directory.Exists(seqDir))
        {
            var files = Directory.GetFiles(seqDir, $"{appName}_*.json");

            foreach (var file in files)
            {
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file);

                // ------- Extract date substring after last underscore
                int lastUnderscore = fileNameWithoutExt.LastIndexOf('_');
                // Skips names with no underscore, one only at the start, or one at the end with
                // nothing after it.
                if (lastUnderscore <= 0 || lastUnderscore >= fileNameWithoutExt.Length - 1)
                    continue; // malformed file name, skip

                string dateStr = fileNameWithoutExt.Substring(lastUnderscore + 1);

                if (DateTime.TryParseExact(dateStr, "yyyyMMdd", null,
                        System.Globalization.DateTimeStyles.None, out var logFileDate))
                {
                    // Both bounds are inclusive whole days, since only the Date parts of the range
                    // are compared.
                    if (logFileDate >= startDate.Date && logFileDate <= endDate.Date)
                        result.Add(file);
                }
            }
        }

        return result;
    }
}
