/*
 * Computes metal formwork for one host element: a builder is picked by module, and the faces to
 * cover get regions clipped by the obstacles that touch them. For columns and walls, horizontal
 * bands where framing, foundations, thick or structural floors, or low structural walls meet the
 * host are also removed from vertical faces. Corner handling then trims lateral faces that rest on
 * a bottom face and extends one of each pair of meeting vertical faces so they overlap. Interior
 * corner pieces are inserted once per corner, and panel planning tiles each final region before
 * creation. Obstacles, the run's solids and the set of finished corner keys are state shared
 * across these calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.Encofra.Diseno;
using MelmeBex.Models.EncofraMetal;
using MelmeBex.Models.EncofraModelado;
using Diagnostics2;
namespace MelmeBex.Helpers.EncofraMetal
{
public sealed partial class MotorMetal
{
/// <summary>
/// A wall counts as architectural only when it is non-bearing and its structural-significant flag
/// is not 1; a missing parameter counts as not set, and any failure is logged and yields false.
/// </summary>
private bool EsMuroDeArquitectura(EncofraObstaculo o)
{ try
{ Wall w = ElementoDe(o) as Wall; if (w == null) return false;
return w.StructuralUsage == StructuralWallUsage.NonBearing
&& ((Element)w).get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() != 1; }
catch (System.Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.EsMuroDeArquitectura", ex); return false; } }
private void Encofrar(LinkedElementContext h)
{
// Columns try the circular builder first and fall back to the vertical one when it returns false;
// any unlisted module goes to the inclined builder.
switch (options.Modulo)
{
case ModuloMetal.Columna:
if (!EncofrarColumnaCircular(h)) EncofrarVertical(h);
break;
case ModuloMetal.Zapata:
case ModuloMetal.Muro:
case ModuloMetal.VigaCimentacion:
case ModuloMetal.Sobrecimiento:
EncofrarVertical(h);
break;
case ModuloMetal.Viga:
EncofrarViga(h);
break;
case ModuloMetal.Losa:
EncofrarLosa(h);
break;
default:
EncofrarInclinado(h);
break;
}
}
private List<CaraMetal> Caras(LinkedElementContext h, XYZ direccion, System.Func<CaraMetal, bool> admite)
{
// Every face is clipped by the obstacles with a tolerance of Thickness plus 0.005, and all
// obstacles that touched any face are gathered in one shared set that feeds the band step.
List<CaraMetal> caras = CarasMetal.De(h, direccion).Where(admite).ToList();
HashSet<EncofraObstaculo> tocados = new HashSet<EncofraObstaculo>();
foreach (CaraMetal c in caras)
c.Region = CarasMetal.RegionDe(
    c.Cara, c.Marco, _obst, Thickness + 0.005, tocados) ?? new Region2D();
// In complete mode no bands are cut; otherwise bands come only from obstacles that actually
// touched a face.
List<Solid> huecos = options.Completo ? new List<Solid>() : Bandas(h, tocados);
if (huecos.Count > 0)
foreach (CaraMetal c in caras.Where(x => x.Vertical))
c.Region = CarasMetal.Quitar(
    c.Region, c.Marco, huecos, Thickness + 0.005);
// Contact is copied after all cuts, so the corner trims and overlaps applied later to Region do
// not change it.
foreach (CaraMetal c in caras) c.Contacto = c.Region.Copia();
// Faces under 0.01 m² are dropped only once their regions are final.
List<CaraMetal> r = caras.Where(c => c.AreaM2 >= 0.01).ToList();
return r; }
private List<Solid> Bandas(LinkedElementContext h, IEnumerable<EncofraObstaculo> tocados)
{
List<Solid> salida = new List<Solid>();
// Only column and wall modules get bands; every other module gets an empty list.
if (options.Modulo != ModuloMetal.Columna && options.Modulo != ModuloMetal.Muro) return salida;
BoundingBoxXYZ caja = Caja(h); if (caja == null) return salida;
double zPie = caja.Min.Z, zTope = caja.Max.Z;
List<System.ValueTuple<double, double>> huecos = new List<System.ValueTuple<double, double>>();
foreach (EncofraObstaculo o in tocados)
{
    if (!SeVaciaConElNudo(o)) continue;
    var banda = AlturaJunto(o, caja); double bz0 = banda.Item1, bz1 = banda.Item2;
    if ((bz1 - bz0) > 0.03280839895013123) huecos.Add((bz0, bz1));   // >1 cm
}
if (huecos.Count == 0) return salida;
// Tramos libres = lo contrario, re-medido: TODOS los solapes se funden en los tramos no abarcados
List<System.ValueTuple<double, double>> libres = TramosLibres.Todos(zPie, zTope, huecos, 0.9842519685039368);
// pick pushes the first and last boxes 0.328 beyond the foot and the top, and salida45 widens
// every box by 6.56 on each side in X and Y so it cuts right through the faces.
double pick = 0.32808398950131235, salida45 = 6.561679790026246, zD = zPie - pick;
// The empty span placed above the top lets the loop close the last band, from the end of the last
// free span up past the top. Example with the host from 0 to 10 and one free span (0, 9): the
// cursor starts at -0.328, a box from -0.328 to 0 is cut, then the crown entry cuts a box from 9
// to 10.328.
foreach (var t in libres.Concat(new[] { (zTope + pick, zTope + pick) }))  // + corona
{
double zBajo = t.Item1, zArriba = t.Item2;
// When a free span starts at or below the cursor there is no gap to cut, so the cursor only jumps
// to its end.
if (zBajo - zD <= 1e-6) { zD = zArriba; continue; }
Solid s = CajaSolida(
new XYZ(caja.Min.X - salida45, caja.Min.Y - salida45, zD),
new XYZ(caja.Max.X + salida45, caja.Max.Y + salida45, zBajo));
if (s != null) salida.Add(s);
zD = zArriba;
}
return salida; }
private bool SeVaciaConElNudo(EncofraObstaculo o)
{
// Framing and foundations always qualify. Floors qualify when flagged structural or thicker than
// 0.105 once their thickness is divided by 3.28. Walls qualify when their box is at most 1.2 tall
// and they are bearing or flagged significant. Anything else, or an error, gives false.
Element e = ElementoDe(o); if (e == null || e.Category == null) return false;
try
{
long cat = ModelExtensions.ElementIdToLong(e.Category.Id);
if (cat == (long)BuiltInCategory.OST_StructuralFraming || cat == (long)BuiltInCategory.OST_StructuralFoundation)
return true;
Floor fl = e as Floor;
if (fl != null)
return fl.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1
|| (fl.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0.0) / FT_M > 0.105;
Wall w = e as Wall;
if (w != null)
return (o.Caja.Max.Z - o.Caja.Min.Z) / FT_M <= 1.2
    && (w.StructuralUsage != StructuralWallUsage.NonBearing
    || ((Element)w).get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1);
}
catch (System.Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.SeVaciaConElNudo", ex); }
return false; }
/// <summary>Elemento anfitrión de un obstáculo, sea local o de un modelo enlazado.</summary>
private Element ElementoDe(EncofraObstaculo o)
{
try
{
// A host id wins; otherwise the key is parsed as leading 'L' characters, a link instance id, '_',
// and an element id, so "L12_345" reads element 345 from link 12. Any other shape returns null.
if (o.IdAnfitrion != null) return _doc.GetElement(o.IdAnfitrion);
string[] p = (o.Clave ?? "").TrimStart('L').Split('_');
long linkId, elId;
if (p.Length == 2 && long.TryParse(p[0], out linkId) && long.TryParse(p[1], out elId))
{
RevitLinkInstance li = _doc.GetElement(ElementIdConverter.ToElementId(linkId)) as RevitLinkInstance;
Document ldoc = li == null ? null : li.GetLinkDocument();
return ldoc == null ? null : ldoc.GetElement(ElementIdConverter.ToElementId(elId));
}
}
catch (System.Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.ElementoDe", ex); }
return null; }
private (double, double) AlturaJunto(EncofraObstaculo o, BoundingBoxXYZ caja)
{
// The host box is widened horizontally by this margin but keeps its full height, so the joint
// found is the part of the obstacle lying within reach of the faces.
double holg = (Thickness + 0.01) * FT_M;
try
{
Solid caja3 = CajaSolida(
new XYZ(caja.Min.X - holg, caja.Min.Y - holg, caja.Min.Z),
new XYZ(caja.Max.X + holg, caja.Max.Y + holg, caja.Max.Z));
Solid capa = caja3 == null ? null : BooleanOperationsUtils.ExecuteBooleanOperation(o.Solido, caja3, BooleanOperationsType.Intersect);
BoundingBoxXYZ b = capa != null && capa.Volume > 1e-9 ? EncofraObstaculos.CajaDe(capa) : null;
if (b != null) return (b.Min.Z, b.Max.Z);
}
catch (System.Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.AlturaJunto", ex); }
// The fallback is the overlap of the two boxes' height ranges; when they do not overlap the pair
// is inverted, its length is negative and the 1 cm check in the band step rejects it.
return (System.Math.Max(o.Caja.Min.Z, caja.Min.Z), System.Math.Min(o.Caja.Max.Z, caja.Max.Z));
}
private static Solid CajaSolida(XYZ min, XYZ max)
{
// Any extent under 1e-6 returns null, so every caller must accept a missing solid.
if (max.X - min.X < 1e-6 || max.Y - min.Y < 1e-6 || max.Z - min.Z < 1e-6) return null;
try
{
CurveLoop loop = CurveLoop.Create(new List<Curve>
{
Line.CreateBound(new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z)),
Line.CreateBound(new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z)),
Line.CreateBound(new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z)),
Line.CreateBound(new XYZ(min.X, max.Y, min.Z), new XYZ(min.X, min.Y, min.Z)) });
return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, max.Z - min.Z);
}
catch (System.Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.CajaSolida", ex); return null; }
}
// ------------------------------------------------------------- esquinas
/// <summary>
/// Retira el borde de cada cara lateral que se apoya sobre una cara de fondo
/// el espesor del fondo y después solapa las caras verticales.
/// </summary>
private void AjustarEsquinas(List<CaraMetal> caras, double espesorFondo)
{
if (espesorFondo > 0.0)
foreach (CaraMetal c in caras.Where(x => x.Tipo == EncofraTipoCara.Lateral))
{
try
{
foreach (EdgeArray bucle in c.Cara.Cara.EdgeLoops)
foreach (Edge borde in bucle)
{
// For each edge midpoint, the neighbour searched for is a face whose plane contains that point
// within 0.01 and that is not near-parallel to this face.
XYZ medio = c.Cara.AMundoPunto(borde.Evaluate(0.5));
CaraMetal o = caras.FirstOrDefault(x => x != c
    && System.Math.Abs((medio - x.Marco.Origen).DotProduct(x.Normal)) < 0.01
    && System.Math.Abs(x.Normal.DotProduct(c.Normal)) < 0.95);
if (o == null || o.AreaM2 < 0.01 || o.Tipo != EncofraTipoCara.Fondo) continue;
// The bottom face must lie behind this face's outward normal; otherwise the edge is left as it is.
if ((o.Cara.CentroMundo - medio).DotProduct(c.Normal) >= -0.0001) continue;
c.Region.MoverBordeV(c.Marco.Local(medio).Item2, -espesorFondo);
}
}
catch (System.Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.AjustarEsquinas", ex); }
}
// Overlapping runs even when no bottom trim was applied.
Solapar(caras); }
private void Solapar(List<CaraMetal> caras)
{
List<Solape> sol = new List<Solape>();
List<CaraMetal> vert = caras.Where(c => c.Tipo == EncofraTipoCara.Lateral && c.Vertical && !c.Region.Vacia).ToList();
foreach (CaraMetal c in vert)
foreach (int signo in new[] { -1, 1 })
{
try
{
// Each u end is probed 0.003 inside the region, and edges shorter than 0.1 are skipped.
double uBorde = signo > 0 ? c.Region.UMax : c.Region.UMin;
var rango = Vertical(c.Region, uBorde - signo * 0.003);
double v0 = rango.min, v1 = rango.max;
if (v1 - v0 < 0.1) continue;
XYZ medio = c.Marco.P(uBorde, (v0 + v1) / 2, 0);
// The partner must face along this face's U direction times the sign and have its plane within
// 0.0131 of the edge midpoint.
CaraMetal o = vert.FirstOrDefault(x => x != c
    && x.Normal.DotProduct(c.Marco.U * signo) > 0.99
    && System.Math.Abs((medio - x.Marco.Origen).DotProduct(x.Normal)) < 0.013123359580052492);
// Each pair is recorded only once, whichever face found it first.
if (o == null || sol.Any(s => (s.A == o && s.B == c) || (s.A == c && s.B == o))) continue;
double uRival = o.Marco.Local(medio).U;
// The partner's own matching edge must be its UMax or UMin within 0.006; otherwise the faces only
// touch mid-face and are not overlapped.
int signoRival = System.Math.Abs(uRival - o.Region.UMax) < 0.006 ? 1
    : System.Math.Abs(uRival - o.Region.UMin) < 0.006 ? -1 : 0;
if (signoRival == 0) continue;
double uRId = signoRival > 0 ? o.Region.UMax : o.Region.UMin;
var rangoR = Vertical(o.Region, uRId - signoRival * 0.003);
double rv0 = rangoR.min, rv1 = rangoR.max;
double z0 = System.Math.Max(c.Marco.P(uBorde, v0, 0).Z, o.Marco.P(uRId, rv0, 0).Z);
double z1 = System.Math.Min(c.Marco.P(uBorde, v1, 0).Z, o.Marco.P(uRId, rv1, 0).Z);
// Common heights under 0.328 give no overlap.
if (z1 - z0 < 0.32808398950131235) continue;
// EL QUE PASA POR ENCIMA: regla única del Solape
sol.Add(Pasa(c, o) ? new Solape { A = c, SignoA = signo, UA = uBorde, B = o, Z0 = z0, Z1 = z1 }
                   : new Solape { A = o, SignoA = signoRival, UA = uRId, B = c, Z0 = z0, Z1 = z1 });
}
catch (System.Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.Solapar", ex); }
}
// Extensions are applied only after every pair is found, so detection always sees regions that
// have not yet been extended.
foreach (Solape s in sol)
{
// Heights are turned into v values on the extended face, and min/max keep the range ordered
// whichever way v runs.
double a0 = ValueAtHeight(s.A, s.Z0), a1 = ValueAtHeight(s.A, s.Z1);
s.A.Region.ExtenderBordeU(s.UA, System.Math.Min(a0, a1), System.Math.Max(a0, a1),
    s.SignoA * Thickness);
} }

/// <summary>El que se queda por encima.</summary>
private static bool Pasa(CaraMetal c, CaraMetal o)
{
    // The face wider in u by more than 0.01 wins; on a tie the face flagged Pasa wins, then the
    // lower Indice, so the outcome is always decided.
    double c1 = c.Region.UMax - c.Region.UMin, c2 = o.Region.UMax - o.Region.UMin;
    if (System.Math.Abs(c1 - c2) > 0.01) return c1 > c2;
    if (c.Cara.Pasa != o.Cara.Pasa) return c.Cara.Pasa;
    return c.Indice < o.Indice;
}
/// <summary>
/// Esquina INTERIOR por pieza: sólo donde el borde vertical de una cara
/// acaba dentro de otro molde; cada esquina se crea una sola vez.
/// </summary>
private void EsquinasInteriores(List<CaraMetal> caras)
{
    double macho = family.EsquinaInteriorM;
    foreach (CaraMetal c in caras.Where(x => x.Vertical && !x.Region.Vacia))
      foreach (int lado in new[] { -1, 1 })
      {
        double uBorde = lado < 0 ? c.Region.UMin : c.Region.UMax;
        List<Point2D> bucle = c.Region.Bucles.SelectMany(b => b)
            .Where(p => System.Math.Abs(p.X - uBorde) < 0.003).ToList();
        if (bucle.Count < 2) continue;
        double v0 = bucle.Min(p => p.Y), v1 = bucle.Max(p => p.Y);
        if (v1 - v0 < 0.1) continue;
        XYZ sonda = c.Marco.P(uBorde + lado * 0.03, (v0 + v1) / 2, Thickness * 0.5);
        // The probe sits 0.03 beyond the edge at half thickness; only an edge ending inside
        // another mould's solid gets a corner.
        if (!_solidosRun.Any(s => EncofraCaraSolido.Dentro(s, sonda))) continue;   // sin molde atrás
        // The face is shortened by the corner leg before the duplicate check, so both walls
        // meeting at a corner are trimmed while only the first creates the piece.
        c.Region.MoverBordeU(uBorde, -lado * macho);
        XYZ mk = c.Marco.P(uBorde, v0, 0);
        // The key is the bottom corner point converted to centimetres and rounded to 5 cm cells,
        // so the two walls at one corner produce the same key.
        string clave = string.Format(CultureInfo.InvariantCulture, "{0:0}|{1:0}|{2:0}",
            mk.X * 30.48 / 5.0, mk.Y * 30.48 / 5.0, mk.Z * 30.48 / 5.0);
        if (!_esquinasHechas.Add(clave)) continue;          // la ortogonal ya la hizo la otra pared
        EsquinaInterior(c, uBorde, lado, v0, v1, macho);
      }
}
private void EsquinaInterior(CaraMetal c, double uBorde, int lado, double v0, double v1, double a)
{
Marco m = c.Marco;
double ch = family.ChapaM, pm = family.PerfilM, fo = family.FondoM;
ElementId mChapa = MaterialOf(AcabadoMetal.Chapa), mPint = MaterialOf(AcabadoMetal.Pintura);
// The piece fills the strip of width a between the shortened region edge and the old edge, on
// whichever side lado points.
double cx = lado > 0 ? uBorde - a : uBorde, cy = lado > 0 ? uBorde : uBorde + a;   // macho que entra
double sx = lado > 0 ? uBorde - ch : uBorde, sy = lado > 0 ? uBorde : uBorde + ch;
double sxEx = lado > 0 ? cx : cy;
List<Solid> s = new List<Solid>
{
GeometriaMetal.Caja(m, cx, cy, v0, v1, 0.0, ch, mChapa),
GeometriaMetal.Caja(m, sx, sy, v0, v1, ch, a, mChapa),
GeometriaMetal.Caja(m, System.Math.Min(sxEx, sxEx + lado * pm), System.Math.Max(sxEx, sxEx + lado * pm),
    v0, v1, ch, ch + fo, mPint),
GeometriaMetal.Caja(m, lado > 0 ? uBorde - ch - fo : uBorde + ch, lado > 0 ? uBorde - ch : uBorde + ch + fo,
    v0, v1, a - pm, a, mPint),
GeometriaMetal.Caja(m, lado > 0 ? uBorde - ch - fo : uBorde + ch, lado > 0 ? uBorde - ch : uBorde + ch + fo,
    v0, v1, ch, ch + pm, mPint)
};
// Intermediate ribs are placed at PasoNervioM steps along the height, and their depth is capped at
// a.
foreach (double z in GeometriaMetal.Intermedios(v0, v1, family.PasoNervioM))      // intermedios
    s.Add(GeometriaMetal.Caja(m, System.Math.Min(sxEx, sx), System.Math.Max(sxEx, sy),
        z - pm / 2, z + pm / 2, ch, System.Math.Min(a, ch + fo), mPint));
// Weight is this area times KgM2 scaled by 1.3, and null boxes are dropped before creation.
double area = 2.0 * a * (v1 - v0);    // contacto + bolsa
writer.Crear(s.Where(x => x != null).Cast<Solid>().ToList(),
    PiezaMetal.EsquinaInterior, CatalogoMetal.Medida(a, v1 - v0), Rol(c),
    area, area * family.KgM2 * 1.3, 1, 7850.0);
}
/// <summary>
/// Planea los paneles de una cara, los crea y los devuelve.
/// </summary>
private List<PanelPlan> Paneles(CaraMetal c, bool? tumbados, bool bandejas)
{
// Panels are planned from the region as it stands, so corner trims and overlaps must already be
// applied.
List<PanelPlan> p = Planear(c, tumbados, bandejas);
Crear(c, p, System.Array.Empty<Point2D>(), System.Array.Empty<double>());
return p; }
private List<PanelPlan> Planear(CaraMetal c, bool? tumbados, bool bandejas)
{
Region2D reg = c.Region;
// A null tumbados falls back to the orientation set in the options.
OpcionesMosaico o = new OpcionesMosaico { Familia = family, Sistema = options.Sistema, Tumbados = tumbados ?? options.Tumbados, Bandejas = bandejas };
return MosaicoMetal.Teselar(reg, o); }
}
}
