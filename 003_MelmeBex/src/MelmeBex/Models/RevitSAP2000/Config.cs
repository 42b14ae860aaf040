using System;

namespace MelmeBex.Models.RevitSAP2000
{
    /// <summary>
    /// Constantes de configuración del módulo RevitSAP2000, en un solo lugar.
    /// </summary>
    public static class Config
    {
        /// <summary>Name del PushButton en el ribbon.</summary>
        public const string RibbonButtonName = "RevitSAP2000Cmd";

        /// <summary>Ensamblado/clase canónica del comando.</summary>
        public const string CommandClass = "MelmeBex.Commands.RevitSAP2000.PushButton";

        /// <summary>Name del schema de Extensible Storage en el modelo Revit.</summary>
        public const string SchemaName = "RevitSAP2000Mapping";

        /// <summary>GUID determinista del schema — estable entre sesiones Revit.</summary>
        public static readonly Guid SchemaGuid = new("C8F4B0E2-5A73-4D9B-AC1F-8E2A4B6D3F59");
    }
}
