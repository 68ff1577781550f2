using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DorroMex.Protocol;

/// <summary>
/// Daily connection refresh at a local "HH:MM", shifted per device by a fixed offset so that
/// devices do not all reconnect at the same moment.
/// </summary>
public static class DailyRefreshSchedule
{
    public static string FormatTime(int hour, int minute) => $"{hour:00}:{minute:00}";

    /// <summary>Accepts "H:MM" or "HH:MM"; on failure hour and minute keep their values.</summary>
    public static bool TryParseTime(string? text, ref int hour, ref int minute)
    {
        var parts = (text ?? string.Empty).Trim().Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)
            || h is < 0 or > 23 || m is < 0 or > 59 || parts[1].Length != 2)
            return false;

        hour = h;
        minute = m;
        return true;
    }

    /// <summary>The same device id always gives the same offset, from zero to ten minutes.</summary>
    public static TimeSpan ComputeDeterministicJitter(string deviceId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(deviceId));
        return TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32BigEndian(hash) % 601);
    }

    /// <summary>The first local hour:minute plus jitter that lies after now.</summary>
    public static DateTimeOffset ComputeNextRun(DateTimeOffset now, int hour, int minute, TimeSpan jitter)
    {
        var run = new DateTimeOffset(now.Date.AddHours(hour).AddMinutes(minute), now.Offset) + jitter;
        return run > now ? run : run.AddDays(1);
    }
}
