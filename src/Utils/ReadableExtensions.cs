namespace BrameRen.Utils;

/// <summary>
/// Sizes and times as the progress line shows them to players.
/// </summary>
public static class ReadableExtensions
{
    private static readonly string[] sizeUnits = ["B", "KB", "MB", "GB", "TB"];

    public static string ToReadableSize(this long bytes)
    {
        double size = bytes;
        var unit = 0;
        // 1024 per step, as Windows Explorer counts, so sizes match what players see there.
        while (size >= 1024 && unit < sizeUnits.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes} B" : $"{size:0.#} {sizeUnits[unit]}";
    }

    public static string ToReadableTimeLeft(this TimeSpan timeLeft)
    {
        // RateProgress gives TimeSpan.MaxValue while nothing has been processed yet.
        if (timeLeft == TimeSpan.MaxValue) return "estimating time left";
        if (timeLeft.TotalHours >= 1) return $"{(int)timeLeft.TotalHours} h {timeLeft.Minutes} min left";
        if (timeLeft.TotalMinutes >= 1) return $"{timeLeft.Minutes} min {timeLeft.Seconds} s left";
        return $"{Math.Ceiling(timeLeft.TotalSeconds)} s left";
    }
}
