/*
 * Frames and names section or elevation views. Caja builds the crop box from a scope's centre and
 * axes, and TipoDeSeccion picks the view type. The Aplicar methods then set the name, template,
 * scale, detail level and discipline on the created view. Each setter catches and logs its own
 * failure, so one bad setting does not stop the others. The scale, detail-level and discipline
 * setters leave a parameter alone when it is read-only. All setters change the document, so they
 * need an open transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Interfaces = RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Encuadre y nombrado de un alzado o una sección del flujo SDM: caja de
    /// sección, tipo de vista, nombre, plantilla, escala, nivel de detalle y
    /// disciplina.
    /// </summary>
    public static class EncuadreVelteTec
    {
        /// <summary>Pies por metro.</summary>
        private const double PiesPorMetro = 3.280839895013123;

        private static readonly Logging.ILogger Log = Logging.Logger.Instance;

        /// <summary>
        /// Caja de sección para un alzado o una sección, orientada con los
        /// ejes del alcance. El ancho sale del alcance y el alto de
        /// <paramref name="altoMetros"/> si viene, o del alcance. En sección
        /// todo el fondo queda a un lado del plano; en alzado se reparte a
        /// ambos lados.
        /// </summary>
        public static BoundingBoxXYZ Caja(AlcanceAlzado alcance, double fondoMetros, ModoEncuadre modo, double altoMetros = 0d)
        {
            // Depth in metres becomes feet, with a floor of 0.05. Example: 2 m gives about 6.56
            // ft, so a section spans Z -6.56 to 0 and an elevation spans -3.28 to 3.28.
            double fondoPies = System.Math.Max(fondoMetros * PiesPorMetro, 0.05);
            double altoPies = altoMetros > 0 ? altoMetros * PiesPorMetro : alcance.AltoPies;
            // Width and height have a floor of 0.5 ft before halving, so the box is never
            // degenerate; the box is centred on the scope's origin in its local axes.
            double mitadAncho = System.Math.Max(alcance.AnchoPies, 0.5) / 2;
            double mitadAlto = System.Math.Max(altoPies, 0.5) / 2;
            Transform transform = Transform.Identity;
            transform.Origin = alcance.Centro;
            transform.BasisX = alcance.EjeX;
            transform.BasisY = alcance.EjeY;
            transform.BasisZ = alcance.EjeZ;
            double zMin, zMax;
            if (modo == ModoEncuadre.Seccion)
            {
                zMin = -fondoPies;
                zMax = 0d;
            }
            else
            {
                zMin = -fondoPies / 2;
                zMax = fondoPies / 2;
            }
            return new BoundingBoxXYZ
            {
                Transform = transform,
                Min = new XYZ(-mitadAncho, -mitadAlto, zMin),
                Max = new XYZ(mitadAncho, mitadAlto, zMax),
            };
        }

        /// <summary>
        /// Tipo de familia de vista de sección del documento: el primero cuyo
        /// nombre contenga "detalle" o "detail", y a falta de él el primero
        /// disponible. Sin ninguno devuelve <see cref="ElementId.InvalidElementId"/>.
        /// </summary>
        public static ElementId TipoDeSeccion(Document doc)
        {
            try
            {
                List<ViewFamilyType> tipos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .Where(v => v.ViewFamily == ViewFamily.Section).ToList();
                if (tipos.Count == 0) return ElementId.InvalidElementId;
                ViewFamilyType preferido = tipos.FirstOrDefault(v =>
                {
                    // The name match ignores case; a null name counts as empty.
                    string nombre = (v.Name ?? string.Empty).ToLowerInvariant();
                    return nombre.Contains("detalle") || nombre.Contains("detail");
                });
                return (preferido ?? tipos[0]).Id;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Nombre deseado, desambiguado con un sufijo si ya existe una vista
        /// de ese nombre: <c>SDM ALZ X</c>, <c>SDM ALZ X 2</c>...
        /// </summary>
        public static void AplicarNombre(Document doc, View vista, string deseado)
        {
            if (string.IsNullOrWhiteSpace(deseado)) return;
            try
            {
                // The view being named is left out, so asking for its current name keeps that name
                // instead of adding a suffix; the comparison ignores case.
                HashSet<string> expedientes = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => v.Id != vista.Id).Select(v => v.Name),
                    System.StringComparer.OrdinalIgnoreCase);
                string nombre = deseado;
                int i = 2;
                while (expedientes.Contains(nombre)) nombre = string.Format("{0} {1}", deseado, i++);
                vista.Name = nombre;
            }
            catch (System.Exception ex) { Log.Warning("EncuadreVelteTec", "No se pudo fijar el nombre: " + ex.Message); }
        }

        /// <summary>
        /// Plantilla de vista aplicada por su nombre. Lo que venga entre
        /// paréntesis ("(ninguna)") no es una plantilla y se deja en paz.
        /// </summary>
        public static void AplicarPlantilla(Document doc, View vista, string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return;
            // Placeholder entries such as "(ninguna)" leave the current template untouched.
            if (nombre.StartsWith("(") && nombre.EndsWith(")")) return;
            try
            {
                // The template name must match exactly, case included; the first matching template
                // is applied.
                View plantilla = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => v.IsTemplate && v.Name == nombre);
                if (plantilla == null) { Log.Warning("EncuadreVelteTec", "Plantilla no encontrada: " + nombre); return; }
                vista.ViewTemplateId = plantilla.Id;
            }
            catch (System.Exception ex) { Log.Warning("EncuadreVelteTec", "No se pudo aplicar la plantilla: " + ex.Message); }
        }

        /// <summary>Escala aplicada por su denominador ("1/50" → 50).</summary>
        public static void AplicarEscala(View vista, string escala)
        {
            try
            {
                int denominador = DenominadorDeEscala(escala);
                if (denominador <= 0) return;
                // A read-only scale is left as it is instead of attempting a write that would
                // fail.
                if (EstaBloqueado(vista, BuiltInParameter.VIEW_SCALE)) return;
                vista.Scale = denominador;
            }
            catch (System.Exception ex) { Log.Warning("EncuadreVelteTec", "No se pudo fijar la escala: " + ex.Message); }
        }

        /// <summary>Nivel de detalle aplicado a la vista.</summary>
        public static void AplicarDetalle(View vista, ViewDetailLevel detalle)
        {
            try
            {
                if (EstaBloqueado(vista, BuiltInParameter.VIEW_DETAIL_LEVEL)) return;
                vista.DetailLevel = detalle;
            }
            catch (System.Exception ex) { Log.Warning("EncuadreVelteTec", "No se pudo fijar el nivel de detalle: " + ex.Message); }
        }

        /// <summary>Disciplina aplicada a la vista.</summary>
        public static void AplicarDisciplina(View vista, ViewDiscipline disciplina)
        {
            try
            {
                if (EstaBloqueado(vista, BuiltInParameter.VIEW_DISCIPLINE)) return;
                vista.Discipline = disciplina;
            }
            catch (System.Exception ex) { Log.Warning("EncuadreVelteTec", "No se pudo fijar la disciplina: " + ex.Message); }
        }

        /// <summary>
        /// True si el parámetro de la vista es de solo lectura, por ejemplo
        /// porque lo fija la plantilla aplicada.
        /// </summary>
        public static bool EstaBloqueado(View vista, BuiltInParameter bip)
        {
            try
            {
                Parameter parametro = vista.get_Parameter(bip);
                // A missing parameter counts as not locked, so the setter still tries and relies
                // on its own catch.
                return parametro != null && parametro.IsReadOnly;
            }
            catch { return false; }
        }

        /// <summary>Denominador de una escala "1/50" o "1:50"; 0 si no se entiende.</summary>
        public static int DenominadorDeEscala(string escala)
        {
            if (string.IsNullOrWhiteSpace(escala)) return 0;
            string texto = escala.Trim();
            // Only the text after the first '/' or ':' is read, or the whole text when neither is
            // present, and only its digits are kept. Example: "1:50" gives "50" and 50, " 1 / 5 0"
            // also gives 50, and "1/" or an overflowing number gives 0.
            int separador = texto.IndexOfAny(new[] { '/', ':' });
            string despues = separador >= 0 ? texto.Substring(separador + 1) : texto;
            string digitos = new string(despues.Where(char.IsDigit).ToArray());
            int resultado;
            return int.TryParse(digitos, out resultado) ? resultado : 0;
        }

        /// <summary>Escalas habituales.</summary>
        public static IList<string> Escalas() =>
            new List<string> { "1/10", "1/20", "1/25", "1/50", "1/75", "1/100", "1/200", "1/250", "1/500" };

        /// <summary>Plantillas de vista disponibles en el modelo.</summary>
        public static IList<Element> Plantillas(Document doc)
        {
            try
            {
                // Template views are kept as Element; any failure gives an empty list rather than
                // an exception.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(View)).Where(v => ((View)v).IsTemplate).ToList();
            }
            catch { return new List<Element>(); }
        }
    }
}
