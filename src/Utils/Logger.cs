/*
 * Debug-only console logger; calls to both Log overloads are dropped unless DEBUG is defined.
 */
using System;
using System.Diagnostics;

namespace Utils
{
    public class Logger
    {
        private static DateTime Date;

        [Conditional("DEBUG")]
        public static void Log(string s, params object[] args)
        {
            Console.WriteLine(s, args);

            DateTime dt = DateTime.Now;
            // On the first call of each local day, the stored date is updated and a log file name
            // of the form dd_MM_yy.log is printed.
            if (dt.Date != Date)
            {
                lock (typeof(Logger))
                {
                    Date = dt.Date;

                    string fn = Date.ToString("dd_MM_yy") + ".log";
                    Console.WriteLine(fn);
                }
            }
        }

        [Conditional("DEBUG")]
        public static void Log(object obj)
        {
        }
    }
}
