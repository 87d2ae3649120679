/*
 * Pairs a control name with that object's state, both held as strings.
 */
using Calvavio.CommandInterface.Types;
using System.Text.Json.Serialization;


namespace Calvavio.CommandInterface.Dtos;


public class DtoObjectInfo
{
    public string ControlName { get; set; }
    public string ObjectState { get; set; }
}
