/*
 * Pairs a media device id with its status text and derives a hex indicator color from how that
 * text begins.
 */
using System;

namespace Calvavio.ErcMediaBox.Services
{
    public sealed record MediaDeviceStatus(string Id, string Status)
    {
        public string IndicatorColor
        {
            get // XAML binding.
            {
                // The prefix match is case-sensitive, so "Active (2)" gives green but "active"
                // falls through to yellow.
                return
                    Status.StartsWith("Active") ? "#A7C817" : // light green
                    Status.StartsWith("Unavailable") ? "#E75A5A" : // red
                    "#FFD447"; // light yellow.
            }
        }
    }
}
