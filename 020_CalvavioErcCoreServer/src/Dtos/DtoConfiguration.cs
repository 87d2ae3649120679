namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Resource and logic configuration (XML) that the core saves as its released project.
/// </summary>
public class DtoConfiguration
{
    public string ResourceConfiguration { get; set; }

    public string LogicConfiguration { get; set; }
}
