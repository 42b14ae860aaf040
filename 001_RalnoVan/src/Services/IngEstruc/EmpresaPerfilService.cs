/*
 * Stores company and engineer data for calculation reports in one JSON file shared by every
 * project, and project data in a separate JSON file per project name, both under the user's
 * application data folder. Cargar reads both files through Leer and merges them into one
 * EmpresaInfo. Guardar splits an EmpresaInfo back into the two shapes and writes both files
 * through Escribir. Saving from any project therefore rewrites the shared company data seen by
 * every other project.
 */
using System;
using System.IO;
using System.Text.Json;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Mantiene los datos de identificación de la memoria entre sesiones del programa.
    ///
    /// Archivo compartido por todos los proyectos
    /// (%APPDATA%\Evvilin\IngEstruc\empresa.json): el logo, la firma y los datos del ingeniero
    /// se capturan una sola vez y aparecen en todas las memorias.
    /// </summary>
    public static partial class EmpresaPerfilService
    {
        /// <summary>
        /// Recomputed on each use from the current user's roaming application data folder.
        /// </summary>
        private static string Carpeta =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "IngEstruc");
        private static string RutaPerfil => Path.Combine(Carpeta, "empresa.json");

        /// <summary>Datos del proyecto son por proyecto: se guarda un archivo distinto para cada uno.</summary>
        private static string RutaProyecto(string proyecto)
        {
            // All blank project names share the "default" file.
            string nombre = string.IsNullOrWhiteSpace(proyecto) ? "default" : proyecto;
            // Each character not allowed in file names becomes '_', so "Torre A/B" maps to
            // proyecto_Torre A_B.json; names that differ only in such characters share one file.
            foreach (char c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            return Path.Combine(Carpeta, "proyecto_" + nombre + ".json");
        }

        /// <summary>Archivo compartido por todos los proyectos.</summary>
        private sealed class Perfil
        {
            public string NombreEmpresa { get; set; } = "";
            public string Direccion { get; set; } = "";
            public string Ciudad { get; set; } = "";
            public string Telefono { get; set; } = "";
            public string Email { get; set; } = "";
            public string NombreIngeniero { get; set; } = "";
            public string TituloIngeniero { get; set; } = "";
            public string NumeroLicencia { get; set; } = "";
            public string NormaDiseno { get; set; } = "";
            /// <summary>
            /// The logo and signature bytes are stored inside the JSON itself, where
            /// System.Text.Json writes byte arrays as Base64 strings.
            /// </summary>
            public byte[] LogoBytes { get; set; }
            public byte[] FirmaBytes { get; set; }
        }

        /// <summary>Datos específicos de un proyecto.</summary>
        private sealed class Proyecto
        {
            public string NombreProyecto { get; set; } = "";
            public string NumeroProyecto { get; set; } = "";
            public string UbicacionProyecto { get; set; } = "";
            public string Cliente { get; set; } = "";
            public string Revision { get; set; } = "";
        }

        /// <summary>
        /// Une ambos archivos. Lo que no esté guardado queda con sus valores por omisión.
        /// </summary>
        public static EmpresaInfo Cargar(string proyecto)
        {
            // These three start as empty strings and are replaced only by non-blank stored values,
            // so a blank saved value never overwrites them.
            var e = new EmpresaInfo
            {
                TituloIngeniero = "",
                NormaDiseno = "",
                Revision = ""
            };
            // A null result leaves every company field at its EmpresaInfo default.
            var p = Leer<Perfil>(RutaPerfil);
            if (p != null)
            {
                // Plain fields are copied as read, even when blank.
                e.NombreEmpresa = p.NombreEmpresa;
                e.Direccion = p.Direccion;
                e.Ciudad = p.Ciudad;
                e.Telefono = p.Telefono;
                e.Email = p.Email;
                e.NombreIngeniero = p.NombreIngeniero;
                if (!string.IsNullOrWhiteSpace(p.TituloIngeniero)) e.TituloIngeniero = p.TituloIngeniero;
                e.NumeroLicencia = p.NumeroLicencia;
                if (!string.IsNullOrWhiteSpace(p.NormaDiseno)) e.NormaDiseno = p.NormaDiseno;
                e.LogoBytes = p.LogoBytes;
                e.FirmaBytes = p.FirmaBytes;
            }
            // The project file is found by the same cleaned name that Guardar writes to.
            var pr = Leer<Proyecto>(RutaProyecto(proyecto));
            if (pr != null)
            {
                e.NombreProyecto = pr.NombreProyecto;
                e.NumeroProyecto = pr.NumeroProyecto;
                e.UbicacionProyecto = pr.UbicacionProyecto;
                e.Cliente = pr.Cliente;
                if (!string.IsNullOrWhiteSpace(pr.Revision)) e.Revision = pr.Revision;
            }
            return e;
        }

        /// <summary>Separa los datos de empresa (únicos) de los del proyecto abierto.</summary>
        public static void Guardar(EmpresaInfo e, string proyecto)
        {
            // The company file is written first, then the project file; both are written on every
            // save, even when only one part changed.
            Escribir(RutaPerfil, new Perfil
            {
                NombreEmpresa = e.NombreEmpresa, Direccion = e.Direccion, Ciudad = e.Ciudad,
                Telefono = e.Telefono, Email = e.Email, NombreIngeniero = e.NombreIngeniero,
                TituloIngeniero = e.TituloIngeniero, NumeroLicencia = e.NumeroLicencia, NormaDiseno = e.NormaDiseno,
                LogoBytes = e.LogoBytes, FirmaBytes = e.FirmaBytes
            });
            // The project fields go only to the file for this project name.
            Escribir(RutaProyecto(proyecto), new Proyecto
            {
                NombreProyecto = e.NombreProyecto, NumeroProyecto = e.NumeroProyecto,
                UbicacionProyecto = e.UbicacionProyecto, Cliente = e.Cliente, Revision = e.Revision
            });
        }
    }
}
