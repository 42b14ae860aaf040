/*
 * Starts the ObbeLio executable as a child process, writes JSON-RPC lines to its standard input
 * and splits its output into one answer per line. The folder it searches is passed through an
 * environment variable. The test gives it an empty folder and expects exactly one reply to each of
 * three requests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Evvilin.Tests.ObbeLio
{
    public class BridgeStdioTests
    {
        // Runs the built ObbeLio.exe (under mono when the tests run on Mono) with its stdin fed the given lines.
        internal static string[] Run(string carpeta, params string[] lines)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObbeLio.exe");
            // Mono defines the Mono.Runtime type; on Mono the assembly is launched through the
            // mono host, with its quoted path as the argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["EVVILIN_MCP_CARPETA"] = carpeta;
            using (var p = Process.Start(psi))
            {
                // Standard error is read asynchronously so the child cannot stall on a full error
                // pipe while the test waits on standard output.
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                foreach (string l in lines) p.StandardInput.WriteLine(l);
                // Closing stdin signals end of input, and the bridge has to exit for ReadToEnd to
                // return. Reading all output before WaitForExit keeps the two processes from
                // waiting on each other.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void WithNoInstanceTheBridgeAnswersInitializeToolsListAndBadJson()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "obbelio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            string[] answers = Run(carpeta,
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\"}}",
                "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
                "not json");

            Assert.Equal(3, answers.Length);
            Assert.Contains(answers, a => a.StartsWith("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"protocolVersion\":\"2024-11-05\"") && a.Contains("\"serverInfo\""));
            Assert.Contains("{\"jsonrpc\":\"2.0\",\"id\":2,\"result\":{\"tools\":[]}}", answers);
            // -32700 is the JSON-RPC parse error code, and the id is null because no id could be
            // read from the line.
            Assert.Contains("{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32700,\"message\":\"JSON inválido.\"}}", answers);
        }
    }
}
