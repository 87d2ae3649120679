/*
 * Describes a source of logic log files for one core. It can list the files, optionally limited to
 * a number of days, and read a page of a named file starting at a byte offset with an optional
 * length.
 */
using System.Threading;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;

namespace Calvavio.ErcDesigner.Services
{
    internal interface ILogicLogArchiveSource
    {
        string CoreId { get; }
        bool IsCurrent { get; }
        Task<DtoLogicLogFile[]> ListAsync(bool production, int? days = null, CancellationToken token = default);
        Task<DtoLogicLogPage> ReadAsync(bool production, string id, long offset, long? length = null, CancellationToken token = default);
    }
}
