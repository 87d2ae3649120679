// Stands in for the MediaInfo media analysis library: the analysis of one file (its duration),
// read with TagLibSharp.
namespace MediaInfo.Analysis;

public interface IMediaInfoAnalyzer
{
    Task<MediaAnalysisResult> AnalyzeAsync(string path);
}

public sealed class MediaAnalysisResult
{
    public bool Success { get; init; }
    public MediaAnalysisFailure? Failure { get; init; }
    public GeneralTrack General { get; init; } = new();
}

public sealed class MediaAnalysisFailure
{
    public string Message { get; init; } = "";
}

public sealed class GeneralTrack
{
    public TimeSpan Duration { get; init; }
}

internal sealed class TagLibMediaInfoAnalyzer : IMediaInfoAnalyzer
{
    public Task<MediaAnalysisResult> AnalyzeAsync(string path)
    {
        return Task.Run(() =>
        {
            try
            {
                using var file = TagLib.File.Create(path);
                return new MediaAnalysisResult
                {
                    Success = true,
                    General = new GeneralTrack { Duration = file.Properties?.Duration ?? TimeSpan.Zero },
                };
            }
            catch (Exception ex)
            {
                return new MediaAnalysisResult { Success = false, Failure = new MediaAnalysisFailure { Message = ex.Message } };
            }
        });
    }
}
