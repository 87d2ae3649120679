/*
 * Gathers the dated JSON log files in a directory that fall within a date range, copies them to a
 * scratch folder, zips that folder into the system temp directory and posts the archive with a
 * reference string as a multipart form. The scratch folder and zip are removed whether the upload
 * succeeds or throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;

namespace Calvavio.LogReceiver.LogSender
{
    public static class LogUploader
    {
        public static async Task<bool> UploadLogsToServerAsync(
            string logDir, DateTime fromDate, DateTime toDate, string reference,
            string uploadUrl = "https://logging.vendor.example/upload-log")
        {
            var filteredFiles = new List<string>();

            // Only the top level is scanned, so the scratch folder made below is not enumerated;
            // the date is the text after the last underscore.
            foreach (var file in Directory.EnumerateFiles(Path.Combine(logDir), "*.json", SearchOption.TopDirectoryOnly))
            {
                // Assume filename like: py_log_reader_file_state_20260308.json
                var fileDatePart = Path.GetFileNameWithoutExtension(file)
                    .Split('_')
                    .LastOrDefault();
                // Both bounds are truncated to midnight, so whole days at either end are included;
                // a segment not in yyyyMMdd form drops the file.
                if (fileDatePart != null &&
                    DateTime.TryParseExact(fileDatePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDate) &&
                    fileDate >= fromDate.Date && fileDate <= toDate.Date
                   )
                {
                    filteredFiles.Add(file);
                }
            }

            if (filteredFiles.Count == 0)
                throw new InvalidOperationException("No matching log files found in the specified date range.");

            string tempCopyDir = Path.Combine(logDir, $"upload_temp_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempCopyDir);
            // Stays null until a zip path is chosen, telling the cleanup whether there is a file
            // to delete.
            string zipFilePath = null;

            try
            {
                foreach (var file in filteredFiles)
                {
                    var destFile = Path.Combine(tempCopyDir, Path.GetFileName(file));
                    try
                    {
                        // A file that fails with an IOException is left out of the archive rather
                        // than stopping the upload.
                        File.Copy(file, destFile, overwrite: true);
                    }
                    catch (IOException) { /* skip files that cannot be copied */ }
                }

                // Build zip
                zipFilePath = Path.Combine(Path.GetTempPath(), $"logupload_{Guid.NewGuid():N}.zip");
                ZipFile.CreateFromDirectory(tempCopyDir, zipFilePath);

                using var client = new HttpClient();
                using var form = new MultipartFormDataContent();
                using var fileContent = new StreamContent(File.OpenRead(zipFilePath));
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/zip");
                form.Add(fileContent, "file", Path.GetFileName(zipFilePath));
                form.Add(new StringContent(reference), "reference");

                var resp = await client.PostAsync(uploadUrl, form);
                // A non-success status throws here, so the method returns true or raises an
                // exception.
                resp.EnsureSuccessStatusCode();
                return true;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result or the original
                // exception.
                try { Directory.Delete(tempCopyDir, recursive: true); } catch (Exception) { }
                if (zipFilePath != null)
                {
                    try { File.Delete(zipFilePath); } catch (Exception) { }
                }
            }
        }
    }
}
