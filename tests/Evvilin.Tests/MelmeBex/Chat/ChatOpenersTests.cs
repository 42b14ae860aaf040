using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;
using Finishes;
using MelmeBex.Agent.Interop;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // What the chat reads from the suite: the levels its opener caches from the model, and the
    // command openers it finds by class name (ChatWindow.InvokeExternalCommand).
    public class ChatOpenersTests
    {
        [Fact]
        public void TheLevelCacheHoldsTheDocumentsLevelNamesLowestFirst()
        {
            var doc = new Document();
            doc.Add(new Level { Name = "Azotea", Elevation = 20 });
            doc.Add(new Level { Name = "Sotano", Elevation = -10 });
            doc.Add(new Level { Name = "Planta baja", Elevation = 0 });

            ChatBotContextOptimizer.Instance.UpdateFromDocument(doc);
            Assert.Equal(new[] { "Sotano", "Planta baja", "Azotea" },
                ChatBotContextOptimizer.Instance.GetCachedContextData().Levels.Select(l => l.Name).ToArray());

            ChatBotContextOptimizer.Instance.UpdateFromDocument(null);
            Assert.Null(ChatBotContextOptimizer.Instance.GetCachedContextData());
        }

        // The chat's lookup (ChatWindow.InvokeExternalCommand): the loaded assembly by name, the
        // type, its static opener.
        private static MethodInfo Abridor(string clase) =>
            AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "MelmeBex")
                .GetType(clase)?.GetMethod("OpenFromUiApp", BindingFlags.Public | BindingFlags.Static);

        [Fact]
        public void TheChatFindsTheViewTemplateOpener()
        {
            Assert.NotNull(Abridor("MelmeBex.Commands.ViewTemplates.App"));
        }

        [Theory]
        [InlineData("MelmeBex.Commands.Etiquetar.CmdEtiquetamibeTixs")]
        [InlineData("MelmeBex.Commands.Etiquetar.CmdEtiquetarArquitectura")]
        [InlineData("MelmeBex.Commands.Etiquetar.CmdEtiquetarElectricas")]
        [InlineData("MelmeBex.Commands.Etiquetar.CmdEtiquetarSanitarias")]
        [InlineData("MelmeBex.Commands.HojaUtiles.PushButton")]
        [InlineData("MelmeBex.Commands.DetalleNumero.PushButton")]
        [InlineData("MelmeBex.Commands.ImportarDesdeExcel.PushButton")]
        public void ARibbonOpenerFoundByNameStopsAtItsModulesRefusedLicence(string clase)
        {
            var core = new ServiceCore("MelmeBex");
            TaggingApplication.InitializeFromSuite(core, null, null);
            SheetToolsModule.Configure(core, null, null);
            DetailNumberLauncher.Initialize(core, null, null);
            ExcelImportModule.Configure(core, null, null);
            var doc = new Document();
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var abrir = Abridor(clase);
            Assert.NotNull(abrir);

            // The module's gate refuses and opens its licence portal, a WPF window that cannot
            // load here; past the gate the opener would answer with a result (its window's
            // failure to load is caught there).
            var e = Assert.Throws<TargetInvocationException>(() => abrir.Invoke(null, new object[] { app, null }));
            Assert.True(e.InnerException is FileNotFoundException || e.InnerException is TypeLoadException, e.InnerException.ToString());
        }

        // The Familias panel's block buttons and the MCP panel's settings button.
        [Theory]
        [InlineData("MelmeBex.Commands.Blocks.PushButton")]
        [InlineData("MelmeBex.Commands.Mcp.PushButton")]
        public void ASuiteOpenerFoundByNameStopsAtTheSuitesLicence(string clase)
        {
            var doc = new Document();
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var abrir = Abridor(clase);
            Assert.NotNull(abrir);

            // The suite's gate is MelmeBex.App, whose WPF icon field keeps it from loading here: the
            // opener stops there, before the document and the window (whose failure it would catch).
            var e = Assert.Throws<TargetInvocationException>(() => abrir.Invoke(null, new object[] { app, null }));
            Assert.Contains("MelmeBex.App", e.InnerException.Message);
        }
    }
}
