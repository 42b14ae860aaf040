using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DocumentCache;
using ViewTemplateDefaults;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // The memory-slot job (Utilidades' memory commands): slots live as files beside each document,
    // and stored element keys resolve back to elements of the model.
    public class MemorySlotTests
    {
        private static Document NuevoDocumento() => new Document { Title = "slots-" + Guid.NewGuid().ToString("N") };

        [Fact]
        public void SlotIsSavedLoadedAndDeletedBesideItsDocument()
        {
            var almacen = new DocumentFileStore(NuevoDocumento());

            almacen.Save("planta 1", "contenido");
            Assert.Equal("contenido", almacen.Load("planta 1"));

            Assert.True(SlotNaming.Delete(almacen, "planta 1"));
            Assert.Null(almacen.Load("planta 1"));
            // Deleting a slot that is not there reports false.
            Assert.False(SlotNaming.Delete(almacen, "planta 1"));
        }

        [Fact]
        public void TwoDocumentsKeepSeparateSlots()
        {
            var a = new DocumentFileStore(NuevoDocumento());
            var b = new DocumentFileStore(NuevoDocumento());
            a.Save("1", "de A");
            Assert.Null(b.Load("1"));
            a.DeleteFile("1");
        }

        [Fact]
        public void StoredKeysResolveByUniqueIdFirstThenByNumber()
        {
            var doc = NuevoDocumento();
            var muro = doc.Add(new Element());
            string id = muro.Id.Value.ToString();
            var estado = new Snapshot();
            estado.Sellos.AddRange(new[]
            {
                muro.UniqueId + "|" + id, // found by its UniqueId
                "otro|" + id,             // UniqueId unknown: the stored number finds it
                "otro|0",                 // neither
                "0",                      // not a key at all
            });

            List<ElementId> hallados = DocumentFileStore.ResolveStoredElements(doc, estado, out int perdidos);

            Assert.Equal(2, hallados.Count);
            Assert.All(hallados, h => Assert.Equal(muro.Id.Value, h.Value));
            Assert.Equal(2, perdidos);
        }

        [Fact]
        public void SlotNamesLoseForbiddenCharactersAndAreCut()
        {
            Assert.Equal("a b", SlotNaming.NormalizeName(" a/ b "));
            Assert.Equal(SlotNaming.MaxLargoNombre, SlotNaming.NormalizeName(new string('x', 60)).Length);
        }
    }
}
