/*
 * Colours the host's document tabs by document name. Each open document gets a key (its title, or
 * its file name when the title is blank); its colour is the hex saved for that key in StyleStore,
 * or, with automatic assignment on and nothing saved, a palette colour picked from the key. A
 * document whose path is a server or cloud address ("scheme://") is left out.
 * AplicarColores paints every tab of each listed document with the saved project or family style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Finishes
{
    internal static class TabColoringRunner
    {
        /// <summary>Colores con nombre que asigna el modo automático, en "#RRGGBB".</summary>
        internal static readonly (string Name, string Color)[] Paleta =
        {
            ("Azul", "#1E6EC8"), ("Verde", "#009650"), ("Naranja", "#E64A19"), ("Morado", "#8C46B4"),
            ("Turquesa", "#00A0BE"), ("Ámbar", "#F2A900"), ("Rojo", "#C83C28"), ("Rosa", "#E91E63"),
            ("Índigo", "#3F51B5"), ("Gris azulado", "#607D8B"),
        };

        /// <summary>Modelo que no es un archivo local ni de red: su ruta es de servidor o nube ("RSN://", "BIM 360://").</summary>
        internal static bool EsProyectoExterno(Document doc)
        {
            try { return (doc.PathName ?? string.Empty).Contains("://"); }
            catch (Exception) { return true; }
        }

        /// <summary>Nombre del documento con que se guarda su color; vacío si no tiene.</summary>
        internal static string ClaveDoc(Document doc)
        {
            try
            {
                string titulo = (doc.Title ?? string.Empty).Trim();
                if (titulo.Length > 0) return titulo;
                return string.IsNullOrEmpty(doc.PathName) ? string.Empty : Path.GetFileNameWithoutExtension(doc.PathName).Trim();
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>Color de la paleta que corresponde siempre a la misma clave.</summary>
        internal static string ColorAutomatico(string clave)
        {
            // FNV-1a sobre el nombre en minúsculas: estable entre sesiones, a diferencia de GetHashCode.
            uint h = 2166136261;
            foreach (char c in (clave ?? string.Empty).ToLowerInvariant()) { h ^= c; h *= 16777619; }
            return Paleta[h % (uint)Paleta.Length].Color;
        }

        internal static string ColorPara(string clave) => ColorPara(clave, StyleStore.LoadStyles());

        /// <summary>El color guardado; sin nada guardado, el automático si está activo; "" es sin color.</summary>
        internal static string ColorPara(string clave, Dictionary<string, string> estilos)
        {
            if (estilos.TryGetValue(clave, out string guardado))
                return StyleStore.IsDefaultStyleValue(guardado) ? string.Empty : guardado;
            return StyleStore.HasCustomStyle(estilos) ? ColorAutomatico(clave) : string.Empty;
        }

        /// <summary>Pinta las pestañas de cada documento abierto; devuelve cuántas se pintaron.</summary>
        internal static int AplicarColores(UIApplication uiApp)
        {
            var estilos = StyleStore.LoadStyles();
            var elementos = ThemeApplier.FindThemedElements(uiApp);
            var usadas = new HashSet<FrameworkElement>();
            int pintadas = 0;
            foreach (Document doc in uiApp.Application.Documents)
            {
                if (doc is null || doc.IsLinked || EsProyectoExterno(doc)) continue;
                string clave = ClaveDoc(doc);
                if (clave.Length == 0) continue;
                string hex = ColorPara(clave, estilos);
                BorderStyle estilo = doc.IsFamilyDocument ? StyleStore.GetBorderStyle(estilos) : StyleStore.GetFillStyle(estilos);
                System.Windows.Media.Color? color = null;
                try { if (hex.Length > 0) color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
                catch (FormatException) { }
                // Un documento tiene una pestaña por vista abierta: se toman todas las que lleven su nombre.
                FrameworkElement pestana;
                while ((pestana = ThemeApplier.FindByFileName(elementos, clave, usadas)) != null)
                {
                    if (color == null) ThemeApplier.ResetElement(pestana);
                    else if (ThemeApplier.ApplyTheme(pestana, color.Value, estilo)) pintadas++;
                }
            }
            return pintadas;
        }
    }
}
