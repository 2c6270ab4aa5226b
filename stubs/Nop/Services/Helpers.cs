// Stand-in for part of nopCommerce (the host): date and time conversion for the admin's time zone (the machine's), written from the plug-in's calls.
namespace Nop.Services.Helpers;

public interface IDateTimeHelper
{
    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
}

public class DateTimeHelper : IDateTimeHelper
{
    public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);

    public async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, sourceDateTimeKind), await GetCurrentTimeZoneAsync());

    public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) => sourceTimeZone.IsInvalidTime(dt)
        ? dt
        : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
}
