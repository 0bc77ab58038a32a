/*
 * Decides whether a time of day falls within a daily window, comparing hours and minutes only.
 */
using System;

namespace RenlaZo
{
    public class WorkTimeChecker
    {
        public static bool IsMatch(DateTime checkTime, DateTime startWorkTime, DateTime endWorkTime)
        {
            int checkTimeInMinutes = checkTime.Hour * 60 + checkTime.Minute;
            int startWorkTimeInMinutes = startWorkTime.Hour * 60 + startWorkTime.Minute;
            int endWorkTimeInMinutes = endWorkTime.Hour * 60 + endWorkTime.Minute;

            // Both bounds are inclusive. When start is after end, the window wraps past midnight:
            // 22:00–06:00 gives 1320 > 360, so 23:30 (1410) matches and 12:00 (720) does not.
            if(startWorkTimeInMinutes <= endWorkTimeInMinutes)
            {
                return checkTimeInMinutes >= startWorkTimeInMinutes && checkTimeInMinutes <= endWorkTimeInMinutes;
            }
            else
            {
                return checkTimeInMinutes <= endWorkTimeInMinutes || checkTimeInMinutes >= startWorkTimeInMinutes;
            }
        }
    }
}
