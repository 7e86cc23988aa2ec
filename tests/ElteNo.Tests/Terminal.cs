using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ElteNo.Tests
{
    /// <summary>
    /// Plays the terminal: starts the built server, connects as its one client and echoes the
    /// handshake, then sends one message at a time and reads the answer.
    /// </summary>
    sealed class Terminal : IDisposable
    {
        // The server's build folder, beside this project's and in the same configuration.
        private static readonly string ServerDir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "ElteNo.Tests"), Path.Combine("src", "ElteNo"));
        private const string LAST_PROTOCOL_ELEMENT = "eCMD_SET_LED";

        private readonly Process server;
        private readonly TcpClient client = new TcpClient { ReceiveTimeout = 10000 };
        private readonly StreamReader reader;

        public Terminal(bool echoFirstElementWrongly = false)
        {
            server = Process.Start(new ProcessStartInfo("dotnet", "ElteNo.dll") { WorkingDirectory = ServerDir, RedirectStandardOutput = true });
            Assert.Equal("Waiting for a connection...", server.StandardOutput.ReadLine());
            client.Connect("127.0.0.1", 1234);
            reader = new StreamReader(client.GetStream(), Encoding.ASCII);

            string element;
            do
            {
                element = Read();
                Send(echoFirstElementWrongly ? element + "?" : element);
                echoFirstElementWrongly = false;
            } while (element != null && element != LAST_PROTOCOL_ELEMENT);
        }

        public string Read() => reader.ReadLine();

        public void Send(string msg) => client.Client.Send(Encoding.ASCII.GetBytes(msg + "\r\n"));

        public string Ask(string msg)
        {
            Send(msg);
            return Read();
        }

        /// <summary>
        /// Checks that the server closed the connection and ended with exit code 0, and gives
        /// what it printed.
        /// </summary>
        public string AssertEnds()
        {
            Assert.Null(Read());
            Assert.True(server.WaitForExit(10000));
            Assert.Equal(0, server.ExitCode);
            return server.StandardOutput.ReadToEnd();
        }

        public void Exit()
        {
            Send("Exit");
            AssertEnds();
        }

        public void Dispose()
        {
            client.Dispose();
            if (!server.HasExited) server.Kill();
            server.Dispose();
        }
    }
}
