using System;
using Dorbelia.Translations;
using Dorbelia.Utils.Extensions;

namespace Dorbelia.Utils.Extensions
{
    public static class DateExtension
    {
        /// <summary>
        /// Units defined in HOURS
        /// </summary>
        public static readonly int ESCALATION_SPAN = 4;

        /// <summary>
        /// ESCALATION_SPAN_DAYS defined in DAYS
        /// Eg. => ESCALATION_SPAN_DAYS = 3 => days 3
        /// </summary>
        public static readonly int ESCALATION_SPAN_DAYS = 3;

        /// <summary>
        /// Complaint can be escalated based on the defined ESCALATION_SPAN. By default 4 Hours
        /// </summary>
        /// <param name="date">Date when ticket was created</param>
        /// <returns>true if escalation can happen</returns>
        public static bool CanEscalate(this DateTime date)
        {
            // Passes local now, which the overload converts to UTC, so date must already be UTC.
            var now = DateTime.Now;
            return CanEscalate(date, now);
        }

        /// <summary>
        /// Escalation needs at least ESCALATION_SPAN (4) hours since creation. On a Sunday only the
        /// time up to Sunday 00:00 UTC counts. Example: created Saturday 21:00 and now Sunday 03:00
        /// gives 6 hours, but only 3 before midnight, so the result is false.
        /// </summary>
        public static bool CanEscalate(this DateTime UTCdate, DateTime now)
        {
            ////////////////////////////////////////////////
            // we are converting now to Universal timzone
            now = now.ToUniversalTime();
            TimeSpan ts = now.Subtract(UTCdate);
            if (ts.TotalHours < ESCALATION_SPAN)
            {
                return false;
            }


            ///////////////////////////////////////////////
            // If current date is Sunday then escalation time
            // is counted only up to the start of the day.
            if (now.DayOfWeek == DayOfWeek.Sunday)
            {
                now = now.Date;
                return (now.Subtract(UTCdate).TotalHours >= ESCALATION_SPAN);
            }

            return true;
        }

        /// <summary>
        /// Compute business hours. Sundays are off days.
        /// </summary>
        /// <param name="UTCend">Input UTC time by default should be DateTim.Now</param>
        public static TimeSpan ComputeBusinessTimeSpan(this DateTime UTCdate, DateTime UTCend)
        {
            // Spans under 4 hours or over 3 days come back unchanged. Otherwise Sunday time is
            // left out: the rest of the start day, the whole days between, and the part of the end
            // day are added. Example: Saturday 20:00 to Monday 10:00 gives 4 + 0 + 10 = 14 hours.
            TimeSpan ts = UTCend.Subtract(UTCdate);
            // If team hours is less than escaltionspan then there is no need to
            // compute business hours. Returns here to get better performance.
            if (ts.TotalHours < ESCALATION_SPAN || ts.TotalDays > ESCALATION_SPAN_DAYS)
                return ts;

            if (UTCdate.Date.Equals(UTCend.Date))
            {
                // A span within a single Sunday returns TimeSpan.MinValue rather than zero.
                if (UTCdate.DayOfWeek == DayOfWeek.Sunday)
                    return TimeSpan.MinValue;

                return ts;
            }

            TimeSpan tsLocal = new TimeSpan();

            DateTime iterator = UTCdate.Date.AddDays(1);

            if (UTCdate.DayOfWeek != DayOfWeek.Sunday)
            {
                tsLocal = tsLocal.Add(iterator.Subtract(UTCdate));
            }

            while (UTCend.Subtract(iterator) > TimeSpan.FromDays(1))
            {
                if (iterator.DayOfWeek != DayOfWeek.Sunday)
                {
                    tsLocal = tsLocal.Add(TimeSpan.FromDays(1));
                }

                iterator = iterator.AddDays(1);
            }

            if (UTCend.DayOfWeek != DayOfWeek.Sunday)
            {
                tsLocal = tsLocal.Add(UTCend.Subtract(iterator));
            }

            return tsLocal;
        }

        /// <summary>
        /// Generates a relative date to current day. It is not related to time only uses day to day dates. 
        /// At any point it will not shows respective time. 
        /// <para>Today: It will print as Today</para>
        /// <para>Yesterday: It will print as Yesterday</para>
        /// <para>This year: It will print 'Fri 11 May'</para>
        /// <para>Older: It will print 25-12-16 11:00 PM. means going back 25-December 2016 11:00PM</para>
        /// </summary>
        public static string ToRelativeDate(this DateTime date)
        {
            // Compares against DateTime.Today, so date should be in local time. Today and
            // Yesterday are checked before the same-year format. Each AppStrings format receives
            // date as argument 0.
            string fmtString = AppStrings.FMT_Older;
            if (date.Date == DateTime.Today)
            {
                fmtString =  AppStrings.FMT_Today;
            }
            else if(date.Date == DateTime.Today.AddDays(-1))
            {
                fmtString = AppStrings.FMT_Yesterday;
            }
            else if(date.Year == DateTime.Today.Year)
            {
                fmtString = AppStrings.FMT_This_Year;
            }

            return String.Format(fmtString, date);
        }
    }
}
