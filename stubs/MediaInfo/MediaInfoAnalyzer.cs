// Stands in for the MediaInfo media analysis library: the analyzer factory the Designer calls.
using MediaInfo.Analysis;

namespace MediaInfo;

public static class MediaInfoAnalyzer
{
    public static IMediaInfoAnalyzer CreateDefault() => new TagLibMediaInfoAnalyzer();
}
