/*
 * Starts the server, then blocks until a console line is entered.
 */
using System;

namespace Prime_Server
{
    public class Program
    {
        public static void Main(string[] args)
        {
            General.InitializeServer();
            Console.ReadLine();
        }


    }
}
