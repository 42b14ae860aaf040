/*
 * Covers how the chat picks and presents answers. The mode router falls back to its offline
 * service when the connectivity check fails. The quality analyzer flags a misspelling but not
 * ordinary Spanish wording. The chat view model shows an AI reply with its suggestions appended.
 * In the router test, the offline service points at an HttpListener that answers a single request,
 * and the connectivity check points at a free port with nothing listening, so local sockets decide
 * both routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;
using MelmeBex.Services.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    public class ChatModeRouterTests
    {
        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port. The listener is then stopped so
        /// the caller can bind that port again.
        /// </summary>
        private static int PuertoLibre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>A local inference server (the setting's endpoint) answering /infer once.</summary>
        private static Task ServidorLocal(int puerto, string respuesta)
        {
            // The listener starts before the task is returned, so the prefix is already listening
            // when ServidorLocal returns. GetContext then blocks inside the task for one request,
            // after which the listener stops, so a second request finds nothing there.
            var escucha = new HttpListener();
            escucha.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            escucha.Start();
            return Task.Run(() =>
            {
                var ctx = escucha.GetContext();
                byte[] b = Encoding.UTF8.GetBytes(respuesta);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
                escucha.Stop();
            });
        }

        [Fact]
        public void WithoutConnectivityTheRouterChoosesTheOfflineModel()
        {
            int inferencia = PuertoLibre();
            var servidor = ServidorLocal(inferencia, "{\"response\":\"Respuesta local\",\"mode\":\"offline\",\"confidence\":0.9,\"model_name\":\"local\"}");
            // Ping is off with no hosts, and the only HTTP check URL is a second free port with no
            // listener. Every connectivity probe therefore fails within 500 ms, and the offline
            // route is chosen.
            var red = new ConnectivityChecker(new ConnectivitySettings
            {
                UsePing = false,
                PingHosts = new string[0],
                HttpCheckUrls = new[] { "http://127.0.0.1:" + PuertoLibre() + "/" },
                HttpCheckTimeoutMs = 500,
            });
            // Retries are set to 0, which matters for the second query, the one that meets the
            // stopped listener.
            var local = new OfflineModeService(new OfflineModeSettings { InferenceServerUrl = "http://127.0.0.1:" + inferencia, MaxRetries = 0 });
            var router = new ChatModeRouter(red, local);
            var modos = new List<string>();
            // Recording ModeChanged shows the router switched mode once, to offline, during the
            // first query.
            router.ModeChanged += (s, e) => modos.Add(e.NewMode);

            var resultado = router.ProcessQueryAsync("¿cuántos muros hay?").GetAwaiter().GetResult();

            Assert.True(resultado.IsSuccess, resultado.Error);
            Assert.Equal("Respuesta local", resultado.Value.ResponseText);
            Assert.Equal(new[] { "offline" }, modos);
            // The server task ends only after it has served its one response, so waiting up to 5 s
            // confirms the answer came from it.
            Assert.True(servidor.Wait(5000));

            // With the local model gone too, the offline route reports its failure.
            var sinModelo = router.ProcessQueryAsync("¿cuántos muros hay?").GetAwaiter().GetResult();
            Assert.False(sinModelo.IsSuccess);
        }

        [Fact]
        public void ACorrectReplyWithCommonWordsIsNotMarkedForSpelling()
        {
            // The reply quality the intelligent router gives each answer.
            var analisis = new ResponseQualityAnalyzer().AnalyzeResponse("¿cuántos muros hay?",
                "Hay 12 muros en el nivel 1; de hecho, ninguno se halla fuera de la rejilla. ¿Necesitas algo más?", ResponseContext.Information);

            // Both replies are analysed as Information. The first must carry no SpellingIssues
            // violation; the second, with the misspelt Tanbien, must carry one.
            Assert.DoesNotContain(analisis.RuleViolations, v => v.RuleName == "SpellingIssues");
            Assert.Contains(new ResponseQualityAnalyzer().AnalyzeResponse("¿y los pilares?", "Tanbien hay 4 pilares.", ResponseContext.Information)
                .RuleViolations, v => v.RuleName == "SpellingIssues");
        }

        /// <summary>An AI service that answers every message with the given reply.</summary>
        private sealed class ServicioIA : IAIService
        {
            /// <summary>
            /// Set in the initializer. ProcessIntelligentMessageAsync returns this same object
            /// whatever the input.
            /// </summary>
            public AIResponse Respuesta;
            public Dictionary<string, object> GetDatasetTelemetry() => new Dictionary<string, object>();
            public Task<AIResponse> ProcessIntelligentMessageAsync(string input, string context, Dictionary<string, object> metadata) => Task.FromResult(Respuesta);
            public bool IsAIMode => true;
            public void SetMode(bool aiMode) { }
            public string GetCurrentModeDescription() => "";
            public void Dispose() { }
        }

        [Fact]
        public void TheChatShowsTheAIReplyWithItsSuggestions()
        {
            var ia = new ServicioIA { Respuesta = new AIResponse { Message = "Listo", Suggestions = { "crear vistas por nivel", "crear leyendas" } } };
            // The UIApplication wraps a bare Application with no document, which is enough for a
            // reply that only produces text.
            var chat = new ChatWindowViewModel(ia, new UIApplication(new Autodesk.Revit.ApplicationServices.Application()));

            chat.ProcessInputAsync("muros del tercer piso").GetAwaiter().GetResult();

            // The last message is the reply text, a blank line, Suggestions: , then the
            // suggestions joined by | in the order given.
            Assert.Equal("Listo\n\nSuggestions: crear vistas por nivel|crear leyendas", chat.Messages.Last().Text);
        }
    }
}
