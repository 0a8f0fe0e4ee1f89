namespace Lorrolix.Shell;

internal static class ShieldUpdateSchedule
{
    internal static bool IsDue(DateTimeOffset? successfulRefresh, DateTimeOffset now, TimeZoneInfo zone) =>
        successfulRefresh is null || successfulRefresh < LastBoundaryUtc(now, zone);

    /// <summary>
    /// This is the latest 01:00 boundary at or before now. Before 01:00 local time, that is
    /// yesterday's boundary.
    /// </summary>
    internal static DateTimeOffset LastBoundaryUtc(DateTimeOffset now, TimeZoneInfo zone)
    {
        var localDate = TimeZoneInfo.ConvertTime(now, zone).Date;
        var boundary = Boundary(localDate, zone);
        while (boundary > now)
            boundary = Boundary(localDate = localDate.AddDays(-1), zone);
        return boundary;
    }

    internal static TimeSpan NextCheckDelay(DateTimeOffset now, TimeZoneInfo zone)
    {
        var localDate = TimeZoneInfo.ConvertTime(now, zone).Date;
        var boundary = Boundary(localDate, zone);
        // The comparison is <=, so a now exactly on the boundary waits for the next day's
        // boundary.
        while (boundary <= now)
            boundary = Boundary(localDate = localDate.AddDays(1), zone);
        // Längstens eine Minute schlafen, damit ein System-Ruhezustand über die
        // Mitternachtsgrenze nicht einen ganzen Tag überspringt.
        var delay = boundary - now;
        return delay < TimeSpan.FromMinutes(1) ? delay : TimeSpan.FromMinutes(1);
    }

    private static DateTimeOffset Boundary(DateTime date, TimeZoneInfo zone)
    {
        // 01:00 Ortszeit. Fällt die Uhrzeit in eine Umstellungslücke, rückt sie
        // minutenweise vor; bei doppelt vorkommender Uhrzeit gilt der größere Versatz.
        var wallTime = DateTime.SpecifyKind(date.AddHours(1), DateTimeKind.Unspecified);
        // In a zone that skips from 01:00 to 02:00, the boundary lands on 02:00.
        while (zone.IsInvalidTime(wallTime))
            wallTime = wallTime.AddMinutes(1);
        // The larger offset is the earlier of the two instants, so the boundary falls on the first
        // 01:00.
        var offset = zone.IsAmbiguousTime(wallTime)
            ? zone.GetAmbiguousTimeOffsets(wallTime).Max()
            : zone.GetUtcOffset(wallTime);
        return new DateTimeOffset(wallTime, offset).ToUniversalTime();
    }
}
