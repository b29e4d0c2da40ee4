/*
 * Static logging entry points; Write forwards its text and arguments unchanged to WriteLine.
 */
using System;

namespace Utils
{
    /*
     * Minimalistic Logger
     */
    

    public class Logger
    {
        public static void WriteLine(string val, params Object[] args)
        {
        }

        public static void Write(string val, params Object[] args)
        {
            WriteLine(val, args);
        }
    }
}
