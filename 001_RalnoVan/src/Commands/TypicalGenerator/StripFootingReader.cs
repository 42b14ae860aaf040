/*
 * Reads strip footings for their typical sheet and groups them into types. A footing's width is its
 * smaller plan extent and its depth its height (from its box); the lateral offset is the distance,
 * in plan, from the axis of the wall it carries to its centre. Concrete strength comes from an
 * f'c parameter of the footing or its type, else 210 kg/cm²; the bottom cover from its bottom
 * rebar cover, else 75 mm (concrete cast against the ground). Types group footings of the same
 * width and depth (to the mm), ordered by width then depth, labelled CC-1, CC-2 …
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Localization;

namespace RalnoVan.Commands.TypicalGenerator;

public sealed class StripFootingReader
{
    private const double FtToMm = 304.8;
    private readonly Document _doc;
    private readonly ParamResolver _param;

    public StripFootingReader(Document doc)
    {
        _doc = doc;
        _param = new ParamResolver(doc);
    }

    /// <summary>La zapata leída, o null si no tiene caja o medidas.</summary>
    public StripFootingRecord? Leer(Element el)
    {
        BoundingBoxXYZ? bb = el.get_BoundingBox(null!);
        if (bb == null) return null;
        double dx = Math.Abs(bb.Max.X - bb.Min.X), dy = Math.Abs(bb.Max.Y - bb.Min.Y), dz = Math.Abs(bb.Max.Z - bb.Min.Z);
        double ancho = Math.Min(dx, dy);
        if (ancho <= 1e-6 || dz <= 1e-6) return null;
        XYZ centro = (bb.Min + bb.Max) * 0.5;

        double lateral = 0;
        if (el is WallFoundation wf && _doc.GetElement(wf.WallId) is Wall w && w.Location is LocationCurve { Curve: Line eje })
        {
            XYZ o = eje.GetEndPoint(0), d = eje.Direction;
            lateral = (centro.X - o.X) * -d.Y + (centro.Y - o.Y) * d.X;
        }

        double fc = double.TryParse(new string(_param.Valor(el.Id, "f'c", "fc", "Resistencia").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double leido) && leido > 0 ? leido : 210;

        ElementId cubierta = (el.LookupParameter("Rebar Cover - Bottom Face") ?? el.LookupParameter("Recubrimiento de armadura - Cara inferior"))
            ?.AsElementId() ?? ElementId.InvalidElementId;
        double recubrimiento = _doc.GetElement(cubierta) is RebarCoverType rc ? rc.CoverDistance * FtToMm : 75;

        return new StripFootingRecord
        {
            Id = el.Id,
            AnchoMm = Math.Round(ancho * FtToMm),
            PeraltoMm = Math.Round(dz * FtToMm),
            LateralFt = lateral,
            ZCentroFt = centro.Z,
            FcKgCm2 = fc,
            RecubrimientoMm = recubrimiento,
        };
    }

    /// <summary>Tipos por (b x h), de menor a mayor.</summary>
    public static IReadOnlyList<StripFootingType> AgruparTipos(List<StripFootingRecord> leidas)
        => leidas.GroupBy(c => (c.AnchoMm, c.PeraltoMm))
            .OrderBy(g => g.Key.AnchoMm).ThenBy(g => g.Key.PeraltoMm)
            .Select((g, i) => new StripFootingType { Etiqueta = "CC-" + (i + 1), Representante = g.First(), Instancias = g.Count() })
            .ToList();

    /// <summary>Líneas que rotulan el corte de un tipo: sus medidas y, si la tiene, su marca.</summary>
    public static IReadOnlyList<string> Parametros(StripFootingRecord c, ParamResolver colores)
    {
        var lineas = new List<string> { $"b = {Cm(c.AnchoMm)} cm", $"h = {Cm(c.PeraltoMm)} cm" };
        string marca = colores.Valor(c.Id, "Mark", "Marca");
        if (marca.Length > 0) lineas.Add(marca);
        return lineas;
    }

    /// <summary>Columnas del cuadro de cimientos corridos.</summary>
    public static IReadOnlyList<string> Columnas()
        => new[] { Lang.Get("Typ_ColType"), "b x h (cm)", "f'c", Lang.Get("Typ_ColCount"), Lang.Get("Typ_ColMark") };

    /// <summary>Filas del cuadro, una por tipo, en el orden de <see cref="Columnas"/>.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Llenados(IReadOnlyList<StripFootingType> tipos, ParamResolver colores)
        => tipos.Select(t => (IReadOnlyList<string>)new[]
        {
            t.Etiqueta,
            $"{Cm(t.Representante.AnchoMm)} x {Cm(t.Representante.PeraltoMm)}",
            t.Representante.FcKgCm2.ToString("0", CultureInfo.InvariantCulture),
            t.Instancias.ToString(CultureInfo.InvariantCulture),
            colores.Valor(t.Representante.Id, "Mark", "Marca"),
        }).ToList();

    private static string Cm(double mm) => (mm / 10.0).ToString("0.#", CultureInfo.InvariantCulture);
}
