/*
 * Computes the difference between two dates in a chosen unit. The result is always dateTwo minus
 * dateOne, so it is negative when dateTwo is earlier. Time-based units truncate a TimeSpan toward
 * zero. Month, quarter and year compare calendar fields and ignore days and times.
 */
using System;
using System.Web;

namespace BIWeb7.CustomHelpers
{
    public static class DateHelper
    {
        public enum DateInterval
        {
            Day,
            DayOfYear,
            Hour,
            Minute,
            Month,
            Quarter,
            Second,
            Weekday,
            WeekOfYear,
            Year
        }

        /// <summary>
        /// Day and DayOfYear both return whole elapsed days. For example, 10:00 on one day to 09:00
        /// two days later is 1.96 days, which truncates to 1.
        /// </summary>
        public static long DateDiff(DateInterval intervalType, DateTime dateOne, DateTime dateTwo)
        {
            switch (intervalType)
            {
                case DateInterval.Day:
                case DateInterval.DayOfYear:
                    System.TimeSpan spanForDays = dateTwo - dateOne;
                    return (long)spanForDays.TotalDays;
                case DateInterval.Hour:
                    System.TimeSpan spanForHours = dateTwo - dateOne;
                    return (long)spanForHours.TotalHours;
                case DateInterval.Minute:
                    System.TimeSpan spanForMinutes = dateTwo - dateOne;
                    return (long)spanForMinutes.TotalMinutes;
                case DateInterval.Month:
                    // Counts month boundaries crossed, not elapsed time: the 31st of one month to
                    // the 1st of the next gives 1, while the 1st to the 31st of the same month
                    // gives 0.
                    return ((dateTwo.Year - dateOne.Year) * 12) + (dateTwo.Month - dateOne.Month);
                case DateInterval.Quarter:
                    // Months 1-3 map to quarter 1, up to months 10-12 for quarter 4. For example,
                    // November of one year (Q4) to February of the next (Q1) gives 4*1 + 1 - 4 =
                    // 1.
                    long dateOneQuarter = (long)System.Math.Ceiling(dateOne.Month / 3.0);
                    long dateTwoQuarter = (long)System.Math.Ceiling(dateTwo.Month / 3.0);
                    return (4 * (dateTwo.Year - dateOne.Year)) + dateTwoQuarter - dateOneQuarter;
                case DateInterval.Second:
                    System.TimeSpan spanForSeconds = dateTwo - dateOne;
                    return (long)spanForSeconds.TotalSeconds;
                case DateInterval.Weekday:
                    System.TimeSpan spanForWeekdays = dateTwo - dateOne;
                    // Returns elapsed whole 7-day spans: a 20-day span gives 20/7 = 2.86, which
                    // truncates to 2.
                    return (long)(spanForWeekdays.TotalDays / 7.0);
                case DateInterval.WeekOfYear:
                    DateTime dateOneModified = dateOne;
                    DateTime dateTwoModified = dateTwo;
                    // Moves both dates back to the start of their week, using the current
                    // culture's first day of week. The span between them then counts week starts
                    // crossed. Each loop steps back at most six days.
                    while (dateTwoModified.DayOfWeek != System.Globalization.DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek)
                        dateTwoModified = dateTwoModified.AddDays(-1);
                    while (dateOneModified.DayOfWeek != System.Globalization.DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek)
                        dateOneModified = dateOneModified.AddDays(-1);
                    System.TimeSpan spanForWeekOfYear = dateTwoModified - dateOneModified;
                    return (long)(spanForWeekOfYear.TotalDays / 7.0);
                case DateInterval.Year:
                    return dateTwo.Year - dateOne.Year;
                default:
                    // Only reached by integer values cast to the enum that match none of its
                    // members.
                    return 0;
            }
        }
    }
}
