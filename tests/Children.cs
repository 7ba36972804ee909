using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PetCompanion.Tests
{
    /// <summary>The stand-in services and second clients that tests start as child processes.</summary>
    internal static class Children
    {
        /// <summary>Starts a program built beside the tests (ai-server.dll, relay.dll, example.dll).</summary>
        internal static Process Start(string dll, bool input, params string[] args)
        {
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = input };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string a in args) psi.ArgumentList.Add(a);
            return Process.Start(psi);
        }

        /// <summary>Starts the AI service stand-in on a free 127.0.0.1 port and returns its base URL.</summary>
        internal static string AiServer(out Process p, params string[] options)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            p = Start("ai-server.dll", false, new[] { port.ToString(CultureInfo.InvariantCulture), "--exit-after", "60" }.Concat(options).ToArray());
            Assert.Contains("listening", p.StandardOutput.ReadLine());
            return "http://127.0.0.1:" + port + "/v1";
        }

        internal static void Stop(Process p)
        {
            if (p == null) return;
            try { p.Kill(); p.WaitForExit(2000); } catch (InvalidOperationException) { }
            p.Dispose();
        }
    }
}
