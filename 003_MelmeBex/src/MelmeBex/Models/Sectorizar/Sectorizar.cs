/*
 * Models for sectorizing a Revit model. The window lists CategoriaSectorizar rows built from
 * Catalogo or from one PorDisciplina group, and the user ticks Marcada on them. The view model
 * copies the ticked categories, mode, parameters, scope and level into an init-only
 * ConsultaSectorizar. The worker answers with a ResultadoSectorizar, whose FilaGrupo rows each
 * hold their ElementoSector list. Each FilaGrupo derives its count, ids, display texts and a
 * cached frozen brush from its own fields. Only Marcada and Color raise change notifications, so
 * the other row values must be set before the row is bound.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Sectorizar;

namespace MelmeBex.Models.Sectorizar
{
    /// <summary>
    /// Categoría de Revit que se ofrece como filtro en la ventana.
    /// Es un objeto "crudo" para hacer binding en XAML: el flag `Marcada`
    /// se alterna desde la lista y la consulta filtra los OST_* marcados.
    /// </summary>
    public class CategoriaSectorizar : INotifyPropertyChanged
    {
        /// <summary>Categoría Revit (OST_Walls, OST_PipeCurves, …) correspondiente.</summary>
        public BuiltInCategory Bic { get; set; }
        /// <summary>Nombre de la categoría para mostrar.</summary>
        public string Nombre { get; set; } = string.Empty;
        private bool _marcada;
        /// <summary>
        /// The setter returns early when the value is unchanged, so ticking an already ticked row
        /// raises no event. WPF bindings refresh only when the event fires.
        /// </summary>
        public bool Marcada
        {
            get => _marcada;
            set { if (_marcada == value) return; _marcada = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcada))); }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Nombre de la categoría tal como lo expone el documento. Si no se puede resolver,
        /// cae al identificador del sistema sin el prefijo OST_.
        /// </summary>
        public static string NombreEn(Document doc, BuiltInCategory bic)
        {
            // Any exception from the API lookup is logged and then falls through to the fallback
            // name, so this method never throws to its caller.
            try
            {
                Category cat = Category.GetCategory(doc, bic);
                // A category that exists but has a blank name also falls back.
                if (cat is not null && !string.IsNullOrWhiteSpace(cat.Name))
                    return cat.Name;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Sectorizar", "CategoriaSectorizar.NombreEn", ex); }
            // For example, OST_Walls becomes "Walls". Every "OST_" occurrence in the enum name is
            // removed, not only the leading one.
            return bic.ToString().Replace("OST_", "");
        }
        /// <summary>
        /// Flat list of every category the window can offer. Some entries, such as OST_Ramps,
        /// OST_GenericModel, OST_Rebar, OST_Casework and OST_StairsRailing, appear in no discipline
        /// group of PorDisciplina. They are therefore reachable only through this full list.
        /// </summary>
        public static readonly BuiltInCategory[] Catalogo = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsRailing,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Rebar,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_LightingDevices,
        };

        /// <summary>
        /// Agrupa categorías del Catálogo por disciplina para la UI.
        /// </summary>
        public static readonly Dictionary<ViewDiscipline, BuiltInCategory[]> PorDisciplina = new()
        {
            [ViewDiscipline.Architectural] = new[]
            {
                BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings,
                BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
                BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_Columns, BuiltInCategory.OST_CurtainWallPanels
            },
            [ViewDiscipline.Structural] = new[]
            {
                BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs,
                BuiltInCategory.OST_Parts
            },
            [ViewDiscipline.Mechanical] = new[]
            {
                BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_PipeCurves
            },
            [ViewDiscipline.Electrical] = new[]
            {
                BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_ElectricalEquipment,
                BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit
            },
            [ViewDiscipline.Plumbing] = new[]
            {
                BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Sprinklers
            }
        };
    }

    /// <summary>Nivel disponible en el documento, ya resuelto para la UI.</summary>
    public sealed class NivelItem
    {
        /// <summary>
        /// Init-only, so a level item is fixed once it is built. ToString returns Nombre, so a
        /// combo can show it without an item template.
        /// </summary>
        public ElementId Id { get; init; }
        public string Nombre { get; init; } = string.Empty;
        public override string ToString() => Nombre;
    }

    /// <summary>
    /// Par texto/valor para poblar los combos del panel de controles.
    /// Genérico: ModoAgrupacion, AmbitoSectorizar o cualquier enum que la vista quiera mostrar.
    /// </summary>
    public sealed class Opcion<T>
    {
        /// <summary>
        /// Immutable pair; ToString returns Texto, so a combo displays the label while SelectedItem
        /// still yields Clave.
        /// </summary>
        public Opcion(T clave, string texto) { Clave = clave; Texto = texto; }
        public T Clave { get; }
        public string Texto { get; }
        public override string ToString() => Texto;
    }

    /// <summary>
    /// Pedido de consulta que el VM le entrega al Worker. Intencionalmente simple:
    /// los filtros (categorías, parámetro a agrupar, modo) viven en controles de la UI
    /// y se copian a este objeto al ejecutar.
    /// </summary>
    public sealed class ConsultaSectorizar
    {
        /// <summary>
        /// All members are init-only. Once the view model has built the query, the worker sees a
        /// snapshot that later changes in the UI cannot alter.
        /// </summary>
        public List<BuiltInCategory> Categorias { get; init; } = new();
        public ModoAgrupacion        Modo       { get; init; }
        public string                ParametroAgrupar { get; init; } = string.Empty;
        public string                Medida     { get; init; } = string.Empty;
        /// <summary>
        /// Ambito and Modo default to the first value of their enums when not set.
        /// </summary>
        public AmbitoSectorizar      Ambito     { get; init; }

        /// <summary>
        /// Nivel sobre el que actúa el filtro. Puede ser null.
        /// </summary>
        public ElementId?            NivelId    { get; init; }
    }

    /// <summary>
    /// Paquete que el Worker entrega después de ejecutar la consulta:
    /// documento, vista, niveles, filas por grupo y parámetros disponibles.
    ///
    /// `VistaSinElementos` indica que la consulta no trajo elementos en la vista.
    /// </summary>
    public sealed class ResultadoSectorizar
    {
        /// <summary>
        /// Left null by default; the worker has to fill it before consumers use the document.
        /// </summary>
        public Document                Documento          { get; set; }
        public string                  Vista              { get; set; } = string.Empty;
        /// <summary>Niveles del documento, ya resueltos para la UI.</summary>
        public List<NivelItem>         Niveles            { get; set; } = new();
        public List<FilaGrupo>         Filas              { get; set; } = new();
        public List<string>            ParametrosAgrupables { get; set; } = new();
        public List<string>            ParametrosMedibles   { get; set; } = new();
        public List<string>            Sectores             { get; set; } = new();
        public bool                    VistaSinElementos    { get; set; }
        public bool                    ExisteParametroSector { get; set; }
    }

    /// <summary>
    /// Un elemento de un grupo: id, categoría, familia, tipo y nivel, la magnitud
    /// medida y un flag `ConDato` que indica si el elemento aportó el dato numérico.
    /// </summary>
    public sealed record ElementoSector(
        ElementId Id,
        string    Categoria,
        string    Familia,
        string    Tipo,
        string    Nivel,
        double    Magnitud,
        bool      ConDato);

    /// <summary>
    /// Una fila del DataGrid — representa un grupo ya consolidado.
    /// </summary>
    public class FilaGrupo : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property with no notification, unlike Marcada and Color.
        /// </summary>
        public bool SinValor { get; set; }
        /// <summary>Clave del grupo.</summary>
        public string Clave { get; set; } = string.Empty;

        /// <summary>Subgrupo de la fila.</summary>
        public string Grupo { get; set; } = string.Empty;

        /// <summary>Categoría Revit (p.ej. "Muros").</summary>
        public string Categoria { get; set; } = string.Empty;

        /// <summary>Familia Revit (p.ej. "Exterior - Ladrillo").</summary>
        public string Familia { get; set; } = string.Empty;

        /// <summary>Tipo Revit (p.ej. "200mm").</summary>
        public string Tipo { get; set; } = string.Empty;

        /// <summary>
        /// True si el grupo es la cuenta de elementos (modo Por conteo). En ese modo la
        /// magnitud se muestra como cuenta, sin decimales ni unidad.
        /// </summary>
        public bool EsConteo { get; set; }

        /// <summary>
        /// Magnitud del grupo en unidad de visualización.
        /// </summary>
        public double Magnitud { get; set; } = 0;

        /// <summary>
        /// Cuántos elementos del grupo sí tenían el dato numérico. Si es menor que
        /// `Cantidad`, el texto de la magnitud aclara que no todos aportaron.
        /// </summary>
        public int ConDato { get; set; } = 0;

        /// <summary>Elementos del grupo.</summary>
        public System.Collections.Generic.List<ElementoSector> Elementos { get; set; } = new();

        /// <summary>Ids de Revit de los elementos del grupo.</summary>
        public IEnumerable<Autodesk.Revit.DB.ElementId> Ids
            => Elementos.Select(e => e.Id);

        /// <summary>Cantidad real de elementos del grupo (derivada de la lista).</summary>
        public int Cantidad => Elementos.Count;

        /// <summary>
        /// Stored as given, already on a 0–100 scale. PorcentajeTexto adds one decimal and " %", so
        /// 12.345 shows as "12.3 %", with the current culture's decimal separator.
        /// </summary>
        public double Porcentaje { get; set; } = 0;

        /// <summary>Unidad de la magnitud acumulada (m, m², m³, unidad).</summary>
        public string Unidad { get; set; } = string.Empty;

        /// <summary>Orden del grupo. NaN si no tiene orden asignado.</summary>
        public double Orden { get; set; } = double.NaN;

        /// <summary>Magnitud formateada con su unidad y, si no todos aportaron dato, la cuenta de los que sí.</summary>
        public string MagnitudTexto
        {
            get
            {
                // In counting mode the text is the whole number only, with no unit and no ConDato
                // suffix; Magnitud 7 shows as "7".
                if (EsConteo) return Magnitud.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
                string texto = Magnitud.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
                if (Unidad.Length > 0) texto += " " + Unidad;
                // ConDato is set apart from Elementos, so the suffix appears only when it is
                // strictly lower than the list size. Magnitud 12.5, Unidad "m²", ConDato 3 and 5
                // elements give "12.50 m²  (3/5)".
                if (ConDato < Cantidad) texto += $"  ({ConDato}/{Cantidad})";
                return texto;
            }
        }

        /// <summary>Porcentaje sobre el total, formateado para la columna % — nunca llega nulo.</summary>
        public string PorcentajeTexto => Porcentaje.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + " %";
        public MelmeBex.Helpers.Sectorizar.Rgb Color
        {
            get => _color;
            // The setter always clears the cached brush and notifies both Color and Pincel, even
            // when the value is the same. The next read of Pincel rebuilds the brush from the new
            // colour.
            set { _color = value; _pincel = null; Notificar(nameof(Color)); Notificar(nameof(Pincel)); }
        }

        public System.Windows.Media.SolidColorBrush Pincel
        {
            get
            {
                // The brush is built lazily on the first read after a colour change. It uses only
                // the R, G and B channels of _color, so the brush is always opaque.
                if (_pincel is null)
                {
                    _pincel = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(_color.R, _color.G, _color.B));
                    // A frozen brush cannot be modified, and WPF lets frozen objects be used from
                    // threads other than the one that created them.
                    _pincel.Freeze();
                }
                return _pincel;
            }
        }
        /// <summary>
        /// Rows start with SectorizarMath.SinValor until a colour is assigned.
        /// </summary>
        private Rgb _color = SectorizarMath.SinValor;
        private System.Windows.Media.SolidColorBrush? _pincel;

        public bool Marcada
        {
            get => _marcada;
            set { if (_marcada == value) return; _marcada = value; Notificar(nameof(Marcada)); }
        }
        /// <summary>
        /// Rows start ticked, whereas CategoriaSectorizar starts unticked.
        /// </summary>
        private bool _marcada = true;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Shared by Color and Marcada. Changing Magnitud, Porcentaje, Unidad or other plain
        /// properties after binding does not update the grid.
        /// </summary>
        private void Notificar(string nombre) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nombre));
    }
}
