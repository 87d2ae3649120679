/*
 * Declares storing an uploaded file with two timestamps, and uploading logs for a date range given
 * as strings.
 */
using Microsoft.AspNetCore.Http;

namespace Calvavio.ErcCoreServer.Services;

public interface ILogService
{
    Task SaveFileAsync(IFormFile file, long creationTimeUtc, long modifiedTimeUtc);
    Task UploadLogsToCalvavioAsync(string reference, string fromDate, string toDate);
}
