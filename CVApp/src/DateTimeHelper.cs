using System;

namespace CVLicense.Helpers
{
    public static class DateTimeHelper
    {
        public static DateTime UnixTimestampToDateTime(long unixTimestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).LocalDateTime;
        }
    }
}
