using Calvavio.ErcCoreServer.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calvavio.ErcCoreServer.Services
{
    public interface IHueService
    {
        // Verbindung testen (falls der Hue bereits einen Key besitzt)
        Task<DtoTestResult> TestConnectionAsync(string bridgeId, string key);

        // Die gefundenen Bridges
        Task<IEnumerable<DtoHueBridgeInfo>> GetDiscoveredBridgesAsync();

        // Bereiche, Beleuchtungsgruppen
        Task<DtoHueBridgeInfo> GetBridgeData(string bridgeId, string key);

        // Sucht im Netzwerk nach Bridges und prüft, ob am einer der Button gedrückt ist
        Task<DtoAuthResult> FindBridgeWithButtonPressedAsync();
    }
}
