namespace App.BrickEdges
{
    /// <summary>Opciones de la creacion de plantillas.</summary>
    public sealed class TemplateOptions
    {
        /// <summary>Si es true, las plantillas que ya existen se actualizan.</summary>
        public bool ActualizarPlantillas { get; set; }
    }
}
