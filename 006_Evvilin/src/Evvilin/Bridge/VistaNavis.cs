/*
 * Describes a camera view by its eye point, view and up directions, projection, focal distance and
 * an optional bounding box. The view converts to and from the string dictionary carried as a
 * command's Payload. DesdeCamara builds it from a camera position and a rotation quaternion by
 * rotating the camera's -Z and +Y axes with Rotar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvilin.Bridge
{
 // Punto de vista de camara que viaja como Payload de un comando del puente.
 public sealed class VistaNavis
 {
 public string Nombre = "Navisworks";
 public double[] Ojo = new double[3];
 public double[] Direccion = new double[3] { 0, 0, -1 };
 public double[] Arriba = new double[3] { 0, 1, 0 };
 public bool Perspectiva = true;
 public double DistanciaFocalM; // metros hasta el punto de mira, o <=0 si es indefinida
 /// <summary>
 /// Optional box; APayload writes it only when both corners are set.
 /// </summary>
 public double[] CajaMin;
 public double[] CajaMax;

 // Construye la vista a partir de la posicion y la rotacion (cuaternion) de la camara.
 public static VistaNavis DesdeCamara(string nombre, double ox, double oy, double oz,
 double qa, double qb, double qc, double qd, bool perspectiva, double focal)
 {
 VistaNavis v = new VistaNavis();
 v.Nombre = string.IsNullOrWhiteSpace(nombre) ? "Navisworks" : nombre.Trim();
 v.Ojo = new[] { ox, oy, oz };
 v.Direccion = Rotar(qa, qb, qc, qd, 0, 0, -1); // -Z en el sistema de la camara
 v.Arriba = Rotar(qa, qb, qc, qd, 0, 1, 0);
 v.Perspectiva = perspectiva;
 v.DistanciaFocalM = focal;
 return v;
 }

 // Rota (vx,vy,vz) por el cuaternion (x,y,z,w). Formula v' = v + 2r×(r×v + w·v).
 public static double[] Rotar(double x, double y, double z, double w, double vx, double vy, double vz)
 {
 // Normalizing first keeps a non-unit quaternion a pure rotation; a near-zero quaternion returns
 // the vector unchanged.
 double norma = Math.Sqrt(x * x + y * y + z * z + w * w);
 if (norma < 1e-12) return new[] { vx, vy, vz };
 x /= norma; y /= norma; z /= norma; w /= norma;
 double tx = y * vz - z * vy, ty = z * vx - x * vz, tz = x * vy - y * vx;
 double cx = y * tz - z * ty, cy = z * tx - x * tz, cz = x * ty - y * tx;
 // Example: q = (0, 0, 0.7071, 0.7071), a quarter turn about Z, maps (1, 0, 0) to (0, 1, 0),
 // because r×v = (0, 0.7071, 0) and r×(r×v) = (-0.5, 0, 0).
 return new[] { vx + 2 * (w * tx + cx), vy + 2 * (w * ty + cy), vz + 2 * (w * tz + cz) };
 }

 // El punto que mira: ojo + direccion · distancia focal (o distancia arbitraria 10 m).
 public double[] Objetivo()
 {
 // Example: eye (0,0,0), direction (0,0,-1) and focal 0 give (0,0,-10).
 double d = DistanciaFocalM > 0 ? DistanciaFocalM : 10;
 return new[] { Ojo[0] + Direccion[0] * d, Ojo[1] + Direccion[1] * d, Ojo[2] + Direccion[2] * d };
 }

 // Serializa la vista como Payload de un comando.
 public Dictionary<string, string> APayload()
 {
 var p = new Dictionary<string, string>();
 p["kind"] = "viewpoint";
 p["name"] = Nombre;
 p["eye"] = Txt(Ojo); p["dir"] = Txt(Direccion); p["up"] = Txt(Arriba);
 // DesdePayload treats anything but 0 as perspective.
 p["persp"] = Perspectiva ? "1" : "0";
 // The R format round-trips doubles exactly with the invariant culture.
 p["focal"] = Num(DistanciaFocalM);
 // Six numbers separated by semicolons: min x, y, z, then max x, y, z.
 if (CajaMin != null && CajaMax != null) p["box"] = Txt(CajaMin) + ";" + Txt(CajaMax);
 return p;
 }

 // Reconstruye la vista desde el Payload de un comando; null si falta el ojo o la direccion.
 public static VistaNavis DesdePayload(IDictionary<string, string> p)
 {
 if (p == null || !p.TryGetValue("eye", out string s) || !p.TryGetValue("dir", out string d)) return null;
 VistaNavis v = new VistaNavis();
 v.Nombre = p.TryGetValue("name", out string n) && !string.IsNullOrWhiteSpace(n) ? n : "Navisworks";
 v.Ojo = Vec(s, 3); v.Direccion = Vec(d, 3);
 // When up is absent the view defaults to (0,0,1).
 v.Arriba = p.TryGetValue("up", out string u) ? Vec(u, 3) : new[] { 0d, 0d, 1d };
 v.Perspectiva = !p.TryGetValue("persp", out string ps) || ps != "0";
 // A missing focal gives 0, which Objetivo treats as undefined.
 v.DistanciaFocalM = p.TryGetValue("focal", out string f) ? Vec(f, 1)[0] : 0;
 if (p.TryGetValue("box", out string b))
 {
 double[] c = Vec(b, 6);
 v.CajaMin = new[] { c[0], c[1], c[2] };
 v.CajaMax = new[] { c[3], c[4], c[5] };
 }
 return v;
 }

 private static string Num(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
 private static string Txt(double[] v) { return string.Join(";", v.Select(Num)); }
 /// <summary>
 /// Always returns n values: missing or unparsable entries stay 0 and extra entries are ignored.
 /// Example: "1;x" with n 3 gives (1, 0, 0).
 /// </summary>
 private static double[] Vec(string s, int n)
 {
 double[] r = new double[n];
 string[] t = (s ?? string.Empty).Split(';');
 for (int i = 0; i < n && i < t.Length; i++)
 double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out r[i]);
 return r;
 }
 }
}
