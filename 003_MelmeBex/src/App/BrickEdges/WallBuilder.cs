/*
 * Builds or reuses a brick wall that encloses the selected family instances, or a placed panel,
 * along a wall axis. BuildWall measures each instance as a box in local along-axis, across-axis
 * and height coordinates in metres, takes the union, and turns it into a centreline and height in
 * feet. Inside one transaction it either finds an equivalent wall and stretches it with
 * SincronizarLocation, or creates one with a type from ObtenerTipo and cuts lattice openings with
 * SincronizarCelosia. It then registers the instance types on the wall and rebuilds the mortar.
 * The caller gets the wall only after a successful commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.SmartBrick;
using Diagnostics2;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    /// <summary>
    /// Crea el muro del Smart-Brick que envuelve los ladrillos (o el paño colocado). El grosor del muro
    /// descuenta a cada lado la profundidad de junta más 1 mm. Si ya existe un muro equivalente se reutiliza
    /// y se ajusta su ubicación y altura; si no, se crea uno nuevo con un tipo de muro de capa única.
    /// </summary>
    public static class WallBuilder
    {
        /// <summary>
        /// Extra clearance in metres, added per side to the joint depth before the wall thickness
        /// is reduced.
        /// </summary>
        internal const double HolguraM = 0.001;
        /// <summary>
        /// Metres-to-feet factor; geometry is measured in metres and converted to the document's
        /// feet.
        /// </summary>
        private const double M2F = 3.280839895013123;

        public sealed class BuildResult
        {
            /// <summary>
            /// Set only after the transaction commits; stays null on every early return or a failed
            /// commit.
            /// </summary>
            public Wall Muro { get; set; }

            /// <summary>
            /// True when an existing wall was found and adjusted rather than created.
            /// </summary>
            public bool Reutilizado { get; set; }

            /// <summary>
            /// Mortar result from RebuildBrickWall, filled before the commit, so it can be set even
            /// when Muro stays null.
            /// </summary>
            public MortarJointBuilder.JointResult Mortero { get; set; }
        }

        /// <summary>
        /// Returns an empty BuildResult when the axis is vertical, no box is found, or the box is
        /// under 5 cm long or tall. Returns it with Muro set after committing one transaction that
        /// finds or creates the wall, registers types and rebuilds mortar.
        /// </summary>
        public static BuildResult BuildWall(Document doc, WallAxis eje, ICollection<ElementId> huecos, AjusteJunta ajuste, string prefijo, PanoColocado pano = null)
        {
            BuildResult resultado = new BuildResult();
            // Only the horizontal part of the axis direction is used; a purely vertical axis has
            // zero length here and ends the call.
            XYZ direccion = new XYZ(eje.Direction.X, eje.Direction.Y, 0);
            if (direccion.GetLength() < 1e-9)
            {
                return resultado;
            }

            direccion = direccion.Normalize();
            // Left-hand horizontal normal, which is the across-axis (T) direction of the local
            // boxes.
            XYZ perpendicular = new XYZ(-direccion.Y, direccion.X, 0);
            // The axis start is in metres and is converted to feet with Z dropped, so every local
            // coordinate is measured from this plan point.
            XYZ inicio = new XYZ(eje.Start.X * M2F, eje.Start.Y * M2F, 0);

            List<CajaMuro> cajas = new List<CajaMuro>();
            HashSet<ElementId> huecosEvvilin = new HashSet<ElementId>();
            foreach (ElementId id in huecos)
            {
                FamilyInstance hueco = doc.GetElement(id) as FamilyInstance;
                if (hueco == null)
                {
                    continue;
                }

                // An instance with no box still adds its symbol below, so its type is registered
                // on the wall even though it does not size it.
                CajaMuro? caja = MortarJointBuilder.TryGetInstanceBox(hueco, inicio, direccion, perpendicular);
                if (caja != null)
                {
                    cajas.Add(caja.Value);
                }

                huecosEvvilin.Add(hueco.Symbol.Id);
            }

            // Con un paño colocado, la caja del muro es la del paño
            if (pano != null)
            {
                // The panel origin is converted to feet to project it onto the axis, and the
                // result is brought back to metres with 0.3048.
                XYZ relativo = new XYZ(pano.Origen.X * M2F, pano.Origen.Y * M2F, 0) - inicio;
                double sLocal = relativo.DotProduct(direccion) * 0.3048;
                double perpLocal = relativo.DotProduct(perpendicular) * 0.3048;
                // Replaces all instance boxes: the panel starts at its origin along the axis, is
                // centred across it on the origin, and rises from Origen.Z by Alto.
                cajas = new List<CajaMuro> { new CajaMuro(sLocal, sLocal + pano.Ancho, perpLocal - pano.Espesor / 2.0, perpLocal + pano.Espesor / 2.0, pano.Origen.Z, pano.Origen.Z + pano.Alto) };
            }

            if (cajas.Count == 0)
            {
                return resultado;
            }

            // For example, a joint depth of 0.010 m gives 0.011 m per side, so a 0.115 m thick box
            // yields 0.115 - 0.022 = 0.093 m.
            double holgura = ajuste.ProfundidadUsada + HolguraM;
            double s0 = cajas.Min(c => c.MinS);
            double s1 = cajas.Max(c => c.MaxS);
            double perp0 = cajas.Min(c => c.MinT);
            double perp1 = cajas.Max(c => c.MaxT);
            // The base never sits above the axis BaseZ, even when every box starts higher.
            double z0 = Math.Min(eje.BaseZ, cajas.Min(c => c.MinZ));
            double z1 = cajas.Max(c => c.MaxZ);
            double espesor = perp1 - perp0;
            // Clamped to 1 cm so very deep joints never ask for a zero or negative layer.
            double grosor = Math.Max(0.01, espesor - 2.0 * holgura);

            if (s1 - s0 < 0.05 || z1 - z0 < 0.05)
            {
                return resultado;
            }

            double centroPerp = (perp0 + perp1) / 2.0;
            // Both endpoints lie at Z = 0 on the box's across-axis centre plane; heights are
            // passed separately.
            XYZ p0 = inicio + (direccion * (s0 * M2F)) + (perpendicular * (centroPerp * M2F));
            XYZ p1 = inicio + (direccion * (s1 * M2F)) + (perpendicular * (centroPerp * M2F));

            using (Transaction trans = new Transaction(doc, StringTable.GetString646()))
            {
                // Attached before Start so the handler covers every warning raised in this
                // transaction.
                WarningDeleter.Attach(trans);
                trans.Start();

                // Matching uses the full box thickness, not the reduced grosor used for a new
                // type.
                Wall muro = SlopedWallBuilder.FindWall(doc, p0, p1, z0 * M2F, z1 * M2F, espesor * M2F);
                if (muro == null)
                {
                    WallType tipo = ObtenerTipo(doc, grosor, ajuste, prefijo);
                    // The level is looked up only when a type exists; either one missing rolls
                    // back and returns an empty result.
                    Level level = tipo == null ? null : SlopedWallBuilder.FindLevelAt(doc, z0 * M2F);
                    if (tipo == null || level == null)
                    {
                        trans.RollBack();

                        return resultado;
                    }

                    Line eje3d = Line.CreateBound(new XYZ(p0.X, p0.Y, z0 * M2F), new XYZ(p1.X, p1.Y, z0 * M2F));
                    // Height is the box height in feet, and the base offset is the box bottom
                    // relative to the chosen level's elevation.
                    muro = Wall.Create(doc, eje3d, tipo.Id, level.Id, (z1 - z0) * M2F, z0 * M2F - level.Elevation, false, false);
                    try
                    {
                        // Joins are disallowed at both ends separately so a failure at one end is
                        // logged and does not stop the other.
                        WallUtils.DisallowWallJoinAtEnd(muro, 0);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString647(), ex);
                    }

                    try
                    {
                        WallUtils.DisallowWallJoinAtEnd(muro, 1);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString647(), ex);
                    }

                    muro.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(StringTable.GetString648() + prefijo + StringTable.DecodedString180() + MortarJointBuilder.BuildJointName(ajuste, ajuste.ProfundidadUsada).ToLowerInvariant());
                    SlopedWallBuilder.JoinWallElements(doc, muro);
                    // Lattice openings are cut only on a newly created wall; a reused wall gets
                    // RefreshWallOpenings instead.
                    if (pano?.Aparejo.Patron == PatronColocacion.Celosia)
                    {
                        SincronizarCelosia(doc, muro, pano);
                    }
                }
                else
                {
                    resultado.Reutilizado = true;
                    SincronizarLocation(doc, muro, p0, p1, z0 * M2F, z1 * M2F);
                }

                BrickWallManager.AddTypesToWall(muro, huecosEvvilin, ajuste);
                if (resultado.Reutilizado)
                {
                    BrickWallManager.RefreshWallOpenings(doc, muro);
                }

                // Mortar is rebuilt inside the same transaction, after types and openings are in
                // place.
                resultado.Mortero = BrickWallManager.RebuildBrickWall(doc, muro);
                if (trans.Commit() != TransactionStatus.Committed)
                {
                    return resultado;
                }

                resultado.Muro = muro;
            }

            return resultado;
        }

        /// <summary>Alarga la línea de ubicación del muro reutilizado para que cubra los extremos pedidos,
        /// salvo que el muro tenga el perfil editado. Tras regenerar, si la altura pedida sobresale de la caja
        /// del muro, se desliga la restricción superior y se ajustan desfase de base y altura.</summary>
        private static void SincronizarLocation(Document doc, Wall muro, XYZ p0, XYZ p1, double z0, double z1)
        {
            try
            {
                LocationCurve loc = muro.Location as LocationCurve;
                Line actual = loc?.Curve as Line;
                if (actual != null && SketchOSubdivision(muro) == false)
                {
                    XYZ actual0 = actual.GetEndPoint(0);
                    XYZ dir = actual.Direction;
                    double t0 = (p0 - actual0).DotProduct(dir);
                    double t1 = (p1 - actual0).DotProduct(dir);
                    double tMin = Math.Min(0, Math.Min(t0, t1));
                    double tMax = Math.Max(actual.Length, Math.Max(t0, t1));
                    if (tMin < -0.003 || tMax > actual.Length + 0.003)
                    {
                        loc.Curve = Line.CreateBound(actual0 + (dir * tMin), actual0 + (dir * tMax));
                    }
                }

                // Regenerating first makes the bounding box reflect any new location line.
                doc.Regenerate();
                BoundingBoxXYZ bb = muro.get_BoundingBox(null);
                Level nivel = doc.GetElement(muro.LevelId) as Level;
                if (bb == null || nivel == null || SketchOSubdivision(muro))
                {
                    return;
                }

                double zBase = Math.Min(bb.Min.Z, z0);
                double zTop = Math.Max(bb.Max.Z, z1);
                // No height change when the requested base and top already fall within the box,
                // within 0.003 ft.
                if (zBase >= bb.Min.Z - 0.003 && zTop <= bb.Max.Z + 0.003)
                {
                    return;
                }

                // Clearing the top constraint makes the wall unconnected, so the user height below
                // takes effect.
                muro.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(ElementId.InvalidElementId);
                muro.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.Set(zBase - nivel.Elevation);
                muro.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(zTop - zBase);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString649(), ex);
            }
        }

        /// <summary>
        /// True when the wall has a sketch, which makes both location and height edits above be
        /// skipped.
        /// </summary>
        private static bool SketchOSubdivision(Wall muro)
        {
            return muro.SketchId != ElementId.InvalidElementId;
        }

        /// <summary>
        /// The bond anchor is expressed relative to the panel origin along the panel direction and
        /// in height, in metres, and PatronesLadrillo.Colocar returns the hole rectangles in that
        /// frame. Each rectangle's two corners become a wall opening; a failed opening is logged
        /// and the rest are still cut.
        /// </summary>
        private static void SincronizarCelosia(Document doc, Wall muro, PanoColocado pano)
        {
            WallFrame dato = default(WallFrame);
            AparejoGuardado bajo = pano.Aparejo;
            dato.dir = new XYZ(pano.Direccion.X, pano.Direccion.Y, 0).Normalize();
            dato.origen = new XYZ(pano.Origen.X, pano.Origen.Y, pano.Origen.Z) * M2F;
            XYZ relativo = new XYZ(bajo.Ancla.X, bajo.Ancla.Y, bajo.Ancla.Z) * M2F - dato.origen;
            double sLocal = relativo.DotProduct(dato.dir) * 0.3048;
            double zLocal = relativo.Z * 0.3048;
            AparejoPano aparejo = PatronesLadrillo.Colocar(bajo.Patron, bajo.Largo, bajo.Alto, bajo.JuntaH, bajo.JuntaV, pano.Ancho, pano.Alto, sLocal, zLocal);
            // Regenerates so the newly created wall has geometry before openings are cut in it.
            doc.Regenerate();
            foreach ((double, double, double, double) hueco in aparejo.Huecos)
            {
                double s0 = hueco.Item1;
                double z0 = hueco.Item2;
                double s1 = hueco.Item3;
                double z1 = hueco.Item4;
                try
                {
                    doc.Create.NewOpening(muro, PuntoEnPano(s0, z0, ref dato), PuntoEnPano(s1, z1, ref dato));
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString650(), ex);
                }
            }
        }

        /// <summary>
        /// Reuses a type only if its name matches case-insensitively and its width equals the
        /// requested thickness within 1e-6 ft. Otherwise it duplicates the first basic wall type
        /// with a compound structure and gives it one structural layer of mortar material. It
        /// returns null when there is no such template or the duplicate fails.
        /// </summary>
        private static WallType ObtenerTipo(Document doc, double grosor, AjusteJunta ajuste, string prefijo)
        {
            string penalty = MortarJointBuilder.BuildJointName(ajuste, ajuste.ProfundidadUsada).ToLowerInvariant();
            string nombre = LimpiarNombre(string.Format(StringTable.GetString651(), new object[]
            {
                prefijo,
                penalty,
                grosor * 100.0
            }));
            double unidades = grosor * M2F;
            List<WallType> tiposMuro = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
            WallType existente = tiposMuro.FirstOrDefault((WallType t) => string.Equals(t.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (existente != null && Math.Abs(existente.Width - unidades) < 1e-6)
            {
                return existente;
            }

            WallType plantilla = tiposMuro.FirstOrDefault((WallType t) => t.Kind == WallKind.Basic && t.GetCompoundStructure() != null);
            if (plantilla == null)
            {
                return null;
            }

            string unico = nombre;
            // A matching name with the wrong width leads to a new name: the formatted name with
            // suffix 2, then 3, until no type uses it.
            for (int sufijo = 2; tiposMuro.Any((WallType t) => string.Equals(t.Name, unico, StringComparison.OrdinalIgnoreCase)); sufijo++)
            {
                unico = string.Format(StringTable.GetString551(), nombre, sufijo);
            }

            WallType nuevo = plantilla.Duplicate(unico) as WallType;
            if (nuevo == null)
            {
                return null;
            }

            nuevo.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, unidades, MortarJointBuilder.GetOrCreateMortarMaterial(doc)));
            return nuevo;
        }

        /// <summary>
        /// Each listed character is replaced with a hyphen; everything else is kept.
        /// </summary>
        private static string LimpiarNombre(string nombre)
        {
            char[] ilegales = new char[] { '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', ':', '\\' };
            for (int i = 0; i < ilegales.Length; i++)
            {
                char c = ilegales[i];
                nombre = nombre.Replace(c, '-');
            }

            return nombre;
        }

        /// <summary>
        /// The frame origin is in feet, while s and z are metres along the panel direction and
        /// upward, converted here.
        /// </summary>
        private static XYZ PuntoEnPano(double s, double z, ref WallFrame marco)
        {
            return marco.origen + (marco.dir * (s * M2F)) + (XYZ.BasisZ * (z * M2F));
        }

        /// <summary>
        /// Panel frame for lattice openings: origin in feet and a unit horizontal direction.
        /// </summary>
        private struct WallFrame
        {
            public XYZ origen;

            public XYZ dir;
        }
    }
}
