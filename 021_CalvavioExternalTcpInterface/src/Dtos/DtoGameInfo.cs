/*
 * Game status DTO holding the game state, remaining seconds, whether time is running, and the
 * current language.
 */
using Calvavio.ExternalTcpInterface.Types;
using System.Text.Json.Serialization;

namespace Calvavio.ExternalTcpInterface.Dtos
{
    public class DtoGameInfo
    {
        /// <summary>
        /// Serialized as the enum name, for example "Running", instead of the number 1.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public GameState GameState { get; set; }
        public double RemainingSeconds { get; set; }
        public bool TimeRunning { get; set; }
        public string CurrentLanguage { get; set; }
    }
}
