/*
 * Holds the settings of one view template as plain properties. Name, discipline, description and
 * preset live on this object. Scale, detail level, visual style, graphics, overrides, filters,
 * worksets and the rest are forwarded one by one to the ViewPropertiesSettings object in
 * ViewProperties. The forwarding properties keep no state of their own, so a binding on Scale and
 * code that reads ViewProperties.Scale reach the same stored value. Replacing ViewProperties moves
 * every forwarded property to the new object at once. ShowHiddenLines is the one display setting
 * kept only here, and both constructors leave ViewProperties pointing at a fresh settings object.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.ViewTemplates
{
    /// <summary>
    /// Configuración de una plantilla de vista temporal que se puede aplicar
    /// a las vistas seleccionadas en un proyecto de Revit.
    /// Esta clase SOLO contiene datos plain (POCO) para permitir binding WPF
    /// simple y evitar dependencias innecesarias con Revit API.
    /// </summary>
    public sealed class ViewTemplateConfiguration
    {
        /// <summary>
        /// Nombre descriptivo de la plantilla (ej: "Arquitectura A.1_1.100").
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Disciplina asociada a la plantilla (Arquitectura, Estructura, MEP…).
        /// </summary>
        public TemplateDiscipline Discipline { get; set; }

        /// <summary>
        /// Descripción usada por el usuario para dar contexto.
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// Preset de escala/detalle asociado (ej: "1:50/1:100").
        /// </summary>
        public TemplatePreset Preset { get; set; }

        // Propiedades "planas" para binding directo en la UI

        /// <summary>
        /// Escala de la vista (alias de ViewProperties.Scale).
        /// </summary>
        public int Scale
        {
            // Every forwarding getter and setter dereferences ViewProperties on each call, so
            // ViewProperties must not be null. If it is null, reading or writing any of these
            // properties throws NullReferenceException.
            get => ViewProperties.Scale;
            set => ViewProperties.Scale = value;
        }

        /// <summary>
        /// Nivel de detalle (alias de ViewProperties.DetailLevel).
        /// </summary>
        public TemplateDetailLevel DetailLevel
        {
            get => ViewProperties.DetailLevel;
            set => ViewProperties.DetailLevel = value;
        }

        /// <summary>
        /// Estilo visual de la vista (alias de ViewProperties.VisualStyle).
        /// </summary>
        public VisualStyle VisualStyle
        {
            get => ViewProperties.VisualStyle;
            set => ViewProperties.VisualStyle = value;
        }

        /// <summary>
        /// Configuración de sombras (alias de ViewProperties.Shadows).
        /// </summary>
        public ShadowSettings Shadows
        {
            get => ViewProperties.Shadows;
            set => ViewProperties.Shadows = value;
        }

        /// <summary>
        /// Configuración de líneas a mano alzada (alias de ViewProperties.SketchLines).
        /// </summary>
        public SketchSettings Sketch
        {
            get => ViewProperties.SketchLines;
            set => ViewProperties.SketchLines = value;
        }

        /// <summary>
        /// Configuración de iluminación (alias de ViewProperties.Lighting).
        /// </summary>
        public LightingSettings Lighting
        {
            get => ViewProperties.Lighting;
            set => ViewProperties.Lighting = value;
        }

        /// <summary>
        /// Configuración de fondo (alias de ViewProperties.Background).
        /// </summary>
        public BackgroundSettings Background
        {
            get => ViewProperties.Background;
            set => ViewProperties.Background = value;
        }

        /// <summary>
        /// Configuración de cropbox (alias de ViewProperties.Crop).
        /// </summary>
        public CropSettings Crop
        {
            get => ViewProperties.Crop;
            set => ViewProperties.Crop = value;
        }

        /// <summary>
        /// Configuración de fase (alias de ViewProperties.Phase).
        /// </summary>
        public PhaseSettings Phase
        {
            get => ViewProperties.Phase;
            set => ViewProperties.Phase = value;
        }

        /// <summary>
        /// Graphic overrides por categoría (alias de ViewProperties.ModelOverrides).
        /// </summary>
        public List<CategoryOverrideSettings> CategoryOverrides
        {
            // The setter hands the value, null included, straight to ViewProperties.ModelOverrides
            // with no check of its own. The same holds for the other list properties below.
            get => ViewProperties.ModelOverrides;
            set => ViewProperties.ModelOverrides = value;
        }

        /// <summary>
        /// Filtros avanzados (alias de ViewProperties.AdvancedFilters).
        /// </summary>
        public List<AdvancedViewFilter> AdvancedFilters
        {
            get => ViewProperties.AdvancedFilters;
            set => ViewProperties.AdvancedFilters = value;
        }

        /// <summary>
        /// Overrides de subcategoría (alias de ViewProperties.SubcategoryOverrides).
        /// </summary>
        public List<SubcategoryOverride> SubcategoryOverrides
        {
            get => ViewProperties.SubcategoryOverrides;
            set => ViewProperties.SubcategoryOverrides = value;
        }

        /// <summary>
        /// Visibilidad de worksets (alias de ViewProperties.WorksetOverrides).
        /// </summary>
        public List<WorksetVisibility> WorksetOverrides
        {
            get => ViewProperties.WorksetOverrides;
            set => ViewProperties.WorksetOverrides = value;
        }

        /// <summary>
        /// Configuración avanzada de gráficos (alias de ViewProperties.AdvancedGraphics).
        /// </summary>
        public AdvancedGraphicsSettings AdvancedGraphics
        {
            get => ViewProperties.AdvancedGraphics;
            set => ViewProperties.AdvancedGraphics = value;
        }

        /// <summary>
        /// Configuración avanzada de entourage (alias de ViewProperties.Entourage).
        /// </summary>
        public EntourageSettings Entourage
        {
            get => ViewProperties.Entourage;
            set => ViewProperties.Entourage = value;
        }

        /// <summary>
        /// Si se debe mostrar líneas ocultas.
        /// </summary>
        public bool ShowHiddenLines { get; set; } = false;

        // ------------------------------------------------------------------
        //  Constructores
        // ------------------------------------------------------------------

        public ViewTemplateConfiguration()
        {
            // Inicializar ViewProperties con defaults
            ViewProperties = new ViewPropertiesSettings();
        }

        /// <summary>
        /// The discipline is written twice, on this object and on the new settings object, so the
        /// two start in agreement. After construction, the Discipline setter changes only this
        /// object's copy and leaves ViewProperties.Discipline as it was.
        /// </summary>
        public ViewTemplateConfiguration(string name, TemplateDiscipline discipline)
        {
            // A null name throws ArgumentNullException before anything else is set, so the caller
            // never receives a half-built configuration.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Discipline = discipline;
            // Field initializers run before the constructor body, so this assignment replaces the
            // settings object that the ViewProperties initializer created.
            ViewProperties = new ViewPropertiesSettings 
            { 
                Discipline = discipline 
            };
        }

        /// <summary>
        /// Configuración específica para mostrar/ocultar propiedades de vista.
        /// </summary>
        public ViewPropertiesSettings ViewProperties { get; set; } = new ViewPropertiesSettings();
    }
}
