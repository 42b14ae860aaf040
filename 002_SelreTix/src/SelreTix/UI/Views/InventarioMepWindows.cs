/*
 * The halves of the two inventory windows (GenerarSchedulesWindow, ExportarMetradosExcelWindow)
 * that their XAML names: Cargar reads the model's MEP inventory (InventarioMep), Generar creates
 * one schedule per row, Exportar writes the rows to the Excel file in TxtRuta, Examinar picks that
 * file, and Cuantificación opens the suite's quantities window through FacadeBridge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Electrical.Catalog;
using SelreTix.Core.Archivos;
using SelreTix.Core.Exportacion;
using SelreTix.Core.Schedules;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.UI.Views
{
    internal static class VistaInventario
    {
        internal static void Mostrar(ListView lista, List<SummaryRow> filas)
        {
            Columnas(lista, ("Doc_ColDisciplina", "Disciplina"), ("Doc_ColCategoria", "Categoria"),
                ("Doc_ColTabla", "NombreTabla"), ("Doc_ColElementos", "Elementos"), ("Doc_ColUnidad", "Unidad"));
            lista.ItemsSource = filas;
        }

        /// <summary>Pone, la primera vez, una columna por par (clave del título, propiedad mostrada).</summary>
        internal static void Columnas(ListView lista, params (string clave, string campo)[] pares)
        {
            if (lista.View is GridView) return;
            var columnas = new GridView();
            foreach (var (clave, campo) in pares)
                columnas.Columns.Add(new GridViewColumn { Header = Lang.Get(clave), DisplayMemberBinding = new System.Windows.Data.Binding(campo) });
            lista.View = columnas;
        }

        internal static List<SummaryRow> Cargar(UIApplication uiApp)
        {
            Document doc = uiApp.ActiveUIDocument?.Document;
            return doc == null ? new List<SummaryRow>() : InventarioMep.Cargar(doc);
        }

        internal static void AbrirCuantificacion(UIApplication uiApp, Window ventana)
        {
            if (!FacadeBridge.OpenQuantities(uiApp, out string aviso)) MessageBox.Show(aviso, ventana.Title);
        }
    }

    public partial class GenerarSchedulesWindow
    {
        private void Cargar()
        {
            _inventario = VistaInventario.Cargar(_uiApp);
            VistaInventario.Mostrar(LstInventario, _inventario);
            TxtTotalTablas.Text = _inventario.Count + " " + Lang.Get("Doc_TablasPorCrear");
            TxtResumen.Text = _inventario.Count == 0 ? Lang.Get("Doc_SinDisciplinas")
                : string.Join(" · ", _inventario.GroupBy(f => f.Disciplina).Select(g => g.Key + ": " + g.Sum(f => f.Elementos)));
            BtnAccion.IsEnabled = _inventario.Count > 0;
        }

        private void BtnAccion_Click(object sender, RoutedEventArgs e)
        {
            Document doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null || _inventario.Count == 0) return;
            int creadas, errores;
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) (creadas, errores) = InventarioMep.Generar(doc, _inventario);
            TxtResumen.Text = errores == 0
                ? string.Format(Lang.Get("Doc_TablasCreadas"), creadas, _inventario.Count)
                : string.Format(Lang.Get("Doc_TablasConError"), creadas, _inventario.Count, errores);
        }

        private void BtnAbrirCuant_Click(object sender, RoutedEventArgs e) => VistaInventario.AbrirCuantificacion(_uiApp, this);
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);
    }

    public partial class ExportarMetradosExcelWindow
    {
        /// <summary>Junto al modelo si está guardado, si no en Documentos: "Título_Metrados.xlsx".</summary>
        private string RutaPropuesta()
        {
            Document doc = _uiApp.ActiveUIDocument?.Document;
            string carpeta = string.IsNullOrEmpty(doc?.PathName)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(doc.PathName);
            return Path.Combine(carpeta, ArchivoUtil.NombreSeguro(doc?.Title) + "_Metrados.xlsx");
        }

        private void Cargar()
        {
            _inventario = VistaInventario.Cargar(_uiApp);
            VistaInventario.Mostrar(LstInventario, _inventario);
            BtnAccion.IsEnabled = _inventario.Count > 0;
        }

        private void BtnExaminar_Click(object sender, RoutedEventArgs e)
        {
            var dialogo = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Lang.Get("Filtro_Excel"),
                FileName = Path.GetFileName(TxtRuta.Text),
                Title = Lang.Get("Doc_Destino")
            };
            if (dialogo.ShowDialog(this) == true) TxtRuta.Text = dialogo.FileName;
        }

        private void BtnAccion_Click(object sender, RoutedEventArgs e)
        {
            string ruta = TxtRuta.Text?.Trim() ?? string.Empty;
            if (ruta.Length == 0)
            {
                MessageBox.Show(Lang.Get("Doc_SinRuta"), Title);
                return;
            }
            try
            {
                ExportadorMetrados.Exportar(ruta, _inventario);
                MessageBox.Show(string.Format(Lang.Get("Doc_Exportado"), ruta), Title);
            }
            catch (Exception ex)
            {
                Log.Error("ExportarMetradosExcel: " + ruta, ex);
                MessageBox.Show(Lang.Get("Doc_ExportFallo") + "\n" + ex.Message, Title);
            }
        }

        private void BtnAbrirCuant_Click(object sender, RoutedEventArgs e) => VistaInventario.AbrirCuantificacion(_uiApp, this);
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);
    }
}
