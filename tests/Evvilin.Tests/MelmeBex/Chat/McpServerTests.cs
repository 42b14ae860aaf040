/*
 * Starts the MCP server on loopback and talks to it as a client would. Requests are JSON-RPC over
 * HTTP POST, carrying a bearer token read from the server's folder and the session id the server
 * hands back. A second route goes through the ObbeLio bridge. Arrancar points storage at a fresh
 * temporary folder, sets an empty policy source, and prepares and then starts the service. Each
 * test stops the service and clears the policy in finally. Tool calls run inside ConHost, which
 * keeps an external-event loop going over a document with two levels.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Mcp;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // The MCP job: the server started the way App.TryIniciarServidor starts it once the licence
    // check passes (McpService.Preparar, then Iniciar), reached over HTTP on 127.0.0.1 and through
    // ObbeLio; the stand-in host runs the raised external events, as Revit does when idle.
    [Collection("Mcp")]
    public class McpServerTests
    {
        /// <summary>
        /// A single client is shared by every request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Returns the response body, and through the out parameters the status code and any
        /// Mcp-Session-Id header the server sets. The session header is sent only when sesion is
        /// not null.
        /// </summary>
        private static string Post(string cuerpo, string token, string sesion, out HttpStatusCode estado, out string sesionNueva)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + McpService.Puerto + "/mcp")
            {
                Content = new StringContent(cuerpo, Encoding.UTF8, "application/json"),
            };
            // TryAddWithoutValidation adds the header text as given, so a wrong token such as mala
            // still reaches the server and is refused there.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (sesion != null) req.Headers.TryAddWithoutValidation("Mcp-Session-Id", sesion);
            using (var r = Http.SendAsync(req).GetAwaiter().GetResult())
            {
                estado = r.StatusCode;
                sesionNueva = r.Headers.TryGetValues("Mcp-Session-Id", out var v) ? v.First() : null;
                return r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>Runs the job while a host loop runs the raised external events on a stand-in document.</summary>
        private static T ConHost<T>(Func<T> trabajo)
        {
            var doc = new Document { Title = "Proyecto" };
            doc.Add(new Level { Name = "Nivel 1", Elevation = 0 });
            // 3 m converted to feet. Finding Nivel 2 in a reply shows the tool read this document.
            doc.Add(new Level { Name = "Nivel 2", Elevation = 3.0 / 0.3048 });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            using (var fin = new CancellationTokenSource())
            {
                // Raises pending events every 20 ms until cancelled, and is joined in finally even
                // when the job throws.
                var host = Task.Run(() => { while (!fin.IsCancellationRequested) { ExternalEvent.RunPending(app); Thread.Sleep(20); } });
                try { return trabajo(); }
                finally { fin.Cancel(); host.Wait(); }
            }
        }

        private static string Arrancar()
        {
            // A new GUID folder per run keeps the token and instance files of different runs
            // apart.
            string carpeta = Path.Combine(Path.GetTempPath(), "mcp-" + Guid.NewGuid().ToString("N"));
            McpPoliticas.Fuente = _ => null;
            McpStorage.Carpeta = carpeta;
            McpService.Preparar("2024");
            McpService.Iniciar();
            return carpeta;
        }

        [Fact]
        public void ServerListsToolsAndRunsOneOnTheHostThread()
        {
            string carpeta = Arrancar();
            try
            {
                Assert.True(McpService.EstaActivo);
                // Once the server runs, an instance file named after this process id appears under
                // instancias. The bridge test finds the server through that file.
                Assert.True(File.Exists(Path.Combine(carpeta, "instancias", System.Diagnostics.Process.GetCurrentProcess().Id + ".json")));
                // Trim drops any trailing whitespace or newline around the stored token.
                string token = File.ReadAllText(Path.Combine(carpeta, "token.txt")).Trim();

                // A wrong token is refused with 401 before any session exists.
                Post("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", "mala", null, out var sinClave, out _);
                Assert.Equal(HttpStatusCode.Unauthorized, sinClave);

                // initialize with the right token opens a session. The Mcp-Session-Id it returns
                // goes on every later request.
                Post("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"clientInfo\":{\"name\":\"prueba\"}}}", token, null, out var estado, out var sesion);
                Assert.Equal(HttpStatusCode.OK, estado);
                Assert.NotNull(sesion);

                // With no policy blocking anything, the list includes both the level tool and
                // revit_execute_code.
                string lista = Post("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}", token, sesion, out _, out _);
                Assert.Contains("\"revit_list_levels\"", lista);
                Assert.Contains("\"revit_execute_code\"", lista);

                // tools/call runs inside ConHost so the raised external event gets executed. The
                // earlier tools/list was answered with no loop running.
                string llamada = ConHost(() => Post("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"revit_list_levels\",\"arguments\":{}}}", token, sesion, out _, out _));
                Assert.Contains("Nivel 2", llamada);
                Assert.DoesNotContain("\"isError\":true", llamada);

                // A script that throws reports its own exception, and its times are milliseconds.
                string script = ConHost(() => Post("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"revit_execute_code\",\"arguments\":{\"code\":\"throw new InvalidOperationException(\\\"sin muros\\\");\"}}}", token, sesion, out _, out _));
                // The tool output is JSON text inside the first content item of the JSON-RPC
                // result, so it is parsed twice.
                string texto = System.Text.Json.JsonDocument.Parse(script).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString();
                var salida = System.Text.Json.JsonDocument.Parse(texto).RootElement;
                Assert.Contains("InvalidOperationException: sin muros", salida.ToString());
                // A compile time reported in seconds would be a small fraction, so a value of at
                // least 10 indicates milliseconds.
                Assert.True(salida.GetProperty("compile_ms").GetDouble() >= 10, texto);
            }
            finally { McpService.Detener(); McpPoliticas.Fuente = null; }
        }

        [Fact]
        public void ObbeLioForwardsToTheServerFoundThroughItsInstanceFile()
        {
            string carpeta = Arrancar();
            try
            {
                // The helper receives the server folder and three requests in order: initialize,
                // then the tool list, then a tool call. Each call to the level tool needs the
                // event loop, so everything runs inside ConHost.
                string[] respuestas = ConHost(() => global::Evvilin.Tests.ObbeLio.BridgeStdioTests.Run(carpeta,
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"clientInfo\":{\"name\":\"prueba\"}}}",
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
                    "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"revit_list_levels\",\"arguments\":{}}}"));

                // Replies are matched by their id, not by their position in the array.
                Assert.Contains(respuestas, r => r.Contains("\"id\":2") && r.Contains("\"revit_list_levels\""));
                Assert.Contains(respuestas, r => r.Contains("\"id\":3") && r.Contains("Nivel 2"));
            }
            finally { McpService.Detener(); McpPoliticas.Fuente = null; }
            // Once the server is gone the instance record is removed, so the bridge answers alone.
            Assert.False(Directory.EnumerateFiles(Path.Combine(carpeta, "instancias")).Any());
        }
    }
}
