namespace Calvavio.CommandInterface.Dtos;


public class DtoCommand
{
    public string ControlName { get; set; }
    public string ChannelType { get; set; }
    public string ChannelSubType { get; set; }
    public string CommandType { get; set; }
    public Dictionary<string, string> Attributes { get; set; }
}
