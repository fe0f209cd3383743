/*
 * Pairs a day of the week with a time, both kept as plain strings.
 */
namespace SmartAutoUpdateApi.model;

public class ScheduleEntry
{
    public string DayOfWeek { get; set; } = string.Empty;
    public string Time { get; set; } = string.Empty;
}
