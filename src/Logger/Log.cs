/*
 * Console logger in which every method sets Console.ForegroundColor and then writes the message,
 * leaving that colour in effect for any later console output.
 */
using System;

namespace Correction.Logger
{
    // Примитивный логгер
    public static class Log
    {
        /// <summary>
        /// Writes without a line break, so the next output continues on the same line.
        /// </summary>
        public static void InfoNoCr(string message)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(message);
        }

        public static void Info(string message)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message);
        }

        public static void InfoConsole(string message)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message);
        }

        /// <summary>
        /// grayed switches the colour from Green to DarkGray.
        /// </summary>
        public static void Success(string message, bool grayed = false)
        {
            Console.ForegroundColor = grayed ? ConsoleColor.DarkGray : ConsoleColor.Green;
            Console.WriteLine(message);
        }

        /// <summary>
        /// grayed switches the colour from Red to DarkRed.
        /// </summary>
        public static void Error(string message, bool grayed = false)
        {
            Console.ForegroundColor = grayed ? ConsoleColor.DarkRed : ConsoleColor.Red;
            Console.WriteLine(message);
        }
    }
}
