using System;
using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.Log
{
    /// <summary>
    /// Writes log entries to the standard error stream, one line each.
    /// </summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// Prefix that identifies an error code at the start of a message.
        /// </summary>
        public static string ErrorCode(ErrorCodes aCode)
        {
            return $"[E{(int)aCode:0000}] ";
        }

        public static class StaticLogger
        {
            /// <summary>
            /// Writes one entry. Logging never throws, since it is called inside catch blocks.
            /// </summary>
            public static void Log(ErrorLogLevel aLevel, string aName, string aMessage, Exception aException)
            {
                try
                {
                    Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {aLevel} {aName}: {aMessage}{(aException != null ? Environment.NewLine + aException : "")}");
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
