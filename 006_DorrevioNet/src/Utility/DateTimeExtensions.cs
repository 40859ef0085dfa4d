using System;

namespace Dorrevio.Net.Utility
{
    public static class DateTimeExtensions
    {
        #region DateTime methods
        /// <summary>
        /// Returns the given Date with Time set at the end of the Day
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static DateTime EndOfDay(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, 999);
        }
        /// <summary>
        /// Returns the given Date with Time set at the start of the Day
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static DateTime StartOfDay(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0);
        }
        #endregion
    }

}
