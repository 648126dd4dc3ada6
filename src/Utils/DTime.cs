/*
 * Formats dates as strings with a caller-chosen separator between the year, month and day parts.
 */
using System;

namespace Utils
{
    public class DTime
    {
        public DateTime Value;

        public DTime(DateTime value)
        {
            Value = value;
        }

        public static String Toyyyy_MM_ddHHmmSS(DTime time, String separator)
        {
            // The escaped colons stay literal colons whatever the culture's time separator is;
            // with separator "/" the result has the shape yyyy/MM/dd HH:mm:ss.
            return time.Value.ToString("yyyy") + separator + time.Value.ToString("MM") + separator + time.Value.ToString("dd HH\\:mm\\:ss");
        }

        public static String ToMMddyy(DateTime time, String separator)
        {
            return time.ToString("MM") + separator + time.ToString("dd") + separator + time.ToString("yy");
        }
    }
}
