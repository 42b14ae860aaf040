/*
 * Keeps one excavation record per study element in Revit extensible storage, using a schema with
 * two string fields: the serialized terrain mesh, and a semicolon-separated key=value text holding
 * the date and the excavator ids. WriteRecord creates the schema on first use and replaces the
 * element's entity, ReadRecord parses it back leniently, and DeleteRecord removes it. Numbers and
 * dates are written and read with invariant culture, so the machine's locale does not change the
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;

namespace Excavation;

public sealed class ExcavationRecord
{
    public TriangleMesh2? Natural { get; set; }
    /// <summary>
    /// This get-only list is filled in place by ReadRecord. An empty list is written as an empty
    /// Excavadores value and reads back empty.
    /// </summary>
    public List<long> Excavadores { get; } = [];
    public DateTime? Fecha { get; set; }
}

/// <summary>
/// Lee y escribe la malla del <see cref="TriangleMesh2"/> en el atributo
/// extensible guardado en cada estudio. Cada estudio guarda su propia copia.
/// </summary>
public static class ExcavationStorage
{
    private const string CampoNatural = "Natural";
    private const string CampoDatos = "Datos";

    private static readonly Guid EsquemaGuid = new("FC16D8F5-7872-4EAA-B20B-8D1DC0ADE23A");

    public static ExcavationRecord? ReadRecord(Element estudio)
    {
        try
        {
            var esquema = Schema.Lookup(EsquemaGuid);
            if (esquema == null) return null;

            var entidad = estudio.GetEntity(esquema);
            if (entidad == null || !entidad.IsValid()) return null;

            string textoNatural = entidad.Get<string>(CampoNatural);
            var natural = TriangleMesh2.Deserialize(textoNatural);
            // A missing or unparseable mesh means there is no record at all, even when the data
            // field is valid.
            if (natural == null) return null;

            var resultado = new ExcavationRecord { Natural = natural };

            string datos = entidad.Get<string>(CampoDatos) ?? string.Empty;
            foreach (string parte in datos.Split(';'))
            {
                int eq = parte.IndexOf('=');
                // Skips pieces with no '=' or an empty key, such as an empty string.
                if (eq <= 0) continue;
                string clave = parte.Substring(0, eq);
                string valor = parte.Substring(eq + 1);
                if (clave == "Fecha"
                    && DateTime.TryParse(valor, CultureInfo.InvariantCulture,
                                         DateTimeStyles.RoundtripKind, out var fecha))
                {
                    resultado.Fecha = fecha;
                }
                else if (clave == "Excavadores")
                {
                    // Ids that fail to parse are dropped silently, so "12,x,30" yields 12 and 30.
                    foreach (string id in valor.Split(','))
                        if (long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v))
                            resultado.Excavadores.Add(v);
                }
            }

            return resultado;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    public static void WriteRecord(Element estudio, ExcavationRecord datos)
    {
        // Without a mesh nothing is written, and any earlier record on the element stays as it
        // was.
        if (datos.Natural == null) return;

        var esquema = ObtenerOEsquema();
        var entidad = new Entity(esquema);
        entidad.Set(CampoNatural, datos.Natural!.Serialize());
        // A missing date is stamped with the current local time in the round-trip "O" format,
        // which ReadRecord parses back with RoundtripKind.
        entidad.Set(CampoDatos, $"Fecha={(datos.Fecha ?? DateTime.Now).ToString("O", CultureInfo.InvariantCulture)};" +
                                $"Excavadores={string.Join(",", datos.Excavadores.Select(x => x.ToString(CultureInfo.InvariantCulture)))}");
        estudio.SetEntity(entidad);
    }

    public static void DeleteRecord(Element estudio)
    {
        var esquema = Schema.Lookup(EsquemaGuid);
        // If the schema is not present in the session, no record can exist, so there is nothing to
        // delete.
        if (esquema != null) estudio.DeleteEntity(esquema);
    }

    private static Schema ObtenerOEsquema()
    {
        var esquema = Schema.Lookup(EsquemaGuid);
        if (esquema != null) return esquema;

        var constructor = new SchemaBuilder(EsquemaGuid);
        constructor.SetSchemaName("EvvilinNaturalEstudio");
        constructor.SetReadAccessLevel(AccessLevel.Public);
        constructor.SetWriteAccessLevel(AccessLevel.Public);
        constructor.AddSimpleField(CampoNatural, typeof(string));
        constructor.AddSimpleField(CampoDatos, typeof(string));
        return constructor.Finish();
    }
}
