using System;

namespace CustomMrcCompressor
{
    /// <summary>
    /// Writes progress and errors to the console.
    /// </summary>
    public static class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        public static void Error(string message, Exception ex)
        {
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] FEHLER: {message}: {ex}");
        }
    }
}
