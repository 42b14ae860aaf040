/*
 * Runs the link services through the entry points their windows call, on a Document titled
 * Enlaces. The services covered are CsiExtractor for the ETABS model, SyncEngine with its bridge
 * channel, NavisworksExportService and ClashDetectionService for Navisworks, SectorEjesService for
 * sectors from grids, DwgExportService for CAD export, and CameraNavigator for moving through a 3D
 * view. Elements are placed in feet, and where a service converts, its results are checked in
 * metres at 0.3048 m per foot. Most elements are made through Poner, which adds the element first
 * and then gives it a category and a bounding box.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Evvilin.Bridge;
using MelmeBex.Models.RevitETABS;
using MelmeBex.Services.RevitETABS;
using MelmeBex.Services.RevitNavisworks;
using MelmeBex.Services.Sectorizar;
using MelmeBex.Services.expCAD;
using MelmeBex.Models.expCAD;
using MelmeBex.Helpers.RGNavigator;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Links
{
    /// <summary>One test per link job, on stand-in elements (feet), through the code the windows call.</summary>
    public class LinksJobsTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test starts with its
        /// own empty document.
        /// </summary>
        private readonly Document _doc = new Document { Title = "Enlaces" };

        /// <summary>
        /// Returns the element typed as passed in, so callers can go on setting Location and
        /// parameters.
        /// </summary>
        private T Poner<T>(T e, BuiltInCategory cat, XYZ min, XYZ max) where T : Element
        {
            _doc.Add(e);
            e.Category = new Category { Id = new ElementId(cat), Name = cat.ToString() };
            e.BoundingBox = new BoundingBoxXYZ { Min = min, Max = max };
            return e;
        }

        /// <summary>
        /// Builds a parameter holding an element id, used here for a column's base and top levels.
        /// </summary>
        private static Parameter Param(BuiltInParameter p, ElementId valor)
        {
            var par = new Parameter { Id = new ElementId((long)p) };
            par.Set(valor);
            return par;
        }

        [Fact]
        public void Etabs_model_takes_a_beam_a_storey_column_and_a_bearing_wall_in_metres()
        {
            var n1 = _doc.Add(new Level { Name = "N1", Elevation = 0 });
            // N1 at 0 and N2 at 10 ft bound the storey. The column names them by id through its
            // base and top level parameters.
            var n2 = _doc.Add(new Level { Name = "N2", Elevation = 10 });
            var viga = Poner(new FamilyInstance { Name = "V30x50" }, BuiltInCategory.OST_StructuralFraming, new XYZ(0, -0.5, 9), new XYZ(20, 0.5, 10));
            viga.Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 10), new XYZ(20, 0, 10)));
            var col = Poner(new FamilyInstance { Name = "C40x40" }, BuiltInCategory.OST_StructuralColumns, new XYZ(-1, -1, 0), new XYZ(1, 1, 10));
            col.Location = new LocationPoint(new XYZ(0, 0, 0));
            col.Parameters.Add(Param(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, n1.Id));
            col.Parameters.Add(Param(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, n2.Id));
            // Only the wall marked Bearing is expected as an area. The partition wall without that
            // usage is left out, so there is a single area.
            var muro = Poner(new Wall { Name = "M25", StructuralUsage = StructuralWallUsage.Bearing }, BuiltInCategory.OST_Walls, new XYZ(0, 10, 0), new XYZ(10, 10, 10));
            muro.Location = new LocationCurve(Line.CreateBound(new XYZ(0, 10, 0), new XYZ(10, 10, 0)));
            var tabique = Poner(new Wall { Name = "Tabique" }, BuiltInCategory.OST_Walls, new XYZ(0, 20, 0), new XYZ(10, 20, 10));
            tabique.Location = new LocationCurve(Line.CreateBound(new XYZ(0, 20, 0), new XYZ(10, 20, 0)));

            // Extraer is given a lambda that returns null for every call, and elements that yield
            // no data are dropped by the null filter.
            var datos = CsiExtractor.Recolectar(_doc, CsiExtractor.Categorias)
                .Select(e => CsiExtractor.Extraer(e, _ => null)).Where(d => d != null).ToList();
            // The ids passed to APuente come back unchanged as the model's deleted list; 999
            // matches no element here.
            var modelo = CsiExtractor.APuente(datos, new long[] { 999 });

            Assert.Equal(2, modelo.Frames.Count);
            var barraViga = modelo.Frames.Single(f => f.Id == viga.Id.Value);
            // The beam runs 20 ft along X, so the frame length is 20 × 0.3048 = 6.096 m.
            Assert.Equal(20 * 0.3048, barraViga.X2 - barraViga.X1, 6);
            // The section label checked is RC30x30, not the element's name V30x50.
            Assert.Equal("RC30x30", barraViga.Section);
            var barraCol = modelo.Frames.Single(f => f.Id == col.Id.Value);
            // The column runs from N1 at 0 to N2 at 10 ft, which is 3.048 m.
            Assert.Equal(0, barraCol.Z1, 6);
            Assert.Equal(10 * 0.3048, barraCol.Z2, 6);
            var area = Assert.Single(modelo.Areas);
            Assert.Equal(muro.Id.Value, area.Id);
            Assert.True(area.IsWall);
            // The bearing wall becomes a four-corner polygon.
            Assert.Equal(4, area.X.Length);
            Assert.Equal(new long[] { 999 }, modelo.Deleted);
        }

        [Fact]
        public void Etabs_changes_stay_queued_until_the_bridge_takes_them_and_go_out_batch_after_batch()
        {
            FamilyInstance Viga(double y)
            {
                var v = Poner(new FamilyInstance { Name = "V30x50" }, BuiltInCategory.OST_StructuralFraming, new XYZ(0, y - 0.5, 9), new XYZ(20, y + 0.5, 10));
                v.Location = new LocationCurve(Line.CreateBound(new XYZ(0, y, 10), new XYZ(20, y, 10)));
                return v;
            }
            var vigas = new[] { Viga(0), Viga(10) };
            // With no program connected, the engine hands its batches to the bridge channel.
            var etabs = new ETABSConnectionService(CsiProducto.ETABS);
            var revit = new RevitContext(new UIApplication(new Application()), _doc, CsiProducto.ETABS);
            using var motor = new SyncEngine(new ElementMappingService(revit, etabs), revit, etabs);
            // With one change per batch, the two beams go out as two separate sends, and the 10 ms
            // debounce keeps the wait short.
            motor.Settings.MaxBatchSize = 1;
            motor.Settings.DebounceMs = 10;
            bool caido = true;
            int paquetes = 0;
            // While caido is true the bridge throws, so the first sync fails. Once caido is false,
            // each send is counted with Interlocked, because the engine sends from its own thread
            // while the test polls.
            motor.EnvioPorPuente = m =>
            {
                if (caido) throw new System.IO.IOException("bridge folder not reachable");
                System.Threading.Interlocked.Increment(ref paquetes);
                return true;
            };
            foreach (var v in vigas) motor.EnqueueChange(v.Id.Value, DiffOperation.Add, RevitElementCategory.StructuralBeam);

            // The failed send does not drop the changes; PendingCount still shows both.
            Assert.False(motor.SyncNowAsync().Result.Success);
            Assert.Equal(2, motor.PendingCount);

            caido = false;
            // Start and Reanudar let the engine send on its own. The loop then polls for up to ten
            // seconds until both batches are counted.
            motor.Start();
            motor.Reanudar();
            var plazo = System.DateTime.UtcNow.AddSeconds(10);
            while (System.Threading.Volatile.Read(ref paquetes) < 2 && System.DateTime.UtcNow < plazo) System.Threading.Thread.Sleep(20);
            Assert.Equal(2, paquetes);
            Assert.Equal(0, motor.PendingCount);

            // Closing the link ends Revit work still waiting in its queue instead of leaving the caller hanging.
            var seleccion = revit.SeleccionarAsync(new[] { vigas[0].Id.Value }, false);
            revit.Dispose();
            // Dispose cancels the pending selection task rather than leaving it incomplete.
            Assert.True(seleccion.IsCanceled);
        }

        [Fact]
        public void Navisworks_export_does_not_pass_off_files_of_an_earlier_run_as_new()
        {
            var carpeta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nwexp-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(carpeta);
            try
            {
                // Files with this run's base name and both extensions are placed in the folder
                // beforehand.
                foreach (var ext in new[] { ".nwc", ".ifc" })
                    System.IO.File.WriteAllText(System.IO.Path.Combine(carpeta, "Torre" + ext), "earlier run");

                // The stand-in host's exporters write no file.
                var r = new NavisworksExportService(_doc).Export(carpeta, "Torre", includeLinks: false, exportElementIds: true);

                // With no new files written, the export reports failure instead of taking the
                // earlier files as its result. The earlier .nwc file is still there afterwards.
                Assert.False(r.Success);
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(carpeta, "Torre.nwc")));
            }
            finally { System.IO.Directory.Delete(carpeta, true); }
        }

        [Fact]
        public void Navisworks_clashes_come_back_as_items_of_this_model_and_unknown_ids_are_dropped()
        {
            var a = Poner(new FamilyInstance { Name = "Viga" }, BuiltInCategory.OST_StructuralFraming, new XYZ(-1, -1, -1), new XYZ(1, 1, 1));
            var b = Poner(new FamilyInstance { Name = "Ducto" }, BuiltInCategory.OST_DuctCurves, new XYZ(1, -1, -1), new XYZ(3, 1, 1));
            // Three clashes: a real pair, a clash whose second id matches no element, and the
            // first pair again with A and B swapped and a positive distance.
            var choques = new[]
            {
                new ChoqueNavis { Prueba = "Estr vs MEP", IdA = a.Id.Value, IdB = b.Id.Value, DistanciaM = -0.0123, Estado = "Custom" },
                new ChoqueNavis { Prueba = "Estr vs MEP", IdA = a.Id.Value, IdB = 424242, DistanciaM = -0.5 },
                new ChoqueNavis { Prueba = "Estr vs MEP", IdA = b.Id.Value, IdB = a.Id.Value, DistanciaM = 0.02 },
            };

            var items = new ClashDetectionService(_doc).DesdeNavisworks(choques);

            // The clash with the unknown id is dropped, and the remaining two are numbered 1 and 2
            // in order.
            Assert.Equal(2, items.Count);
            Assert.Equal(new[] { 1, 2 }, items.Select(i => i.Index));
            Assert.Equal(a.Id.Value, items[0].ElementIdA);
            Assert.Equal(b.Id.Value, items[0].ElementIdB);
            // A negative distance is a clash and a positive one a clearance. -0.0123 m shows as
            // "12 mm": rounded to whole millimetres and without its sign.
            Assert.Equal("Choque", items[0].Severity);
            Assert.Equal("12 mm", items[0].Distance);
            Assert.Equal("Custom", items[0].Estado);
            // The boxes span X from -1 to 1 and from 1 to 3, meeting at X = 1. That is also the
            // midpoint of their centres, 0 and 2.
            Assert.Equal(1.0, items[0].CenterPoint.X, 9);
            Assert.Equal("Holgura", items[1].Severity);
        }

        [Fact]
        public void Rooms_get_sectors_from_two_families_of_grids_read_from_the_top_left()
        {
            // The name is set after the grid is added. Grid 1 is drawn from top to bottom,
            // opposite to grid 2.
            Grid Eje(string nombre, XYZ a, XYZ b) { var g = _doc.Add(new Grid { Curve = Line.CreateBound(a, b) }); g.Name = nombre; return g; }
            var ejes = new[]
            {
                Eje("2", new XYZ(20, 0, 0), new XYZ(20, 30, 0)),
                Eje("1", new XYZ(10, 30, 0), new XYZ(10, 0, 0)),
                Eje("A", new XYZ(0, 10, 0), new XYZ(30, 10, 0)),
            };
            // A room given a null point gets no location at all.
            Room Ambiente(XYZ p) { var r = _doc.Add(new Room()); if (p != null) r.Location = new LocationPoint(p); return r; }
            var abajoIzq = Ambiente(new XYZ(5, 5, 0));
            var arribaDer = Ambiente(new XYZ(25, 15, 0));
            var centro = Ambiente(new XYZ(15, 5, 0));
            var sinUbicacion = Ambiente(null);

            // Grids 1 and 2 at x 10 and 20 make three columns, and grid A at y 10 makes two rows,
            // giving six cells numbered from the top row, left to right. The top row is S-1 to S-3
            // and the bottom row is S-4 to S-6. So (5,5) is S-4, (15,5) is S-5 and (25,15) is S-3.
            // The room without a location is counted in SinUbicacion instead of being placed.
            var plan = SectorEjesService.Planificar(_doc, ejes.Select(g => g.Id).ToList(),
                new[] { abajoIzq.Id, arribaDer.Id, centro.Id, sinUbicacion.Id }, "S-", out var error);

            Assert.NotNull(plan);
            Assert.Equal(string.Empty, error);
            Assert.Equal("1, 2", plan.Columnas);
            Assert.Equal("A", plan.Filas);
            Assert.Equal("S-4", plan.Asignacion[abajoIzq.Id]);
            Assert.Equal("S-5", plan.Asignacion[centro.Id]);
            Assert.Equal("S-3", plan.Asignacion[arribaDer.Id]);
            Assert.Equal(1, plan.SinUbicacion);
            // Only sectors that received a room are listed, in order.
            Assert.Equal(new[] { "S-3", "S-4", "S-5" }, plan.Sectores);
        }

        [Fact]
        public void Cad_export_lists_printable_views_and_sheets_and_files_them_by_discipline()
        {
            // Only the structural plan and sheet IE-01 qualify. The template, the view of
            // undefined type and the placeholder sheet are all left out.
            _doc.Add(new View { Name = "Planta", ViewType = ViewType.FloorPlan, Discipline = ViewDiscipline.Structural });
            _doc.Add(new View { Name = "Plantilla", ViewType = ViewType.FloorPlan, IsTemplate = true });
            _doc.Add(new View { Name = "Tabla", ViewType = ViewType.Undefined });
            _doc.Add(new ViewSheet { Name = "Instalaciones", SheetNumber = "IE-01" });
            _doc.Add(new ViewSheet { Name = "Reserva", SheetNumber = "X-00", IsPlaceholder = true });
            var salida = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "expcad-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(salida);
            try
            {
                var items = DwgExportService.ScanExportableItems(_doc);
                var config = new ExportConfiguration { OutputDirectory = salida, Format = ExportFormat.DXF };
                var lote = new DwgExportService(_doc, config).ExportBatch(items);

                // Sheets are named as number and name joined with " - ".
                Assert.Equal(new[] { "Planta", "IE-01 - Instalaciones" }, items.Select(i => i.Name));
                Assert.Equal(DisciplineClassifier.Estructuras, items[0].Discipline);
                Assert.Equal(DisciplineClassifier.Electricas, items[1].Discipline);
                Assert.Equal(salida, lote.OutputDirectory);
                // The host writes the files; the stand-in host writes none, so each item reports the failure.
                Assert.Equal(2, lote.FailedCount);
                Assert.False(lote.Success);
                // The discipline folders are created, Plantas for views and Planos for sheets, so
                // they exist even though every export failed.
                Assert.True(System.IO.Directory.Exists(System.IO.Path.Combine(salida, DisciplineClassifier.Estructuras, "Plantas")));
                Assert.True(System.IO.Directory.Exists(System.IO.Path.Combine(salida, DisciplineClassifier.Electricas, "Planos")));
            }
            finally { System.IO.Directory.Delete(salida, true); }
        }

        [Fact]
        public void Navigator_turns_then_flies_along_the_new_heading_and_writes_the_camera()
        {
            var vista = _doc.Add(new View3D { Name = "Recorrido" });
            // The camera starts at Z 10, looking along +Y with Z as up.
            vista.SetOrientation(new ViewOrientation3D(new XYZ(0, 0, 10), XYZ.BasisZ, XYZ.BasisY));
            var uiApp = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(_doc) { ActiveView = vista } };
            var ajustes = new RGNavigatorSettings();
            // Turning ModoVuelo on is what makes the navigator report the Volar mode.
            ajustes.Navigation.ModoVuelo = true;
            var navegador = new CameraNavigator(uiApp, ajustes);

            // Submit only queues intents, and Execute applies them together. A 90° yaw comes
            // first, then 2 forward and 1 more forward along the new heading, for 3 in all.
            navegador.Submit(new CameraIntent { LookYawDeg = 90, MoveForward = 2 });
            navegador.Submit(new CameraIntent { MoveForward = 1 });
            navegador.Execute(uiApp);

            var camara = vista.GetOrientation();
            Assert.Equal(ModoNavegacion.Volar, navegador.Modo);
            // After the turn, the view looks at right angles to +Y and stays level.
            Assert.Equal(0, camara.ForwardDirection.DotProduct(XYZ.BasisY), 6);
            Assert.Equal(0, camara.ForwardDirection.Z, 6);
            var paso = camara.EyePosition - new XYZ(0, 0, 10);
            // The eye moved 3 / 0.3048 feet, so the 3 units of movement are metres. It moved
            // straight along the new forward direction, and the view is now in perspective.
            Assert.Equal(3 / 0.3048, paso.GetLength(), 6);
            Assert.Equal(1, paso.Normalize().DotProduct(camara.ForwardDirection), 6);
            Assert.True(vista.IsPerspective);
        }
    }
}
