/*
 * Turns a DateTime into year-month-day, 24-hour-clock text to the second, with no zone conversion.
 */
using System;

namespace GarsaNex.Util;

public static class DateHelper
{
    public static string GetDateString(DateTime time)
    {
        return time.ToString("yyyy-MM-dd HH:mm:ss");
    }
}
