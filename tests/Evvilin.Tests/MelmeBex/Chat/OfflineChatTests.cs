/*
 * Exercises the offline chat pieces: an OfflineCommandProcessor that turns typed Spanish text into
 * a CommandMatch with a command name, type and parsed parameters, and a RateLimiter that refuses
 * requests past per-minute and per-hour caps. Each test builds fresh instances, so no state passes
 * between them. The culture test changes the thread's current culture and restores it in a finally
 * block, so later tests still run under the original culture.
 */
using System;
using System.Globalization;
using MelmeBex.Services.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    public class OfflineChatTests
    {
        [Fact]
        public void OfflineProcessorTurnsATypedRequestIntoItsCommand()
        {
            var procesador = new OfflineCommandProcessor();

            // The text mixes case ("Crear", "Muro"), so the match must not depend on case. The 3
            // in the text comes back as the double 3.0 under the Height key.
            CommandMatch muro = procesador.ProcessCommand("Crear un Muro de 3 metros");
            Assert.True(muro.Matched);
            Assert.Equal("create_wall", muro.CommandName);
            Assert.Equal(RevitCommandType.CreateWall, muro.CommandType);
            Assert.Equal(3.0, muro.Parameters["Height"]);

            Assert.Equal(RevitCommandType.CreateDoor, procesador.ProcessCommand("añadir una puerta").CommandType);
            // Blank input and text with no known command both return null rather than an unmatched
            // CommandMatch, so callers must null-check the result.
            Assert.Null(procesador.ProcessCommand("   "));
            Assert.Null(procesador.ProcessCommand("qué hora es"));
            // Suggestions from FindSimilarCommands carry Matched = false, even when the text names
            // the command this closely.
            Assert.Contains(procesador.FindSimilarCommands("crear un muro"), m => m.CommandName == "create_wall" && !m.Matched);
        }

        [Fact]
        public void OfflineProcessorReadsAPointDecimalAndTheLevelToRenumber()
        {
            var procesador = new OfflineCommandProcessor();
            var cultura = CultureInfo.CurrentCulture;
            try
            {
                // es-ES writes decimals with a comma; under it, the point in "2.5" must still be
                // read as a decimal point, giving 2.5.
                CultureInfo.CurrentCulture = new CultureInfo("es-ES");
                Assert.Equal(2.5, procesador.ProcessCommand("crear muro de 2.5 metros").Parameters["Height"]);
            }
            finally
            {
                // Restoring in finally means a failed assertion cannot leave the changed culture
                // behind for other tests on the thread.
                CultureInfo.CurrentCulture = cultura;
            }

            CommandMatch puertas = procesador.ProcessCommand("renumerar puertas del nivel 2");
            Assert.Equal("renumber_doors", puertas.CommandName);
            // The level comes back as the int 2, not as a double like Height.
            Assert.Equal(2, puertas.Parameters["Level"]);
            // The ?. covers a null result: "remover" must not be read as a move command, whether
            // it matches something else or nothing at all.
            Assert.NotEqual("move_elements", procesador.ProcessCommand("remover muros")?.CommandName);
        }

        [Fact]
        public void RateLimiterRefusesPastThePerMinuteAndHourlyCaps()
        {
            // Two calls pass within the minute and the third is refused. Because the refusal comes
            // right after, the wait is close to a full minute (50–60 s).
            var porMinuto = new RateLimiter(maxRequestsPerHour: 60, maxRequestsPerMinute: 2);
            Assert.True(porMinuto.CanProceed());
            Assert.True(porMinuto.CanProceed());
            Assert.False(porMinuto.CanProceed());
            TimeSpan espera = porMinuto.GetWaitTime();
            Assert.InRange(espera.TotalSeconds, 50, 60);
            // After the refusal, the statistics report zero requests left for the minute.
            Assert.Equal(0, porMinuto.GetStatistics().RemainingRequestsThisMinute);

            // An hourly cap of 1 refuses the second call even though the minute cap of 10 is far
            // off. The wait is then counted in minutes, between 59 and 60.
            var porHora = new RateLimiter(maxRequestsPerHour: 1, maxRequestsPerMinute: 10);
            Assert.True(porHora.CanProceed());
            Assert.False(porHora.CanProceed());
            Assert.InRange(porHora.GetWaitTime().TotalMinutes, 59, 60);
        }
    }
}
