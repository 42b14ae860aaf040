/*
 * Supplies the items for a view-template library. ChipTipo is one checkable filter chip with a
 * view type and a count, and TemplateDisplayItem wraps one ViewTemplateConfiguration as a card.
 * Each card takes its type from the preset and builds its discipline brushes once in the
 * constructor. It maps detail level, visual style, sketch and shadow settings to label text and to
 * preview drawing parameters. The preview shapes come from a static table that is built once per
 * type and shared by every card, which is why all geometries and brushes are frozen. Only the
 * selection flags raise PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using MelmeBex.Localization;
using MelmeBex.Models.ViewTemplates;

namespace MelmeBex.UI.Views
{
    /// <summary>Ficha de un tipo de vista dentro de la biblioteca.</summary>
    public sealed class ChipTipo : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Marcado; Estado is derived from it.
        /// </summary>
        private bool _marcado;

        /// <summary>
        /// Tipo is nullable, and TextoTipo treats null as the all-types label.
        /// </summary>
        public ChipTipo(TipoVista? tipo, string texto, int cantidad)
        {
            Tipo = tipo;
            Texto = texto;
            Cantidad = cantidad;
        }

        public TipoVista? Tipo { get; }

        public string Texto { get; }

        public int Cantidad { get; }

        public bool Marcado
        {
            get => _marcado;
            set
            {
                if (_marcado == value) return;
                _marcado = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcado)));
                // Estado depends on _marcado, so it must be announced as well, or a binding on
                // Estado would keep its old value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Estado)));
            }
        }

        /// <summary>
        /// Returns a non-localized key: "Selected" when checked and an empty string otherwise.
        /// </summary>
        public string Estado => _marcado ? "Selected" : string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Presentación de cada plantilla de vista en la biblioteca.</summary>
    public class TemplateDisplayItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        /// <summary>
        /// These brushes are fixed at construction. Later changes to the configuration's discipline
        /// or style do not recolour the card.
        /// </summary>
        private readonly Brush _linea;
        private readonly Brush _poche;
        private readonly Brush _relleno;
        private readonly Brush _insignia;

        public TemplateDisplayItem(ViewTemplateConfiguration config)
        {
            Configuration = config;
            // Tipo must be a key of Dibujos, because the preview properties index it directly and
            // a missing key throws KeyNotFoundException.
            Tipo = TiposDeVista.De(config.Preset);

            var color = DisciplinaColor(config.Discipline);
            _linea = Congelar(new SolidColorBrush(color));
            // An alpha of 215 out of 255 makes the poche about 84% opaque. The badge background,
            // at 30, is about 12%.
            _poche = Congelar(new SolidColorBrush(Color.FromArgb(215, color.R, color.G, color.B)));
            _insignia = Congelar(new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B)));

            byte relleno;
            // Area templates always get a fill alpha of 60, whatever the visual style. Otherwise
            // shaded and hidden-line styles get 48, Realistic gets 80, and wireframe or any other
            // style gets 0.
            if (Tipo == TipoVista.Area) relleno = 60;
            else switch (config.VisualStyle)
            {
                case VisualStyle.Shaded:
                case VisualStyle.ShadedWithEdges:
                case VisualStyle.HiddenLine:
                    relleno = 48; break;
                case VisualStyle.Realistic:
                    relleno = 80; break;
                default:
                    relleno = 0; break;
            }
            // A zero alpha reuses the shared transparent brush instead of creating a new one.
            _relleno = relleno == 0
                ? Brushes.Transparent
                : Congelar(new SolidColorBrush(Color.FromArgb(relleno, color.R, color.G, color.B)));
        }

        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared and used from any
        /// thread. The method returns the same brush so it can be used inline.
        /// </summary>
        private static Brush Congelar(SolidColorBrush b)
        {
            b.Freeze();
            return b;
        }

        public ViewTemplateConfiguration Configuration { get; }

        public TipoVista Tipo { get; }

        public string Name => Configuration.Name;

        public string NombreCorto => TiposDeVista.NombreCorto(Configuration.Name);

        public string Description => Configuration.Description ?? string.Empty;

        /// <summary>
        /// Upper-cases the localized type label using the rules of the current culture.
        /// </summary>
        public string TipoTexto => TextoTipo(Tipo).ToUpper(System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Example: a Scale of 100 gives "1:100".
        /// </summary>
        public string ScaleText => string.Format("1:{0}", Configuration.Scale);

        public string DetailLevelText
        {
            get
            {
                // Any level other than Coarse or Fine, including Medium, shows the Medium text.
                switch (Configuration.DetailLevel)
                {
                    case TemplateDetailLevel.Coarse: return Lang.Get("VTM_DetailLevel_Coarse");
                    case TemplateDetailLevel.Fine:   return Lang.Get("VTM_DetailLevel_Fine");
                    default:                         return Lang.Get("VTM_DetailLevel_Medium");
                }
            }
        }

        public string EstiloTexto
        {
            get
            {
                string texto;
                switch (Configuration.VisualStyle)
                {
                    case VisualStyle.Wireframe: texto = Lang.Get("VTM_Style_Wireframe"); break;
                    case VisualStyle.HiddenLine: texto = Lang.Get("VTM_Style_HiddenLine"); break;
                    case VisualStyle.Shaded: texto = Lang.Get("VTM_Style_Shaded"); break;
                    case VisualStyle.ShadedWithEdges: texto = Lang.Get("VTM_Style_ShadedEdges"); break;
                    case VisualStyle.Realistic: texto = Lang.Get("VTM_Style_Realistic"); break;
                    default: texto = Lang.Get("VTM_Style_Standard"); break;
                }
                // A null Shadows block counts as no shadows. When shadows are cast, the localized
                // suffix is added after a middle dot.
                return Configuration.Shadows?.CastShadows == true
                    ? texto + " · " + Lang.Get("VTM_WithShadows")
                    : texto;
            }
        }

        /// <summary>
        /// The four preview layers are indices 0 to 3 of the type's array, in the argument order of
        /// CreatePreviewGeometries.
        /// </summary>
        public Geometry PreviewPoche => Dibujos[Tipo][0];

        public Geometry PreviewSuperficie => Dibujos[Tipo][1];

        public Geometry PreviewTrazo => Dibujos[Tipo][2];

        public Geometry PreviewFino => Dibujos[Tipo][3];

        public Brush PreviewLineBrush => _linea;

        public Brush PreviewPocheBrush => _poche;

        public Brush PreviewFillBrush => _relleno;

        public Brush InsigniaFondo => _insignia;

        /// <summary>Curva en croquis: que se sepa que el croquis sí cambia el dibujo.</summary>
        public DoubleCollection PreviewTrazoCroquis
        {
            get
            {
                // Returns a dash pattern of 4 on and 2 off when sketch lines are enabled, and
                // null, which means a solid line, otherwise. A new collection is created on every
                // read.
                return Configuration.Sketch?.EnableSketchLines == true
                    ? new DoubleCollection { 4, 2 }
                    : null;
            }
        }

        public double PreviewStroke
        {
            get
            {
                // Finer detail draws thinner preview lines: Fine is 1.4, Coarse is 3.0, and Medium
                // or any other level is 2.0.
                switch (Configuration.DetailLevel)
                {
                    case TemplateDetailLevel.Fine: return 1.4;
                    case TemplateDetailLevel.Coarse: return 3.0;
                    default: return 2.0;
                }
            }
        }

        /// <summary>
        /// This is half of PreviewStroke with a floor of 0.6. Fine gives 0.7, Medium 1.0 and Coarse
        /// 1.5, so with these widths the floor never applies.
        /// </summary>
        public double PreviewStrokeThin => Math.Max(0.6, PreviewStroke * 0.5);

        /// <summary>
        /// The shadow shows only when shadows are cast and the type has a surface layer. Cielo and
        /// Seccion have an empty surface, so they never show it.
        /// </summary>
        public System.Windows.Visibility PreviewShadowVisibility =>
            Configuration.Shadows != null && Configuration.Shadows.CastShadows && !PreviewSuperficie.IsEmpty()
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Only IsSelected is announced, since no other property of the card is derived
                // from it.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Cómo quedaría una vista de cada tipo: poche, superficie, trazo y meta-trazo.
        /// </summary>
        private static readonly Dictionary<TipoVista, Geometry[]> Dibujos = CrearDibujos();

        /// <summary>
        /// Each of the eight entries passes poche, surface, stroke and fine path data in that
        /// order. An empty string gives Geometry.Empty for that layer.
        /// </summary>
        private static Dictionary<TipoVista, Geometry[]> CrearDibujos() =>
            new Dictionary<TipoVista, Geometry[]>
            {
                [TipoVista.Planta] = CreatePreviewGeometries(
                    "M10,8 H110 V66 H10 Z M14,12 V62 H106 V12 Z M60,12 H63 V40 H60 Z M63,37 H106 V40 H63 Z",
                    "M14,12 H106 V62 H14 Z",
                    "M26,62 V46 M26,46 A16,16 0 0 1 42,62",
                    "M78,8 V12 M92,8 V12 M78,10 H92 M74,48 H98 V58 H74 Z M24,20 H44 V30 H24 Z"),
                [TipoVista.Cielo] = CreatePreviewGeometries(
                    "M10,8 H110 V66 H10 Z M14,12 V62 H106 V12 Z",
                    "",
                    "M30,21 H40 V28 H30 Z M80,21 H90 V28 H80 Z M30,46 H40 V53 H30 Z M80,46 H90 V53 H80 Z M57,34 H63 V40 H57 Z",
                    "M14,25 H106 M14,37 H106 M14,49 H106 M32,12 V62 M50,12 V62 M68,12 V62 M86,12 V62"),
                [TipoVista.Area] = CreatePreviewGeometries(
                    "M10,8 H110 V66 H10 Z M12,10 V64 H108 V10 Z",
                    "M14,12 H58 V62 H14 Z M62,12 H106 V36 H62 Z M62,40 H106 V62 H62 Z",
                    "M60,10 V64 M60,38 H108",
                    "M28,34 H44 M30,38 H42 M76,22 H92 M78,26 H90 M76,50 H92 M78,54 H90"),
                [TipoVista.Alzado] = CreatePreviewGeometries(
                    "M6,62 H114 V65 H6 Z",
                    "M18,62 V28 L60,12 L102,28 V62 Z",
                    "M18,62 V28 L60,12 L102,28 V62",
                    "M28,36 H42 V48 H28 Z M78,36 H92 V48 H78 Z M53,42 H67 V62 H53 Z M28,42 H42 M78,42 H92"),
                [TipoVista.Seccion] = CreatePreviewGeometries(
                    "M10,10 H110 V14 H10 Z M10,36 H110 V40 H10 Z M8,62 H112 V66 H8 Z " +
                    "M10,14 H14 V36 H10 Z M106,14 H110 V36 H106 Z M10,40 H14 V62 H10 Z M106,40 H110 V62 H106 Z",
                    "",
                    "M36,62 V57 H42 V52 H48 V47 H54 V42 H60 V40",
                    "M74,40 V62 M88,40 V62 M74,44 H88 M74,14 V36 M88,14 V36 M74,18 H88"),
                [TipoVista.Detalle] = CreatePreviewGeometries(
                    "M10,40 H52 V48 H10 Z M68,40 H110 V48 H68 Z",
                    "M52,6 H68 V70 H52 Z",
                    "M52,6 V70 M68,6 V70 M10,40 H52 M10,48 H52 M68,40 H110 M68,48 H110",
                    "M52,18 L68,10 M52,28 L68,20 M52,60 L68,52 M52,70 L68,62 M10,56 H52 M10,53 V59 M52,53 V59"),
                [TipoVista.Vista3D] = CreatePreviewGeometries(
                    "",
                    "M16,26 L60,10 L104,26 L60,42 Z M16,26 V54 L60,70 V42 Z M60,42 L104,26 V54 L60,70 Z",
                    "M16,26 L60,10 L104,26 L60,42 Z M16,26 V54 L60,70 L104,54 V26 M60,42 V70",
                    "M68,48 L96,38 M68,58 L96,48 M24,40 L52,50"),
                [TipoVista.Recorrido] = CreatePreviewGeometries(
                    "M55,70 H65 L60,62 Z",
                    "M8,14 L44,30 V56 L8,68 Z M112,14 L76,30 V56 L112,68 Z",
                    "M8,14 L44,30 V56 L8,68 M112,14 L76,30 V56 L112,68 M44,56 H76",
                    "M60,62 C58,54 62,46 60,38 M44,30 H76")
            };

        /// <summary>La ruta se analiza y se congela una sola vez por tipo, no por ficha.</summary>
        internal static Geometry ParseGeometry(string datos)
        {
            // Empty data returns the shared Geometry.Empty, which PreviewShadowVisibility detects
            // with IsEmpty.
            if (string.IsNullOrEmpty(datos)) return Geometry.Empty;
            // Parse reads WPF path markup and throws on malformed data. Because this runs inside
            // the static initializer, such an error would leave the whole type unusable.
            var g = Geometry.Parse(datos);
            // Freezing lets every card of the same type share one geometry instance.
            g.Freeze();
            return g;
        }

        /// <summary>
        /// The array order fixes the indices the Preview properties read: 0 is poche, 1 surface, 2
        /// stroke and 3 fine.
        /// </summary>
        internal static Geometry[] CreatePreviewGeometries(string poche, string superficie, string trazo, string fino) =>
            new[] { ParseGeometry(poche), ParseGeometry(superficie), ParseGeometry(trazo), ParseGeometry(fino) };

        /// <summary>Etiqueta legible de un tipo de vista; <c>null</c> para la tarjeta «todas».</summary>
        public static string TextoTipo(TipoVista? tipo) => Lang.Get("VTM_Tipo_" + (tipo?.ToString() ?? "Todas"));

        /// <summary>Color de marca por disciplina (paleta Evvilin).</summary>
        private static System.Windows.Media.Color DisciplinaColor(TemplateDiscipline d)
        {
            // Unlisted disciplines fall back to the default colour. Coordination and Presentation
            // have colours here that ColorDe does not have.
            switch (d)
            {
                case TemplateDiscipline.Structure:    return Color.FromRgb(0xC0, 0x00, 0x00);
                case TemplateDiscipline.Mechanical:   return Color.FromRgb(0x00, 0x8C, 0x3C);
                case TemplateDiscipline.Electrical:   return Color.FromRgb(0xDC, 0x96, 0x00);
                case TemplateDiscipline.Plumbing:     return Color.FromRgb(0x00, 0x78, 0xC8);
                case TemplateDiscipline.Coordination: return Color.FromRgb(0x78, 0x50, 0xA0);
                case TemplateDiscipline.Presentation: return Color.FromRgb(0x46, 0x46, 0x46);
                default:                              return Color.FromRgb(0x00, 0x52, 0x93);
            }
        }
    }
}
