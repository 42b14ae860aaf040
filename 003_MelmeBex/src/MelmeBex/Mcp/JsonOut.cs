/*
 * Helpers that build tool replies as compact UTF-8 JSON strings. Escribir gives the caller's
 * callback a Utf8JsonWriter over a memory buffer, then flushes and decodes the result. Metros and
 * TextoONulo write single properties into such a writer and expect an object to be open.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Escritura de la respuesta de las herramientas, directa sobre Utf8JsonWriter.
    /// Con UnsafeRelaxedJsonEscaping deja sin escapar á é í ñ ü.
    /// </summary>
    internal static class JsonOut
    {
        /// <summary>Construye el documento en memoria y lo devuelve como string listo para enviar.</summary>
        public static string Escribir(Action<Utf8JsonWriter> cuerpo)
        {
            using (var buffer = new MemoryStream())
            using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                cuerpo(w);
                // The writer holds output in its own buffer. Without this flush the returned
                // string could lose its end.
                w.Flush();
                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }

        /// <summary>Una cota con sus metros, para que el modelo no tenga que convertir las unidades internas de Revit.</summary>
        public static void Metros(Utf8JsonWriter w, string nombre, double pies)
        {
            // Converts feet to metres at 0.3048 and rounds to 4 decimals with the default to-even
            // rule, so 10 ft gives 3.048 and 1.23456 ft gives 0.3763.
            w.WriteNumber(nombre, Math.Round(pies * 0.3048, 4));
        }

        public static void TextoONulo(Utf8JsonWriter w, string nombre, string valor)
        {
            // A null value is written as JSON null, while an empty string stays "".
            if (valor == null) w.WriteNull(nombre); else w.WriteString(nombre, valor);
        }
    }
}
