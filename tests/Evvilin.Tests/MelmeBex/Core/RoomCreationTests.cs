/*
 * Drives RoomCreationHelpers.CreateRoomsForPlans with a list of edited suggestions and reads the
 * counters it returns. A suggested number that another room already holds is bumped to the next
 * free number, and a suggestion that points at no room counts as failed.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Budgeting;
using MelmeBex.Models.CrearAmbientes;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // Room creation (CrearAmbientesWindow → RoomCreationHelpers): applying the edited list.
    public class RoomCreationTests
    {
        /// <summary>
        /// Builds a room in the rooms category, adds it to the document, then gives it a number so
        /// that later suggestions can collide with it.
        /// </summary>
        private static Room Sala(Document doc, string numero)
        {
            var room = new Room { Category = new Category { Id = new ElementId(BuiltInCategory.OST_Rooms) } };
            doc.Add(room);
            room.Number = numero;
            return room;
        }

        [Fact]
        public void A_number_already_held_by_another_room_moves_to_the_next_free_one()
        {
            var doc = new Document();
            var sala = Sala(doc, "101");
            Sala(doc, "105");
            Sala(doc, "106");
            // Numbers 105 and 106 are both held, so the search goes 105, 106, 107 and lands on
            // 107. The adjusted number and the new name Cocina are counted separately.
            var sugerencia = new AmbientePorCrear { HabitacionId = sala.Id, Numero = "105", Nombre = "Cocina" };

            var r = RoomCreationHelpers.CreateRoomsForPlans(doc, new List<AmbientePorCrear> { sugerencia }, false, null);

            Assert.Equal("107", sala.Number);
            Assert.Equal(1, r.NumerosAjustados);
            Assert.Equal(1, r.Renombrados);
            Assert.Equal(0, r.Fallidos);
        }

        [Fact]
        public void A_suggestion_whose_room_is_gone_counts_as_failed()
        {
            var doc = new Document();
            // No room has this id, so the suggestion is counted as failed and nothing is renamed.
            var sugerencia = new AmbientePorCrear { HabitacionId = new ElementId(99999L), Numero = "1" };

            var r = RoomCreationHelpers.CreateRoomsForPlans(doc, new List<AmbientePorCrear> { sugerencia }, false, null);

            Assert.Equal(1, r.Fallidos);
            Assert.Equal(0, r.Renombrados);
        }
    }
}
