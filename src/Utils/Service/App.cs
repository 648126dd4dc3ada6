/*
 * Exposes the directory the application was loaded from, via AppContext.BaseDirectory.
 */
using System;

namespace Utils.Service
{
    public static class App
    {
        public static String ExecutableDir
        {
            get
            {
                return AppContext.BaseDirectory;
            }
        }
    }
}
