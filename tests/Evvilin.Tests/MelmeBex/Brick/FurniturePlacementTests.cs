/*
 * Works on an in-memory Document that the tests fill with levels, families, rooms and instances.
 * FurniturePlacer.PlaceRooms takes (RoomRecord, LayoutCandidate) pairs and reports pieces placed,
 * rooms committed and warnings; other tests cover category parsing, symbol matching, deleting
 * stamped pieces by room, and RoomExtractor reading rooms from feet into metres.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Floorplan;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The Syneno furnishing jobs without the window: rooms read from the model, the chosen layout placed in a room,
    // the family resolution behind it, and clearing earlier placements.
    public class FurniturePlacementTests
    {
        /// <summary>
        /// Feet per metre, the inverse of 0.3048.
        /// </summary>
        private const double Pies = 3.280839895013123;

        private static (Document doc, Level nivel) Model()
        {
            var doc = new Document();
            var nivel = doc.Add(new Level { Name = "N1", Elevation = 0 });
            return (doc, nivel);
        }

        // The engine's family of a model, as a rerun finds it already loaded.
        private static FamilySymbol LoadedEngineFamily(Document doc, FurnitureItem modelo)
        {
            // The name is the engine prefix string, then the model key, a space and its measures;
            // the symbol starts inactive so the placement test can see it being activated.
            var familia = doc.Add(new Family { Name = StringTable.LookupString6594() + modelo.Clave + " " + modelo.Medidas });
            return doc.Add(new FamilySymbol { Family = familia, Name = "tipo", IsActive = false });
        }

        private static LayoutCandidate Layout(FurnitureItem modelo, double x, double y, double angulo)
        {
            var layout = new LayoutCandidate();
            // The box is centred on (x, y) with the model's width and depth, turned by angulo
            // radians.
            layout.Piezas.Add(new PlacedPiece { Modelo = modelo, Caja = new OrientedRect(new Vector2D(x, y), modelo.Ancho, modelo.Fondo, angulo) });
            return layout;
        }

        [Fact]
        public void ChosenLayoutIsPlacedInTheRoomAtThePieceCentreAndTurn()
        {
            var (doc, nivel) = Model();
            var tipo = LoadedEngineFamily(doc, FurnitureCatalog.Velador);
            // DesfasePies is already in feet and becomes the insertion Z unchanged.
            var sala = new RoomRecord { Numero = "101", NivelId = nivel.Id, DesfasePies = 0.5 };

            var r = FurniturePlacer.PlaceRooms(doc.Application, doc, new[] { (sala, Layout(FurnitureCatalog.Velador, 2.0, 1.0, System.Math.PI / 2)) }, false);

            // One piece placed, one room committed, no warnings.
            Assert.Equal(1, r.Colocados);
            Assert.Equal(1, r.Ambientes);
            Assert.Empty(r.Avisos);
            // Placing the piece activates the inactive symbol.
            Assert.True(tipo.IsActive);
            var inst = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
            Assert.Same(tipo, inst.Symbol);
            var punto = ((LocationPoint)inst.Location).Point;
            // A builder type is centred on its origin: the insertion point is the piece centre in feet, at the room offset.
            Assert.Equal(2.0 * Pies, punto.X, 6);
            Assert.Equal(1.0 * Pies, punto.Y, 6);
            Assert.Equal(0.5, punto.Z, 6);
            // The piece's π/2 turn becomes the instance rotation.
            Assert.Equal(System.Math.PI / 2, ((LocationPoint)inst.Location).Rotation, 6);
        }

        [Fact]
        public void RoomWithoutLevelIsRolledBackWithAWarning()
        {
            var (doc, _) = Model();
            LoadedEngineFamily(doc, FurnitureCatalog.Velador);
            // The record has no NivelId.
            var sala = new RoomRecord { Numero = "102" };

            var r = FurniturePlacer.PlaceRooms(doc.Application, doc, new[] { (sala, Layout(FurnitureCatalog.Velador, 1, 1, 0)) }, false);

            // Nothing is placed and the room is not counted; the level problem gives exactly one
            // warning.
            Assert.Equal(0, r.Colocados);
            Assert.Equal(0, r.Ambientes);
            Assert.Single(r.Avisos);
        }

        [Fact]
        public void ModelWithoutFamilyOrTemplateIsReportedAndSkipped()
        {
            var (doc, nivel) = Model();
            // With no template path and no matching family loaded, the model's family cannot be
            // found or built.
            doc.Application.FamilyTemplatePath = string.Empty;
            var sala = new RoomRecord { Numero = "103", NivelId = nivel.Id };

            var r = FurniturePlacer.PlaceRooms(doc.Application, doc, new[] { (sala, Layout(FurnitureCatalog.Velador, 1, 1, 0)) }, false);

            Assert.Equal(0, r.Colocados);
            // The room itself commits (nothing to place); the model's failure is one warning.
            Assert.Equal(1, r.Ambientes);
            Assert.Single(r.Avisos);
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements());
        }

        [Fact]
        public void EmptySelectionPlacesNothing()
        {
            var (doc, _) = Model();
            var r = FurniturePlacer.PlaceRooms(doc.Application, doc, new List<(RoomRecord, LayoutCandidate)>(), true);
            // An empty selection gives zero in all three counts.
            Assert.Equal(0, r.Colocados + r.Ambientes + r.Avisos.Count);
        }

        [Fact]
        public void CategoryNamesParseAndUnknownOnesFallBackToFurniture()
        {
            // A defined enum name parses to its category.
            Assert.Equal(BuiltInCategory.OST_Casework, FurnitureFamilyBuilder.ParseBuiltInCategory("OST_Casework"));
            Assert.Equal(BuiltInCategory.OST_Furniture, FurnitureFamilyBuilder.ParseBuiltInCategory("no es categoria"));
            // A numeric string also falls back to furniture.
            Assert.Equal(BuiltInCategory.OST_Furniture, FurnitureFamilyBuilder.ParseBuiltInCategory("123456789"));
            // Null falls back to furniture as well.
            Assert.Equal(BuiltInCategory.OST_Furniture, FurnitureFamilyBuilder.ParseBuiltInCategory(null));
        }

        [Fact]
        public void ShapeWithoutNameKeysMatchesNoTemplateFamily()
        {
            var (doc, _) = Model();
            // A floor lamp has no name keys: even a same-category family of its size is not taken from the template.
            var lampara = FurnitureCatalog.LamparaVelador;
            var familia = doc.Add(new Family { Name = "lampara" });
            doc.Add(new FamilySymbol { Family = familia, Name = "lampara", Category = Category.GetCategory(doc, FurnitureFamilyBuilder.ParseBuiltInCategory(lampara.Categoria)) });
            // The existing family has the lamp's category, yet no symbol is returned.
            Assert.Null(SymbolMatcher.FindSymbol(doc, lampara));
        }

        private static FamilyInstance Stamped(Document doc, string comentario, double x, double y)
        {
            var inst = doc.Add(new FamilyInstance { Location = new LocationPoint(new XYZ(x, y, 0)) });
            // The stamp goes into the instance comments parameter.
            var p = new Parameter("Comments", StorageType.String) { Id = new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) };
            p.Set(comentario);
            inst.Parameters.Add(p);
            return inst;
        }

        [Fact]
        public void ClearingRemovesOnlyStampedPiecesInsideTheRoom()
        {
            var (doc, nivel) = Model();
            // The room's box spans 0 to 10 feet on each axis.
            var room = doc.Add(new Room { Number = "104", LevelId = nivel.Id, BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 10, 10) } });
            // Stamped with room 104 and inside the box.
            var dentro = Stamped(doc, StringTable.LookupString6587() + " 104", 5, 5);
            // Stamped with 105 and outside the box at x = 20.
            var fuera = Stamped(doc, StringTable.LookupString6587() + " 105", 20, 5);
            // A user comment at the same spot as dentro, so the stamp alone decides what is
            // deleted.
            var ajeno = Stamped(doc, "mueble del usuario", 5, 5);

            Assert.True(FurniturePlacer.IsSynenoElement(dentro));
            Assert.False(FurniturePlacer.IsSynenoElement(ajeno));
            // Only dentro goes; the call returns the number deleted.
            Assert.Equal(1, FurniturePlacer.DeleteRoomFurniture(doc, new[] { new RoomRecord { RoomId = room.Id } }));
            Assert.Null(doc.GetElement(dentro.Id));
            Assert.NotNull(doc.GetElement(fuera.Id));
            // Without rooms, every stamped piece goes; the user's own stays.
            Assert.Equal(1, FurniturePlacer.DeleteRoomFurniture(doc, (IReadOnlyList<RoomRecord>)null));
            Assert.NotNull(doc.GetElement(ajeno.Id));
        }

        private static Room SquareRoom(Document doc, Level nivel, string numero, double lado)
        {
            var pts = new[] { new XYZ(0, 0, 0), new XYZ(lado, 0, 0), new XYZ(lado, lado, 0), new XYZ(0, lado, 0) };
            var lazo = new List<BoundarySegment>();
            // Four segments close the square, with the index wrapping back to the first corner.
            for (int i = 0; i < 4; i++) lazo.Add(new BoundarySegment(Line.CreateBound(pts[i], pts[(i + 1) % 4])));
            return doc.Add(new Room
            {
                Number = numero, Name = "Dormitorio", LevelId = nivel.Id, Area = lado * lado, Category = Category.GetCategory(doc, BuiltInCategory.OST_Rooms),
                Location = new LocationPoint(new XYZ(lado / 2, lado / 2, 0)), UnboundedHeight = 9.0,
                Boundary = new List<IList<BoundarySegment>> { lazo }
            });
        }

        [Fact]
        public void RoomsAreReadInMetresAndSortedByNumber()
        {
            var (doc, nivel) = Model();
            // "10" is added before "9" so that sorting is what puts them in order.
            SquareRoom(doc, nivel, "10", 10);
            SquareRoom(doc, nivel, "9", 10);

            var rooms = RoomExtractor.ExtractRooms(doc);

            // Natural order: 9 before 10.
            Assert.Equal(new[] { "9", "10" }, rooms.Select(r => r.Numero).ToArray());
            var r0 = rooms[0];
            Assert.Equal("N1", r0.Nivel);
            // 100 ft² × 0.3048² = 9.290304 m².
            Assert.Equal(100 * 0.3048 * 0.3048, r0.Area, 6);
            Assert.Equal(4, r0.Planta.Contorno.Count);
            // 10 ft = 3.048 m.
            Assert.Equal(3.048, r0.Planta.Contorno.Max(p => p.X), 6);
            // The 9 ft unbounded height becomes 2.7432 m of clear height.
            Assert.Equal(9.0 * 0.3048, r0.Planta.AlturaLibre, 6);
            // A room with no problems gets an empty warning string, not null.
            Assert.Equal(string.Empty, r0.Aviso);
        }

        [Fact]
        public void RoomWithoutAreaIsSkippedAndOneWithoutOutlineIsKeptWithAWarning()
        {
            var (doc, nivel) = Model();
            var sinArea = SquareRoom(doc, nivel, "1", 10);
            // A zero area makes the extractor skip the room.
            sinArea.Area = 0;
            var sinContorno = SquareRoom(doc, nivel, "2", 10);
            // An empty boundary keeps the room with an empty outline and a warning.
            sinContorno.Boundary = new List<IList<BoundarySegment>>();

            var rooms = RoomExtractor.ExtractRooms(doc);

            var r = Assert.Single(rooms);
            Assert.Equal("2", r.Numero);
            Assert.Empty(r.Planta.Contorno);
            Assert.NotEqual(string.Empty, r.Aviso);
        }
    }
}
