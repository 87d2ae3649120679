/*
 * Holds one key and one value, both strings, as a plain settable object.
 */
using System.Text.Json.Serialization;


namespace Calvavio.CommandInterface.Dtos;


public class DtoAttribute
{
    public string Key { get; set; }

    public string Value { get; set; }
}
