/*
 * Maps a playback profile to lead and ASIO times in milliseconds, and picks a buffer size from the
 * ASIO time and a range, preferred size and granularity.
 */
using System;
using System.Linq;

namespace Calvavio.ErcAudioBox.AudioCore;

public static class PlaybackProfiles
{
    public static int AheadMilliseconds(this PlaybackProfile profile) => profile switch
    {
        PlaybackProfile.Fast => 25,
        PlaybackProfile.Balanced => 50,
        _ => 100
    };

    public static int AsioMilliseconds(this PlaybackProfile profile) => profile switch
    {
        PlaybackProfile.Fast => 5,
        PlaybackProfile.Balanced => 10,
        _ => 20
    };

    public static int SelectBuffer(PlaybackProfile profile, double rate, int minimum, int maximum, int preferred, int granularity)
    {
        if (rate <= 0 || minimum <= 0 || maximum < minimum)
        {
            return 0;
        }

        // Frames covering the ASIO time, e.g. rate 48000 with Balanced gives ceil(480) = 480, then
        // clamped to the range.
        int target = Math.Clamp((int)Math.Ceiling(rate * AsioMilliseconds(profile) / 1000.0), minimum, maximum);
        if (granularity == 0)
        {
            return preferred >= minimum && preferred <= maximum ? preferred : minimum;
        }
        if (granularity == -1)
        {
            // Picks the smallest power of two in range reaching target, else the largest, or 0 if
            // none.
            var values = Enumerable.Range(0, 31).Select(exponent => 1 << exponent).Where(value => value >= minimum && value <= maximum).ToArray();
            return values.FirstOrDefault(value => value >= target, values.LastOrDefault());
        }
        if (granularity < 0)
        {
            return 0;
        }

        // Rounds target up to a step above minimum, capped at the last step not beyond maximum.
        return (int)Math.Min(minimum + (long)Math.Ceiling((double)(target - minimum) / granularity) * granularity,
                             minimum + (long)((maximum - minimum) / granularity) * granularity);
    }
}
