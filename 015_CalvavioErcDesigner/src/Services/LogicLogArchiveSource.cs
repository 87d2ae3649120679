/*
 * Wraps the Core web API of the current connection to list and page a Core's logic log files,
 * passing both calls straight to the API. Current is the only way to build one and throws without
 * a connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.Services
{
    internal sealed class LogicLogArchiveSource : ILogicLogArchiveSource
    {
        /// <summary>
        /// Fixed at creation; a later reconnect does not change it.
        /// </summary>
        private readonly ErcCoreApi _api;

        public string CoreId { get; }

        private LogicLogArchiveSource(ErcCoreApi api, string coreId)
        {
            _api = api;
            CoreId = coreId;
        }

        internal static ILogicLogArchiveSource Current()
        {
            var cs = ConnectionService.Instance;
            // CoreId takes the connected base URL.
            if (!cs.TryGetConnectedCoreApi(out var api) || !cs.TryGetConnectedCoreBaseUrl(out var coreId))
            {
                throw new InvalidOperationException("Connect to a Core to browse its logfiles.");
            }

            return new LogicLogArchiveSource(api, coreId);
        }

        /// <summary>
        /// Becomes false once the connection service holds a different API instance or none, such
        /// as after a reconnect, so callers can tell this source is stale.
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                return ConnectionService.Instance.TryGetConnectedCoreApi(out var api) && ReferenceEquals(api, _api);
            }
        }

        public Task<DtoLogicLogFile[]> ListAsync(bool production, int? days, CancellationToken token)
        {
            return _api.GetLogicLogFilesAsync(production, days, token);
        }

        public Task<DtoLogicLogPage> ReadAsync(bool production, string id, long offset, long? length, CancellationToken token)
        {
            return _api.GetLogicLogPageAsync(production, id, offset, length, token);
        }
    }
}
