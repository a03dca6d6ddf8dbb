/*
 * Writes debug lines to the console; level only labels the line and nothing filters on it.
 */
using System;

namespace GALLANIX.MQ.Base
{
    public class NotifierLogger
    {
        public void DebugLvl(string function, int level, string format, params object[] args)
        {
            // Formatting runs only when args are given, so a format with braces but no args prints
            // unchanged.
            Console.WriteLine("{0} [{1}] {2}", function, level, args.Length > 0 ? string.Format(format, args) : format);
        }
    }
}
