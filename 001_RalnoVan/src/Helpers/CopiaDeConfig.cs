/*
 * Overwrites the fields of an existing settings object in place with those of another. It walks
 * the destination's type chain from the most derived type down to just above object.
 */
using System;
using System.Reflection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Copia los campos de una config a otra SIN reemplazarla por referencia,
    /// para que quien ya guarda el objeto destino vea los valores nuevos.
    ///
    /// Se recorren todos los campos de instancia del tipo real y de sus clases base
    /// que el origen comparte, y la asignación es de referencia: las listas del
    /// origen entran enteras, sin mezclar elementos de uno con otro.
    /// Los campos readonly se saltan, salvo el backing de las auto-propiedades,
    /// que la reflexión escribe igual.
    /// </summary>
    public static class CopiaDeConfig
    {
        public static void Copiar(object destino, object origen)
        {
            // The call does nothing when either side is null or both are the same instance.
            if (destino == null || origen == null || ReferenceEquals(destino, origen)) return;

            for (var tipo = destino.GetType(); tipo != null && tipo != typeof(object); tipo = tipo.BaseType)
            {
                // Levels of the destination chain that the source is not an instance of are
                // skipped. A destination more derived than the source therefore receives only the
                // shared base fields.
                if (!tipo.IsInstanceOfType(origen)) continue;

                foreach (var campo in tipo.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (campo.IsInitOnly && !campo.Name.EndsWith(">k__BackingField", StringComparison.Ordinal))
                        continue;

                    campo.SetValue(destino, campo.GetValue(origen));
                }
            }
        }
    }
}
