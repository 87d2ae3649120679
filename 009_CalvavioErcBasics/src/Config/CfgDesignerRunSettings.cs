/*
 * Plain string settings with no serialization attributes, so XmlSerializer would write them as
 * elements.
 */
namespace Calvavio.ErcBasics.Config;

public class CfgDesignerRunSettings
{
    public string Language { get; set; }
    public string SkillLevel { get; set; }
    public string TeamCount { get; set; }
    public string TeamInfo { get; set; }
}
