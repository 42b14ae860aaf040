/*
 * Lays out a typical sheet from its input, on the sheet the user chose or a new one (with the
 * chosen title block, the input's number, made unique, and name): the table (a drafting view with
 * the title, columns, one row per type, the quantities and the footer, as text notes) at the top
 * left, then each type's drawings in a row below, each tagged with its lines. The scale is the
 * chosen one, or the largest standard scale at which the biggest type (plus 20 cm) takes no more
 * than 60 mm of paper. Sections are cut across the element at its middle, looking along its axis.
 * The plan view the input names is not made here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RebarPlacement;

namespace RalnoVan.Commands.TypicalGenerator;

public sealed class TypicalSheetBuilder
{
    private const double MmPorFt = 304.8;
    /// <summary>Medida máxima de un corte en papel, en mm.</summary>
    private const double PapelMm = 60;
    private readonly Document _doc;
    private readonly OpcionesDespiece _op;

    public TypicalSheetBuilder(Document doc, OpcionesDespiece opciones)
    {
        _doc = doc;
        _op = opciones;
    }

    /// <summary>Escala 1:n de los cortes.</summary>
    public int Escala(TypicalSheetInput e)
    {
        if (_op.SectionScale > 0) return _op.SectionScale;
        double mayor = Math.Max(e.AnchoMaxMm, e.AltoMaxMm) + 200;
        return EscalasDespiece.EscalasNormalizadas.FirstOrDefault(n => mayor / n <= PapelMm) is int n && n > 0
            ? n : EscalasDespiece.EscalasNormalizadas.Last();
    }

    public ViewSheet Construir(TypicalSheetInput e)
    {
        int escala = Escala(e);
        ViewSheet hoja = _doc.GetElement(_op.TargetSheetId) as ViewSheet ?? NuevaHoja(e);
        ElementId texto = TipoTexto();

        ViewDrafting? cuadro = new DraftingViewFactory(_doc).CreateDraftingView(e.TituloCuadro);
        if (cuadro != null && texto != ElementId.InvalidElementId)
        {
            Cuadro(cuadro, e, texto);
            Viewport.Create(_doc, hoja.Id, cuadro.Id, new XYZ(0.15, 0.55, 0));
        }

        double x = 0.15;
        foreach (SectionGeometry corte in e.Cortes)
        {
            double x0 = x;
            foreach (var dibujo in new[] { corte.Corte, corte.Alzado, corte.Detalle })
            {
                View? v = dibujo?.Invoke(this, escala);
                if (v == null) continue;
                if (Viewport.CanAddViewToSheet(_doc, hoja.Id, v.Id)) Viewport.Create(_doc, hoja.Id, v.Id, new XYZ(x, 0.25, 0));
                x += (corte.AnchoMm + 200) / MmPorFt / escala + 0.05;
            }
            if (texto == ElementId.InvalidElementId) continue;
            for (int i = 0; i < corte.Parametros.Count; i++)
                TextNote.Create(_doc, hoja.Id, new XYZ(x0, 0.12 - i * 0.02, 0), corte.Parametros[i], texto);
        }
        return hoja;
    }

    /// <summary>Corte transversal de un elemento por su centro, mirando a lo largo de su eje.</summary>
    public View? CrearSeccionTransversal(Element? el, string nombre, double anchoFt, double altoFt,
        double lateralFt, double zCentroFt, double margenCm, int escala)
    {
        BoundingBoxXYZ? bb = el?.get_BoundingBox(null!);
        ViewFamilyType? tipo = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.Section);
        if (el == null || bb == null || tipo == null) return null;

        XYZ eje = Eje(el, bb);
        XYZ z = eje.Negate(), y = XYZ.BasisZ, x = y.CrossProduct(z).Normalize();
        XYZ centro = (bb.Min + bb.Max) * 0.5;
        double margen = margenCm / 30.48;
        double medioAncho = anchoFt / 2 + Math.Abs(lateralFt) + margen, medioAlto = altoFt / 2 + margen;

        Transform t = Transform.Identity;
        t.Origin = new XYZ(centro.X, centro.Y, zCentroFt);
        t.BasisX = x;
        t.BasisY = y;
        t.BasisZ = z;
        var caja = new BoundingBoxXYZ { Transform = t, Min = new XYZ(-medioAncho, -medioAlto, -0.5), Max = new XYZ(medioAncho, medioAlto, 0.5) };

        ViewSection v = ViewSection.CreateSection(_doc, tipo.Id, caja);
        try { v.Name = nombre; } catch (Exception ex) { Log.Debug($"TypicalSheetBuilder: nombre '{nombre}': {ex.Message}"); }
        v.Scale = escala;
        v.DetailLevel = ViewDetailLevel.Fine;
        if (_op.ViewTemplateId != ElementId.InvalidElementId) v.ViewTemplateId = _op.ViewTemplateId;
        return v;
    }

    /// <summary>Eje en planta: el del muro que carga, el de su curva, o su lado largo.</summary>
    private XYZ Eje(Element el, BoundingBoxXYZ bb)
    {
        Curve? curva = el is WallFoundation wf && _doc.GetElement(wf.WallId) is Wall w ? (w.Location as LocationCurve)?.Curve
            : (el.Location as LocationCurve)?.Curve;
        if (curva is Line l && Math.Abs(l.Direction.Z) < 0.99) return new XYZ(l.Direction.X, l.Direction.Y, 0).Normalize();
        return Math.Abs(bb.Max.X - bb.Min.X) >= Math.Abs(bb.Max.Y - bb.Min.Y) ? XYZ.BasisX : XYZ.BasisY;
    }

    private ViewSheet NuevaHoja(TypicalSheetInput e)
    {
        ViewSheet hoja = ViewSheet.Create(_doc, _op.TitleBlockTypeId);
        var usados = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => s.Id != hoja.Id).Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
        string numero = e.NumeroLamina;
        for (int i = 2; usados.Contains(numero); i++) numero = e.NumeroLamina + "-" + i;
        hoja.SheetNumber = numero;
        hoja.Name = e.NombreLamina;
        return hoja;
    }

    private ElementId TipoTexto()
        => _op.TextStyleId != ElementId.InvalidElementId ? _op.TextStyleId
            : new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).FirstElementId();

    /// <summary>Cuadro en texto: título, columnas, filas, cantidades y pie, en renglones de 9 mm de papel.</summary>
    private void Cuadro(View vista, TypicalSheetInput e, ElementId texto)
    {
        double renglon = 9 / MmPorFt * vista.Scale, columna = 30 / MmPorFt * vista.Scale, y = 0;
        void Fila(IReadOnlyList<string> celdas)
        {
            for (int i = 0; i < celdas.Count; i++)
                if (!string.IsNullOrEmpty(celdas[i])) TextNote.Create(_doc, vista.Id, new XYZ(i * columna, y, 0), celdas[i], texto);
            y -= renglon;
        }
        Fila(new[] { e.Cotas.Count > 0 ? $"{e.TituloCuadro} ({string.Join(", ", e.Cotas)})" : e.TituloCuadro });
        Fila(e.Columnas);
        foreach (var f in e.Filas) Fila(f);
        y -= renglon;
        foreach (var q in e.Cantidades) Fila(new[] { q.Etiqueta, q.Cantidad.ToString() });
        y -= renglon;
        foreach (string linea in e.Pie) Fila(new[] { linea });
    }
}
