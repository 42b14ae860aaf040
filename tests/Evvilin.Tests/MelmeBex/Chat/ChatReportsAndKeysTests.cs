/*
 * Checks two things the chat keeps or reports. First, the structure discipline's formwork
 * analysis, run through an external event while a polling loop raises it. Second, the key
 * manager's refusal to store a key when it cannot read the key file already there. Lengths are
 * written in metres and multiplied by M before they enter the model. The report has its decimal
 * commas turned into points before checking, so the assertions hold whether the culture writes
 * 3,60 or 3.60.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // What the chat's commands report from a model and keep between sessions: the structural
    // formwork report, run through the external event as the chat runs it, and the stored keys.
    [Collection("Licensing")]
    public class ChatReportsAndKeysTests
    {
        /// <summary>
        /// Feet per metre. For example, 0.30 m × M ≈ 0.984 ft, the internal length stored in the
        /// model.
        /// </summary>
        private const double M = 1 / 0.3048;

        /// <summary>
        /// A named double parameter holding a length given in metres, stored in feet.
        /// </summary>
        private static Parameter Largo(string nombre, double metros)
        {
            var p = new Parameter(nombre, StorageType.Double);
            p.Set(metros * M);
            return p;
        }

        [Fact]
        public void TheFormworkReportMeasuresColumnsAndBeamsSizedByTheirType()
        {
            // Ordinary concrete families keep the section (b, h) on the type, not on the instance.
            var doc = new Document();
            var tipoColumna = new FamilySymbol { Name = "C 30x30" };
            tipoColumna.Parameters.Add(Largo("b", 0.30));
            tipoColumna.Parameters.Add(Largo("h", 0.30));
            var columna = new FamilyInstance { Symbol = tipoColumna, Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) } };
            // The column's height comes from its instance length parameter, 3 m, while its section
            // sits on the type. Its perimeter is 2 × (b + h).
            var alto = new Parameter { Id = new ElementId(BuiltInParameter.INSTANCE_LENGTH_PARAM), StorageType = StorageType.Double };
            alto.Set(3.0 * M);
            columna.Parameters.Add(alto);
            doc.Add(columna);

            var tipoViga = new FamilySymbol { Name = "V 30x50" };
            tipoViga.Parameters.Add(Largo("b", 0.30));
            tipoViga.Parameters.Add(Largo("h", 0.50));
            // The beam has no height parameter: its 6 m length comes from its location line. Its
            // formwork covers two sides and the bottom, 2 × h + b.
            doc.Add(new FamilyInstance
            {
                Symbol = tipoViga,
                StructuralType = StructuralType.Beam,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralFraming) },
                Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(6.0 * M, 0, 0))),
            });

            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();
            var evento = ExternalEvent.Create(handler);
            CommandResult resultado;
            using (var fin = new CancellationTokenSource())
            {
                // Raises pending events every 20 ms until cancelled. It is joined in finally even
                // when the analysis throws.
                var host = Task.Run(() => { while (!fin.IsCancellationRequested) { ExternalEvent.RunPending(app); Thread.Sleep(20); } });
                try { resultado = new StructureDiscipline().ExecuteAnalyzeCommandAsync("ANALYZE_FORMWORK", null, app, evento, handler).GetAwaiter().GetResult(); }
                finally { fin.Cancel(); host.Wait(); }
            }

            Assert.True(resultado.Success, resultado.ErrorMessage);
            // 2 × (0.30 + 0.30) × 3.00 = 3.60 m² of column; (2 × 0.50 + 0.30) × 6.00 = 7.80 m² of beam.
            string informe = resultado.Message.Replace(',', '.');
            Assert.Contains("COLUMNAS:\n • Cantidad: 1\n • Encofrado: 3.60 m²", informe);
            Assert.Contains("VIGAS:\n • Cantidad: 1\n • Encofrado: 7.80 m²", informe);
        }

        [Fact]
        public void AKeyFileThatCannotBeReadIsNotRewrittenWithoutItsKeys()
        {
            var claves = new SecureApiKeyManager();
            // The key file's path under local app data. File.WriteAllText below does not create
            // missing folders.
            string archivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilin", "Chat", "Security", "chat_keys.enc");
            // Another Revit session is halfway through writing the file.
            const string aMedias = "{\"gemini\":\"QUJDRA==\",\"azurespeech_key\":\"RU";
            File.WriteAllText(archivo, aMedias);
            try
            {
                // The file holds truncated JSON, so storing a further key returns false.
                Assert.False(claves.StoreApiKey("azurespeech_region", "westeurope"));
                // The file still holds exactly the text that was written, so the keys it held are
                // not lost.
                Assert.Equal(aMedias, File.ReadAllText(archivo));
            }
            finally
            {
                // Attributes are reset first because File.Delete fails on a read-only file.
                File.SetAttributes(archivo, FileAttributes.Normal);
                File.Delete(archivo);
            }
        }
    }
}
