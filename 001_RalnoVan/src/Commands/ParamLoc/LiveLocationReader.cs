/*
 * A read-only snapshot of a document for the location panel: its levels (by elevation) and grids,
 * and, per element, the card the panel shows. An element's level comes from its own level
 * (Parametro), else from its host's (Anfitrion), else from its elevation: the highest level at or
 * below its point (Elevacion, the lowest level when it lies below them all). Its grids are the
 * nearest grid line in plan (Primario) and the nearest one not parallel to it (Secundario), with
 * their distances in metres. Coordinates are the element's point in the model's internal
 * coordinates, in metres. What the element already carries is read from ParamLocService's level
 * and grid parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.Commands.ParamLoc
{
    public sealed class LiveLocationReader
    {
        private const double FtToM = 0.3048;
        /// <summary>Dos ejes cuyas direcciones difieren menos de ~5° se toman por paralelos.</summary>
        private const double SenoParalelo = 0.087;

        private readonly Document _doc;
        private readonly List<Level> _niveles;
        private readonly List<(string Nombre, XYZ Origen, XYZ Dir)> _ejes;

        public LiveLocationReader(Document doc)
        {
            _doc = doc;
            _niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            _ejes = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .Where(g => g.Curve is Line)
                .Select(g =>
                {
                    var l = (Line)g.Curve;
                    XYZ d = new XYZ(l.Direction.X, l.Direction.Y, 0);
                    return (g.Name, l.GetEndPoint(0), d.GetLength() > 1e-9 ? d.Normalize() : new XYZ(1, 0, 0));
                }).ToList();
            NombresDeNiveles = _niveles.Select(l => l.Name).ToList();
            NombresDeEjes = _ejes.Select(e => e.Nombre).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            var marcables = ParamLocService.ElementosMarcables(doc, null).Select(doc.GetElement).Where(e => e != null).ToList();
            HayUbicacion = marcables.Any(e => Texto(e!.LookupParameter(ParamLocService.ParametroNivel)).Length > 0
                                           || Texto(e!.LookupParameter(ParamLocService.ParametroEje)).Length > 0);
            HayPartidas = marcables.Any(e => e!.LookupParameter(ParamLocService.ParametroPartida) != null);

            AvisosDocumento = new List<AvisoQA>();
            if (_niveles.Count == 0)
                AvisosDocumento.Add(new AvisoQA { Nivel = AvisoNivel.Error, Titulo = Lang.Get("ParamLoc_QaNoLevels"), Detalle = Lang.Get("ParamLoc_QaNoLevelsDetail") });
            if (_ejes.Count == 0)
                AvisosDocumento.Add(new AvisoQA { Nivel = AvisoNivel.Advertencia, Titulo = Lang.Get("ParamLoc_QaNoGrids"), Detalle = Lang.Get("ParamLoc_QaNoGridsDetail") });
        }

        public List<string> NombresDeNiveles { get; }
        public List<string> NombresDeEjes { get; }
        /// <summary>Algún elemento marcable ya lleva nivel o eje escritos.</summary>
        public bool HayUbicacion { get; }
        /// <summary>El documento trae el parámetro de partida (ParamGen).</summary>
        public bool HayPartidas { get; }
        public List<AvisoQA> AvisosDocumento { get; }

        /// <summary>Ficha del elemento; null si el id no resuelve a un elemento.</summary>
        public FichaElemento? LeerFicha(ElementId id)
        {
            Element? el = _doc.GetElement(id);
            if (el == null) return null;
            Element? tipo = _doc.GetElement(el.GetTypeId());
            var ficha = new FichaElemento
            {
                ElementId = el.Id.Value,
                Categoria = el.Category?.Name ?? string.Empty,
                Familia = (tipo as FamilySymbol)?.FamilyName ?? (tipo as ElementType)?.FamilyName ?? string.Empty,
                Tipo = tipo?.Name ?? el.Name,
                Marca = Texto(el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)),
                NivelEscrito = Texto(el.LookupParameter(ParamLocService.ParametroNivel)),
                EjeEscrito = Texto(el.LookupParameter(ParamLocService.ParametroEje)),
                CodigoPartida = Texto(el.LookupParameter(ParamLocService.ParametroPartida)),
            };

            XYZ? punto = Punto(el);
            if (punto != null)
            {
                ficha.TieneCoordenadas = true;
                ficha.Este = punto.X * FtToM;
                ficha.Norte = punto.Y * FtToM;
                ficha.Elevacion = punto.Z * FtToM;
                ficha.Ejes = EjesCercanos(punto);
            }

            (Level? nivel, OrigenNivel origen) = Nivel(el, punto);
            if (nivel != null)
            {
                ficha.Nivel = nivel.Name;
                ficha.NivelOrigen = origen;
                ficha.NivelElevacion = nivel.Elevation * FtToM;
            }

            foreach (Parameter p in el.Parameters)
                ficha.Parametros.Add(new ParametroFicha
                {
                    Nombre = p.Definition?.Name ?? string.Empty,
                    Valor = Texto(p),
                    SoloLectura = p.IsReadOnly,
                });

            if (nivel == null)
                ficha.Avisos.Add(new AvisoQA { Nivel = AvisoNivel.Advertencia, Titulo = Lang.Get("ParamLoc_QaNoLevel"), Detalle = Lang.Get("ParamLoc_QaNoLevelDetail") });
            if (ficha.NivelDifiere || ficha.EjeDifiere)
                ficha.Avisos.Add(new AvisoQA { Nivel = AvisoNivel.Advertencia, Titulo = Lang.Get("ParamLoc_QaDiffers"), Detalle = Lang.Get("ParamLoc_QaDiffersDetail") });
            return ficha;
        }

        /// <summary>Nivel del elemento y de dónde sale.</summary>
        internal (Level? Nivel, OrigenNivel Origen) Nivel(Element el, XYZ? punto)
        {
            if (_doc.GetElement(el.LevelId) is Level propio) return (propio, OrigenNivel.Parametro);
            ElementId hostId = el is Rebar r ? r.GetHostId() : (el as FamilyInstance)?.Host?.Id ?? ElementId.InvalidElementId;
            if (_doc.GetElement(hostId) is Element host && _doc.GetElement(host.LevelId) is Level delHost)
                return (delHost, OrigenNivel.Anfitrion);
            if (punto == null || _niveles.Count == 0) return (null, OrigenNivel.Ninguno);
            Level porCota = _niveles.LastOrDefault(l => l.ProjectElevation <= punto.Z + 1e-6) ?? _niveles[0];
            return (porCota, OrigenNivel.Elevacion);
        }

        /// <summary>Eje más cercano en planta y el más cercano de otra dirección.</summary>
        internal EjesCercanos EjesCercanos(XYZ punto)
        {
            var dist = _ejes.Select(e =>
            {
                XYZ v = new XYZ(punto.X - e.Origen.X, punto.Y - e.Origen.Y, 0);
                return (e.Nombre, e.Dir, D: Math.Abs(v.X * e.Dir.Y - v.Y * e.Dir.X));
            }).OrderBy(e => e.D).ToList();
            var res = new EjesCercanos();
            if (dist.Count == 0) return res;
            var primero = dist[0];
            res.Primario = primero.Nombre;
            res.DistanciaPrimario = primero.D * FtToM;
            foreach (var e in dist.Skip(1))
            {
                if (Math.Abs(e.Dir.X * primero.Dir.Y - e.Dir.Y * primero.Dir.X) < SenoParalelo) continue;
                res.Secundario = e.Nombre;
                res.DistanciaSecundario = e.D * FtToM;
                break;
            }
            return res;
        }

        /// <summary>Punto del elemento: su punto de inserción, el medio de su curva o el centro de su caja.</summary>
        internal static XYZ? Punto(Element el)
        {
            if (el.Location is LocationPoint lp) return lp.Point;
            if (el.Location is LocationCurve lc && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
            BoundingBoxXYZ? bb = el.get_BoundingBox(null!);
            return bb == null ? null : (bb.Min + bb.Max) * 0.5;
        }

        internal static string Texto(Parameter? p)
        {
            if (p == null || !p.HasValue) return string.Empty;
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? string.Empty;
        }
    }
}
