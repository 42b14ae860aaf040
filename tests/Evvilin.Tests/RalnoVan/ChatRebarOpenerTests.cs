using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The rebar commands 003's chat opens by name (ChatWindow.InvokeRebarCommand).</summary>
    public class ChatRebarOpenerTests
    {
        [Theory]
        [InlineData("RalnoVan.Commands.GenerateRebar.CmdColumnRebar")]
        [InlineData("RalnoVan.Commands.GenerateRebar.CmdBeamRebar")]
        [InlineData("RalnoVan.Commands.GenerateRebar.CmdWallRebar")]
        [InlineData("RalnoVan.Commands.GenerateRebar.CmdFootingRebar")]
        [InlineData("RalnoVan.Commands.GenerateRebar.CmdSlabRebar")]
        public void The_chat_finds_the_opener_and_it_stops_at_the_licence_check(string typeName)
        {
            _ = typeof(global::RalnoVan.App);
            // Resolved as the chat resolves it: the loaded assembly by name, the type, the static opener.
            var asm = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "RalnoVan");
            var method = asm.GetType(typeName)?.GetMethod("OpenFromUiApp", BindingFlags.Public | BindingFlags.Static);
            Assert.NotNull(method);

            // No document is open: an opener reading it before the licence check would fail on it.
            // The refused licence opens the licence window, which can't load under Mono: the opener
            // ends there and reports it (or, where its own body names a window, Mono can't compile it).
            var args = new object?[] { new UIApplication(new Application()), null };
            string fin;
            try
            {
                Assert.Equal(Result.Failed, method!.Invoke(null, args));
                fin = (string)args[1]!;
            }
            catch (TargetInvocationException ex) { fin = ex.InnerException!.Message; }
            Assert.Contains("PresentationFramework", fin);
        }
    }
}
