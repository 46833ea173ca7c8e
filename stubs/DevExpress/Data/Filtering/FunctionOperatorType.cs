// Stand-in for DevExpress.Data.Filtering.FunctionOperatorType (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

/// <summary>
/// Lists only part of the library's members, so the numeric values differ from DevExpress.
/// </summary>
public enum FunctionOperatorType
{
    None, Custom, CustomNonDeterministic, Iif, IsNull, IsNullOrEmpty, Trim, Len, Substring, Upper, Lower, Concat, Ascii, Char, ToStr, Replace, Reverse, Insert, CharIndex, Remove,
    Abs, Sqrt, Round, Floor, Ceiling, Power, Max, Min, Exp, Log, Log10, Sign, ToInt, ToLong, ToFloat, ToDouble, ToDecimal,
    GetDate, GetYear, GetMonth, GetDay, GetHour, GetMinute, GetSecond, GetDayOfWeek, GetDayOfYear, GetTimeOfDay,
    DateDiffDay, DateDiffMonth, DateDiffYear, DateDiffHour, DateDiffMinute, DateDiffSecond, AddDays, AddMonths, AddYears, AddHours, AddMinutes, AddSeconds,
    Today, Now, UtcNow, LocalDateTimeToday, LocalDateTimeNow, StartsWith, EndsWith, Contains, PadLeft, PadRight
}
