/*
 * Starts networking and prints a green start-up banner.
 */
using System;
using Prime_Server;

namespace Prime_Server
{
    static class General
    {
        public static void InitializeServer()
        {
            ServerTCP.InitializeNetwork();

            WriteColoredLines(new[] {
                "Infinite Server has been started!"
            }, ConsoleColor.Green);
        }

        public static void WriteColoredLines(string[] lines, ConsoleColor color)
        {
            // The colour stays set after return, so later console output keeps it.
            Console.ForegroundColor = color;
            for (int i = 0; i < lines.Length; i++)
            {
                Console.WriteLine(lines[i]);
            }
        }
    }
}
