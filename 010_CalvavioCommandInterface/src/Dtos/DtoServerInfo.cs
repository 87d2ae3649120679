/*
 * Holds an API URL string and a flag for using the released configuration.
 */
namespace Calvavio.CommandInterface.Dtos;


public class DtoServerInfo
{
    public string ApiUrl { get; set; }
    public bool UseReleasedConfig { get; set; }
}
