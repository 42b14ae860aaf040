using Autodesk.Revit.DB;
using Finishes;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The room finish job (RoomFinishBuilder): the finish plan is resolved from the chosen types before any room is read.
    public class RoomFinishBuilderTests
    {
        [Fact]
        public void ATypeWithoutUsefulThicknessIsLeftOutAndReported()
        {
            var doc = new Document();
            var tarrajeo = doc.Add(new WallType { Name = "Tarrajeo 1.5", Width = 0.015 / 0.3048 });
            var pintura = doc.Add(new WallType { Name = "Pintura", Width = 0.00005 / 0.3048 });

            var result = new RoomFinishBuilder(doc).Analizar(new FinishParameters
            {
                AplicarTarrajeo = true, TarrajeoTypeId = tarrajeo.Id,
                AplicarPintura = true, PinturaTypeId = pintura.Id,
            });

            // Under a tenth of a millimetre the paint layer is dropped with one error naming its type; the plaster
            // layer is kept, and with no room chosen the run ends with a message and builds nothing.
            var error = Assert.Single(result.Errors);
            Assert.Contains("'Pintura'", error);
            Assert.False(string.IsNullOrEmpty(result.Message));
            Assert.Empty(result.CreatedElementIds);
            Assert.False(result.Success);
        }
    }
}
