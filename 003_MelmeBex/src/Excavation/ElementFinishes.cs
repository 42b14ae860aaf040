/*
 * Decides whether a Revit element is an AU finish and extracts its classification.
 * FindFinishSource probes the element's mark, then its type name, then a template text parameter,
 * and HasFinish reduces the result to yes or no. Category, detail and label each read a template
 * parameter first; category and detail then fall back to a structured instance comment split on a
 * separator. ResolveFinish turns element class, keywords in the normalized type name and the
 * material class into a finish kind and product text, and calls GetFinishCategory only as its last
 * resort. Every member is stateless and only reads the element.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Metrados;
namespace Excavation
{
  /// <summary>
  /// Detección y clasificación de los elementos de acabado del origen Acabados AU.
  /// </summary>
  public static class ElementFinishes
  {
    public const string OrigenAcabados = "Acabados";
    public const string OrigenAcabadosAu = "Acabados AU";
    /// <summary>
    /// Lo que distingue al acabado AU, en los tres sitios donde el origen se lee: prefijo del
    /// tipo, marca y comentario.
    /// </summary>
    private const string PrefijoTipoAu = "AM_";
    private const string PrefijoMarcaAu = "AM-";
    private const string PrefijoComentarioAu = "Acabado · ";
    /// <summary>
    /// ¿El elemento es acabado AU? Prueba por capas: la marca, el nombre del tipo y el
    /// parámetro de la plantilla.
    /// </summary>
    public static bool HasFinish(Element elemento)
    {
      // True whenever any of the three probes in FindFinishSource matched and no exception was
      // raised.
      return FindFinishSource(elemento) is object;
    }
    /// <summary>
    /// Returns the source text of the first probe that matches, or null when none match or when
    /// reading the element throws.
    /// </summary>
    public static string FindFinishSource(Element elemento)
    {
      try
      {
        var parametroMarca = elemento.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        // GetValueOrDefault turns a missing mark parameter or a null mark into false, so such
        // elements fall through to the type check.
        bool marcaAu = (parametroMarca?.AsString()?.StartsWith(StringTable.GetString1235(), StringComparison.Ordinal)).GetValueOrDefault();
        if (marcaAu) return StringTable.GetString1236();
        // The type is null for elements without one, and the null-conditional chain then yields
        // false.
        var tipo = elemento.Document.GetElement(elemento.GetTypeId());
        bool tipoAu = (tipo?.Name?.StartsWith(StringTable.GetString462(), StringComparison.Ordinal)).GetValueOrDefault();

        if (tipoAu) return StringTable.GetString1236();
        // This third probe returns a different source value than the mark and type probes, so
        // callers can tell them apart.
        if (!string.IsNullOrWhiteSpace(GetTextParameter(elemento, StringTable.GetString1237()))) return StringTable.DecodedString259();
      }
      catch (Exception e)
      {Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString1238(), e);}
      // Reached both on no match and after a logged exception, including a null element, so
      // HasFinish returns false rather than throwing.
      return null;
    }

    /// <summary>Nombre del tipo sin su prefijo.</summary>
    public static string GetTypeName(Element elemento)
    {
      // Falls back from the type name to the element name and then to a fixed string, so the
      // result is never null.
      string nombreTipo = elemento.Document.GetElement(elemento.GetTypeId())?.Name ?? elemento.Name ?? StringTable.DecodedString195();
      // Strips the prefix only when it is at the very start, compared ordinally: "prefix" +
      // "Paint" gives "Paint", while "xprefixPaint" stays unchanged.
      return nombreTipo.StartsWith(StringTable.GetString462(), StringComparison.Ordinal) ? nombreTipo.Substring(StringTable.GetString462().Length) : nombreTipo;
    }
    /// <summary>
    /// Categoría del acabado: la declara el parámetro de la plantilla, la tercera parte del
    /// comentario o, si no, el nombre del tipo y la clase del elemento.
    /// </summary>
    public static string GetFinishCategory(Element elemento)
    {
      // Trimming and upper-casing make the comparisons ignore case and surrounding spaces. Several
      // parameter values map to the same category, for example the second and sixth checks.
      string valorParametro = GetTextParameter(elemento, StringTable.GetString1237())?.Trim().ToUpperInvariant();
      if (valorParametro == StringTable.GetString1239()) return StringTable.GetString1246();
      if (valorParametro == StringTable.GetString1240()) return StringTable.GetString1247();
      if (valorParametro == StringTable.GetString1241()) return StringTable.GetString1248();
      if (valorParametro == StringTable.GetString1242()) return StringTable.GetString1249();
      if (valorParametro == StringTable.GetString1243()) return StringTable.GetString1250();
      if (valorParametro == StringTable.GetString1244()) return StringTable.GetString1247();
      if (valorParametro == StringTable.GetString1245()) return StringTable.GetString1248();

      string comentario = GetFinishComment(elemento);
      if (comentario is object)
      {
        // The separator is matched as a whole string. The text before the first colon in the third
        // part is the category, so parts "A", "B", "Wall: 12" give "Wall".
        string[] split = comentario.Split(new string[] {StringTable.GetString442()}, StringSplitOptions.None);
        // With fewer than three parts, or an empty third part, the comment is ignored and
        // classification falls through to the type name.
        if (!(split.Length < 3))
        {
          string categoriaComentario = split[2].Split(':') [0].Trim();
          if (categoriaComentario.Length > 0) return categoriaComentario;
        }
      }

      string nombreTipo = ClasificadorMaterial.Normalizar(GetTypeName(elemento));
      // A name keyword overrides the element class and gives the same result a ceiling gets.
      if (nombreTipo.Contains(StringTable.GetString666()) || nombreTipo.Contains(StringTable.GetString1251())) return StringTable.GetString1248();
      return elemento switch
      {
        Autodesk.Revit.DB.Wall _    => StringTable.GetString1247(),
        Autodesk.Revit.DB.Ceiling _ => StringTable.GetString1248(),
        _                           => StringTable.GetString1246()
      };
    }

    public static string GetFinishDetail(Element elemento)
    {
      string detalle = GetTextParameter(elemento, StringTable.GetString1252());
      if (!string.IsNullOrWhiteSpace(detalle)) return detalle.Trim();
      string comentario = GetFinishComment(elemento);
      if (comentario is null) return null;
      string[] split = comentario.Split(new string[] {StringTable.GetString442()}, StringSplitOptions.None);
      // The detail is the trimmed second part of the comment. It is null when there are fewer than
      // two parts or that part is blank.
      return !(split.Length < 2 || split[1].Trim().Length <= 0) ? split[1].Trim() : null;
    }
    /// <summary>Etiqueta del acabado leída del parámetro de la plantilla.</summary>
    public static string GetFinishLabel(Element elemento)
    {
      string etiqueta = GetTextParameter(elemento, StringTable.GetString1253());
      return string.IsNullOrWhiteSpace(etiqueta) ? null : etiqueta.Trim();
    }
    /// <summary>
    /// Checks run in a fixed order and the first hit wins, so a name containing keywords from two
    /// groups takes the earlier group's result.
    /// </summary>
    public static System.ValueTuple<FinishKind, string> ResolveFinish(Element elemento, ClaseMaterial claseMaterial)
    {
      string normalizedName = ClasificadorMaterial.Normalizar(GetTypeName(elemento));
      // The local function captures normalizedName, and string.Contains compares ordinally.
      bool ContainsAny(string[] claves) => System.Linq.Enumerable.Any(claves, normalizedName.Contains);

      // Ceilings skip every name test and are always plaster.
      if (elemento is Ceiling) return new System.ValueTuple<FinishKind, string>(FinishKind.Tarrajeo, StringTable.GetString1254());
      // DirectShapes get only two keyword tests and default to flooring, so they never reach the
      // material-class switch.
      if (elemento is DirectShape)
      {
        if (ContainsAny(new string[] {StringTable.GetString1255(), StringTable.GetString1256()}))
          return new System.ValueTuple<FinishKind, string>(FinishKind.Tarrajeo, StringTable.GetString1257());
        if (ContainsAny(new string[] {StringTable.GetString1258()}))
          return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1259());
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1260());
      }

      if (ContainsAny(new string[] {StringTable.GetString1261(), StringTable.GetString1262(), StringTable.GetString1263(), StringTable.GetString1264()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Pintura, StringTable.GetString1265());
      if (ContainsAny(new string[] {StringTable.GetString1266(), StringTable.GetString1267(), StringTable.GetString1268(), StringTable.GetString1269()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Pintura, StringTable.GetString1270());
      if (ContainsAny(new string[] {StringTable.GetString1271(), StringTable.GetString1272(), StringTable.GetString1273()})) return new System.ValueTuple<FinishKind, string>(FinishKind.Tarrajeo, StringTable.GetString1274());
      if (ContainsAny(new string[] {StringTable.GetString1258()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1259());
      if (ContainsAny(new string[] {StringTable.GetString1275()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1260());
      if (ContainsAny(new string[] {StringTable.GetString1276()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1277());
      if (ContainsAny(new string[] {StringTable.GetString1278(), StringTable.GetString1279(), StringTable.GetString1280(), StringTable.GetString1281()})) return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1282());
      if (ContainsAny(new string[] {StringTable.GetString1283(), StringTable.GetString1284()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1285());
      if (ContainsAny(new string[] {StringTable.GetString1286(), StringTable.GetString1287(), StringTable.GetString1288(), StringTable.GetString1289()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1290());
      if (ContainsAny(new string[] {StringTable.GetString1291(), StringTable.GetString1292(), StringTable.GetString1293(), StringTable.GetString1294(), StringTable.GetString1295(), StringTable.GetString1296(), StringTable.GetString1297(), StringTable.GetString1298()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Tarrajeo, StringTable.GetString1299());
      if (ContainsAny(new string[] {StringTable.GetString1251(), StringTable.GetString1300(), StringTable.GetString1301(), StringTable.GetString1302()}))
        return new System.ValueTuple<FinishKind, string>(FinishKind.Tarrajeo, StringTable.GetString1254());
      // Used only when no name keyword matched. Material classes other than these three fall
      // through.
      switch (claseMaterial)
      {
      case ClaseMaterial.Pintura:
        return new System.ValueTuple<FinishKind, string>(FinishKind.Pintura, StringTable.GetString1270());
      case ClaseMaterial.Porcelanato:
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1285());
      case ClaseMaterial.Ceramico:
        return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1290());
      }

      // Any other material class that counts as a floor finish gives flooring with the generic
      // category text as its product.
      if (ClasificadorMaterial.EsAcabadoDePiso(claseMaterial)) return new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1246());
      // As a last resort, elements whose category resolves to the default non-wall, non-ceiling
      // value become flooring and all others plaster. A category taken from a comment never equals
      // that value, so it always gives plaster.
      bool esCategoriaPorDefecto = GetFinishCategory(elemento) == StringTable.GetString1246();
      return !esCategoriaPorDefecto ? new System.ValueTuple<FinishKind, string>(FinishKind.Tarrajeo, StringTable.GetString1299()) : new System.ValueTuple<FinishKind, string>(FinishKind.Piso, StringTable.GetString1246());
    }

    private static string GetFinishComment(Element elemento)
    {
      // Only comments that start with the required prefix count. Others return null, so category
      // and detail fall through to their later steps.
      string comentario = elemento.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
      return !(comentario is object && comentario.StartsWith(StringTable.GetString1303(), StringComparison.Ordinal))
        ? null
        : comentario;
    }

    private static string GetTextParameter(Element elemento, string nombre)
    {
      Parameter parametro = elemento.LookupParameter(nombre);
      // Returns null for a missing parameter, one without a value, or one whose storage is not
      // text, so a numeric parameter with the same name is ignored.
      return !(parametro is object) || !parametro.HasValue || !(parametro.StorageType is StorageType.String)
        ? null
        : parametro.AsString();
    }
  }
}
