/*
 * Writes timestamped lines to the console; Trace writes only while Level is above zero, which the
 * default of 100 satisfies.
 */
using System;

namespace Utils
{
    public static class Logger
    {
        public static int Level = 100;

        public static void Log(String msg)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg);
        }

        public static void Trace(String msg)
        {
            if (Level > 0)
                Log(msg);
        }
    }
}
