using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MelmeBex.Services.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    public class ChatModeRouterTests
    {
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
            var red = new ConnectivityChecker(new ConnectivitySettings
            {
                UsePing = false,
                PingHosts = new string[0],
                HttpCheckUrls = new[] { "http://127.0.0.1:" + PuertoLibre() + "/" },
                HttpCheckTimeoutMs = 500,
            });
            var local = new OfflineModeService(new OfflineModeSettings { InferenceServerUrl = "http://127.0.0.1:" + inferencia, MaxRetries = 0 });
            var router = new ChatModeRouter(red, local);
            var modos = new List<string>();
            router.ModeChanged += (s, e) => modos.Add(e.NewMode);

            var resultado = router.ProcessQueryAsync("¿cuántos muros hay?").GetAwaiter().GetResult();

            Assert.True(resultado.IsSuccess, resultado.Error);
            Assert.Equal("Respuesta local", resultado.Value.ResponseText);
            Assert.Equal(new[] { "offline" }, modos);
            Assert.True(servidor.Wait(5000));

            // With the local model gone too, the offline route reports its failure.
            var sinModelo = router.ProcessQueryAsync("¿cuántos muros hay?").GetAwaiter().GetResult();
            Assert.False(sinModelo.IsSuccess);
        }
    }
}
