using System;
using System.IO;
using System.Threading;
using Prime_Server;
using Xunit;

namespace Prime_Server.Tests
{
    /// <summary>
    /// Starts the server once for all tests, the way Program.Main does, and keeps what it prints.
    /// </summary>
    public class TestServer
    {
        static readonly StringWriter output = new StringWriter();
        static readonly TextWriter writer = TextWriter.Synchronized(output);

        // What the server printed so far, read under the lock that its writes take.
        public static string Output { get { lock (writer) return output.ToString(); } }

        public TestServer()
        {
            Console.SetOut(writer);
            General.InitializeServer();
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), what);
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<TestServer> { }
}
