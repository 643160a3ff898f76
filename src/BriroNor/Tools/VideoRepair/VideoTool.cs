/*
 * Holds the static description of the video tool, which VideoApp passes to Branding.Load at
 * startup; the demo texts are built from DemoSeconds.
 */
using BriroNor.UI;

namespace BriroNor.Tools.VideoRepair;

internal static class VideoTool
{
    public static ToolInfo Info { get; } = new ToolInfo
    {
        Id   = "video",
        Name = "Video Repair",
        Description =
            "Repairs MP4 and MOV videos that do not play: videos cut short while copying " +
            "or downloading, and recordings interrupted by an empty battery, a crash or a " +
            "removed card (H.264 and HEVC). The damaged file is only read, never changed.",
        DemoDescription =
            $"The demo repairs the first {DemoSeconds} seconds of each video so you can check " +
            "it plays. The full version repairs the whole video.",
        DemoShort = $"Each repairs the first {DemoSeconds} seconds."
    };

    /// <summary>
    /// Info's interpolated strings read this value even though it is declared later; as a const it
    /// is fixed at compile time, so field order cannot leave it zero.
    /// </summary>
    public const int DemoSeconds = 30;
}
