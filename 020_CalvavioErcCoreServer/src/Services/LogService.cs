/*
 * Stores log files uploaded by clients in a fixed log directory, and forwards a date range of
 * those logs to a remote server whose URL comes from configuration. Both operations wrap any
 * failure in a ServiceException with an internal-error result and the original message.
 */
using Microsoft.AspNetCore.Http;
using Calvavio.ErcBasics;
using Calvavio.ErcCoreServer.Types;
using System.IO;
using System.Threading.Tasks;

namespace Calvavio.ErcCoreServer.Services
{
    public class LogService : ILogService
    {
        private readonly string _logDir = Path.Combine(BasicInfo.StorageBasePath, BasicInfo.LoggingDir, "Seq");

        private readonly string _uploadUrl;

        public LogService(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _uploadUrl = configuration["LogUpload:ServerUrl"];
        }

        public async Task SaveFileAsync(IFormFile file, long creationTimeUtc, long modifiedTimeUtc)
        {
            try
            {
                // GetFileName drops any directory part of the client-supplied name, so the file
                // always lands directly in the log directory.
                var filePath = Path.Combine(_logDir, Path.GetFileName(file.FileName));

                // Clearing the attributes first lets a read-only existing file be deleted and
                // replaced.
                if (File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }

                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }

                // Timestamps arrive as Unix milliseconds, so 0 maps to the Unix epoch. They are
                // applied after the copy so that writing the content does not overwrite them.
                var lastModifiedDate = DateTimeOffset.FromUnixTimeMilliseconds(modifiedTimeUtc).DateTime;
                var creationDate = DateTimeOffset.FromUnixTimeMilliseconds(creationTimeUtc).DateTime;

                File.SetCreationTimeUtc(filePath, creationDate);
                File.SetLastWriteTimeUtc(filePath, lastModifiedDate);
            }
            catch (Exception ex)
            {
                throw new ServiceException(ServiceResult.InternalError, "Error uploading file: " + ex.Message);
            }
        }

        public async Task UploadLogsToCalvavioAsync(string reference, string fromDate, string toDate)
        {
            try
            {
                // Dates must be exactly eight digits, year then month then day. Any other format
                // throws and surfaces as an internal error.
                var fromDateTime = DateTime.ParseExact(fromDate, "yyyyMMdd", null);
                var toDateTime = DateTime.ParseExact(toDate, "yyyyMMdd", null);

                await Calvavio.LogReceiver.LogSender.LogUploader.UploadLogsToServerAsync(_logDir, fromDateTime, toDateTime, reference, _uploadUrl);
            }
            catch (Exception ex)
            {
                throw new ServiceException(ServiceResult.InternalError, "Error sending files to Calvavio server: " + ex.Message);
            }
        }
    }
}
