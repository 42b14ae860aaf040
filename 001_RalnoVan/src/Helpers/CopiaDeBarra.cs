/*
 * Reads layout, normal, hook orientations, hook types, style and text parameters from an existing
 * bar so that a rebuilt bar can repeat them. The reader methods return a value to the caller,
 * while Distribucion and Datos write straight into the new bar. Distribucion needs the new bar's
 * type to turn centre spacing into clear spacing. Every member catches its own exceptions, logs
 * them through Log.Debug, and then either does nothing or returns a fixed fallback, so no failure
 * reaches the caller.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Extrae de una barra existente lo que se repite en la barra nueva:
    /// la distribución, la normal, los ganchos, el estilo y algunos parámetros.
    /// Cada lectura falla en silencio (solo se registra) y devuelve un valor por defecto.
    /// </summary>
    internal static class CopiaDeBarra
    {
        /// <summary>
        /// Repite en la barra nueva la regla de distribución de la original:
        /// cantidad, largo del arreglo, lado de la normal, primera y última barra.
        /// </summary>
        public static void Distribucion(Rebar origen, Rebar nueva, RebarBarType tipo)
        {
            try
            {
                // Layouts exist only on shape-driven bars; if either bar is free-form, the new bar
                // is left untouched.
                if (!origen.IsRebarShapeDriven() || !nueva.IsRebarShapeDriven()) return;
                var accesorOrigen = origen.GetShapeDrivenAccessor();
                var accesorNuevo = nueva.GetShapeDrivenAccessor();
                if (accesorOrigen == null || accesorNuevo == null) return;

                int bars = origen.NumberOfBarPositions;
                double arrayLength = accesorOrigen.ArrayLength;
                bool normalSide = accesorOrigen.BarsOnNormalSide;
                bool first = origen.IncludeFirstBar;
                bool last = origen.IncludeLastBar;
                // Spacing is computed up front even though FixedNumber ignores it; Paso returns 0
                // for a single bar.
                double spacing = Paso(accesorOrigen, bars, arrayLength);

                // Each rule is rebuilt with the values it needs. Any rule not listed, such as
                // Single, falls to a single-bar layout.
                switch (origen.LayoutRule)
                {
                    case RebarLayoutRule.FixedNumber:
                        accesorNuevo.SetLayoutAsFixedNumber(bars, arrayLength, normalSide, first, last);
                        break;
                    case RebarLayoutRule.MaximumSpacing:
                        accesorNuevo.SetLayoutAsMaximumSpacing(spacing, arrayLength, normalSide, first, last);
                        break;
                    case RebarLayoutRule.NumberWithSpacing:
                        accesorNuevo.SetLayoutAsNumberWithSpacing(bars, spacing, normalSide, first, last);
                        break;
                    case RebarLayoutRule.MinimumClearSpacing:
                        // The diameter comes from tipo, the new bar's type, so a changed bar size
                        // still ends up with the same centre spacing.
                        accesorNuevo.SetLayoutAsMinimumClearSpacing(Libre(spacing, tipo), arrayLength, normalSide, first, last);
                        break;
                    default:
                        accesorNuevo.SetLayoutAsSingle();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, and the method returns normally whichever step
                // failed.
                Log.Debug($"CopiaDeBarra.Distribucion: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Parámetros de texto que no forman parte de la forma.
        /// </summary>
        public static void Datos(Rebar origen, Rebar nueva)
        {
            // Parametro copies only non-empty, string-stored values into writable targets, so
            // either pair is skipped when it does not meet those conditions.
            Parametro(origen.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), nueva.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
            Parametro(origen.LookupParameter("Partition"), nueva.LookupParameter("Partition"));
        }

        /// <summary>
        /// Normal de la serie de la barra, normalizada; BasisZ si no se puede leer.
        /// </summary>
        public static XYZ Normal(Rebar barra)
        {
            try
            {
                if (barra.IsRebarShapeDriven())
                {
                    var normal = barra.GetShapeDrivenAccessor()?.Normal;
                    // Near-zero vectors are rejected before normalizing and fall through to
                    // BasisZ.
                    if (normal != null && normal.GetLength() > 1e-6) return normal.Normalize();
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"CopiaDeBarra.Normal: {ex.GetType().Name}: {ex.Message}");
            }
            return XYZ.BasisZ;
        }

        public static (RebarHookOrientation inicio, RebarHookOrientation final) Orientaciones(Rebar barra)
        {
            // Hook end 0 is the start and end 1 is the finish. On failure, both ends default to
            // Right.
            try { return (barra.GetHookOrientation(0), barra.GetHookOrientation(1)); }
            catch (Exception ex)
            {
                Log.Debug($"CopiaDeBarra.Orientaciones: {ex.GetType().Name}: {ex.Message}");
                return (RebarHookOrientation.Right, RebarHookOrientation.Right);
            }
        }

        /// <summary>
        /// Los dos `RebarHookType` se resuelven aparte, uno por cada extremo.
        /// </summary>
        public static (RebarHookType inicio, RebarHookType final) Ganchos(Document doc, Rebar barra)
        {
            try
            {
                // An id that does not resolve to a RebarHookType, such as an end with no hook,
                // gives null for that end only.
                return (doc.GetElement(barra.GetHookTypeId(0)) as RebarHookType,
                    doc.GetElement(barra.GetHookTypeId(1)) as RebarHookType);
            }
            catch (Exception ex)
            {
                Log.Debug($"CopiaDeBarra.Ganchos: {ex.GetType().Name}: {ex.Message}");
                return (null, null);
            }
        }

        /// <summary>
        /// Estilo de la shape de la barra; Standard si no se puede leer.
        /// </summary>
        public static RebarStyle Estilo(Document doc, Rebar barra)
        {
            try
            {
                // If the shape id does not resolve to a RebarShape, Standard is returned without
                // logging.
                if (doc.GetElement(barra.GetShapeId()) is RebarShape shape) return shape.RebarStyle;
            }
            catch (Exception ex)
            {
                Log.Debug($"CopiaDeBarra.Estilo: {ex.GetType().Name}: {ex.Message}");
            }
            return RebarStyle.Standard;
        }

        /// <summary>
        /// Distancia real entre las dos primeras posiciones de la serie.
        /// Si no se puede medir, el largo repartido uniformemente entre (cantidad - 1).
        /// </summary>
        private static double Paso(RebarShapeDrivenAccessor accesor, int cantidad, double largo)
        {
            // Fewer than two positions have no spacing, so 0 is returned.
            if (cantidad < 2) return 0;

            try
            {
                // Measured as the distance between the origins of the first two position
                // transforms.
                double medido = accesor.GetBarPositionTransform(0).Origin
                    .DistanceTo(accesor.GetBarPositionTransform(1).Origin);
                if (medido > 1e-6) return medido;
            }
            catch (Exception ex)
            {
                Log.Debug($"CopiaDeBarra.Paso: {ex.GetType().Name}: {ex.Message}");
            }
            // For example, a length of 1.20 with 5 bars gives 1.20 / 4 = 0.30.
            return largo / (cantidad - 1);
        }

        /// <summary>
        /// `SetLayoutAsMinimumClearSpacing` espera espacio libre, no centro a centro:
        /// se resta el diámetro de la barra. Si el resultado no es positivo, queda el paso.
        /// </summary>
        private static double Libre(double paso, RebarBarType tipo)
        {
            try
            {
                // For example, a step of 0.20 and a diameter of 0.05 give 0.15, while a diameter
                // of 0.20 or more leaves the step at 0.20.
                double libre = paso - RebarUtils.BarDiameterFt(tipo);
                return libre > 1e-6 ? libre : paso;
            }
            catch (Exception) { return paso; }
        }

        private static void Parametro(Parameter fuente, Parameter meta)
        {
            try
            {
                if (fuente == null || meta == null || meta.IsReadOnly) return;
                if (fuente.StorageType != StorageType.String) return;
                string texto = fuente.AsString() ?? string.Empty;
                // An empty source is not written, so the target keeps its current value instead of
                // being cleared.
                if (texto.Length > 0) meta.Set(texto);
            }
            catch (Exception ex)
            {
                Log.Debug($"CopiaDeBarra.Parametro: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
