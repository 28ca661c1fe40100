using System;
using System.Globalization;

namespace TaasWebServiceClient
{
    /// <summary>
    /// Small helpers of the upload client.
    /// </summary>
    public static class GenericHelper
    {
        /// <summary>
        /// Gets this machine's time zone as its offset from UTC in whole minutes at this moment
        /// (daylight saving included), such as "60" or "-300": the "tz" that the upload site reads.
        /// </summary>
        /// <returns>The offset in minutes, invariant digits with a leading '-' when west of UTC.</returns>
        public static string GetTimeZone()
        {
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            return ((int)Math.Round(offset.TotalMinutes)).ToString(CultureInfo.InvariantCulture);
        }
    }
}
