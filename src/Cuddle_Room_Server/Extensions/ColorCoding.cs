/*
 * Writes each line to the console in one color, which stays set after the call returns.
 */
using System;

namespace Cuddle_Room_Server.Extensions
{
	public static class ColorCoding
	{
		public static void WriteColoredLines(string[] lines, ConsoleColor color)
		{
			// Set your color.
			Console.ForegroundColor = color;

			// Write your text.
			for (int i = 0; i < lines.Length; i++)
				Console.WriteLine(lines[i]);

		}
	}
}
