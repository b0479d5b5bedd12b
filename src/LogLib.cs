using System;

namespace LogLib
{
    /// <summary>
    /// The transcoder's log callback: level, module name and message as NUL-terminated ANSI strings.
    /// </summary>
    public unsafe delegate void Dele_OnTCLog(UInt32 level, sbyte* moduleName, sbyte* logMessage);

    public static class LogManager
    {
        public static void TCOutputDebugString(string message)
        {
            Console.WriteLine(message);
        }

        public static void TCOutputDebugString(int level, string moduleName, string message)
        {
            Console.WriteLine("[" + level + "] " + moduleName + message);
        }
    }
}
