/*
 * Splits a maximum game duration among Audio, Video and Experience components in proportion to
 * their length, giving each one a duration and a percentage share. Calculate filters the inputs,
 * turns each into a weight in seconds, sums the weights, and scales the maximum by each weight's
 * fraction of that sum. The three classes beside it only carry the input and the results.
 */
using Calvavio.ErcBasics.Types;


namespace Calvavio.ErcBasics.Helpers
{
    public sealed class GameProgressDurationInput
    {
        public string Id { get; init; } = null!;
        public PresentationType PresentationType { get; init; }
        public TimeSpan EstimatedDuration { get; init; }
        public TimeSpan AbsoluteDuration { get; init; }
    }

    public sealed class GameProgressDurationAllocation
    {
        public string ComponentId { get; init; } = null!;
        public TimeSpan CalculatedDuration { get; init; }
        public double Percentage { get; init; }
    }

    public sealed class GameProgressDurationResult
    {
        public TimeSpan MaximumGameDuration { get; init; }
        public TimeSpan TotalProgressWeightDuration { get; init; }
        public TimeSpan TotalAllocatedDuration { get; init; }
        public IReadOnlyDictionary<string, GameProgressDurationAllocation> Allocations { get; init; } = null!;
    }

    public static class GameProgressDurationCalculator
    {
        public static GameProgressDurationResult Calculate(TimeSpan maximumGameDuration, IEnumerable<GameProgressDurationInput> components)
        {
            // A null sequence is treated as empty, and every other presentation type is dropped
            // and receives no allocation.
            var measuredComponents = (components ?? Array.Empty<GameProgressDurationInput>())
                .Where(component => component.PresentationType is PresentationType.Audio or PresentationType.Video or PresentationType.Experience)
                .ToArray();

            // Experiences are weighted by AbsoluteDuration and Audio and Video by
            // EstimatedDuration, with negative durations counted as zero; ToDictionary throws on a
            // duplicate Id.
            var progressWeights = measuredComponents.ToDictionary(
                component => component.Id,
                component => component.PresentationType == PresentationType.Experience
                    ? Math.Max(0d, component.AbsoluteDuration.TotalSeconds)
                    : Math.Max(0d, component.EstimatedDuration.TotalSeconds),
                StringComparer.Ordinal);

            var totalProgressWeightSeconds = progressWeights.Values.Sum();
            var maximumSeconds = Math.Max(0d, maximumGameDuration.TotalSeconds);
            // When every weight is zero nothing is allocated, so TotalAllocatedDuration is zero
            // rather than the maximum.
            var allocatedSeconds = totalProgressWeightSeconds > 0 ? maximumSeconds : 0d;

            var allocations = new Dictionary<string, GameProgressDurationAllocation>(StringComparer.Ordinal);
            foreach (var component in measuredComponents)
            {
                var weight = progressWeights[component.Id];
                // Example: a maximum of 3600 s with weights 600 and 1200 gives 1200 s and 2400 s,
                // with percentages 33.3 and 66.7.
                var duration = totalProgressWeightSeconds > 0
                    ? maximumSeconds * weight / totalProgressWeightSeconds
                    : 0d;
                var percentage = totalProgressWeightSeconds > 0
                    ? weight / totalProgressWeightSeconds * 100
                    : 0d;

                allocations[component.Id] = new GameProgressDurationAllocation
                {
                    ComponentId = component.Id,
                    CalculatedDuration = TimeSpan.FromSeconds(duration),
                    Percentage = percentage
                };
            }

            // MaximumGameDuration keeps the caller's value even if it is negative, while the
            // allocations use it clamped at zero.
            return new GameProgressDurationResult
            {
                MaximumGameDuration = maximumGameDuration,
                TotalProgressWeightDuration = TimeSpan.FromSeconds(totalProgressWeightSeconds),
                TotalAllocatedDuration = TimeSpan.FromSeconds(allocatedSeconds),
                Allocations = allocations
            };
        }
    }
}
