/*
 * Key and value string pair DTO with no serialization attributes of its own.
 */
using Calvavio.ExternalTcpInterface.Types;
using System.Text.Json.Serialization;

namespace Calvavio.ExternalTcpInterface.Dtos
{
    public class DtoAttribute
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
