/*
 * Plain editable containers for the work and the two contracting parties. Strings default to
 * empty, each party object is created per instance, and the date defaults to today.
 */
using System;

namespace MelmeBex.Models.Contratos
{
    /// <summary>Datos de una parte contractual (propietario o contratista).</summary>
    public sealed class ParteContractual
    {
        public string Nombre { get; set; } = "";
        public string Documento { get; set; } = ""; // DNI / RUC / identificación fiscal
        public string Domicilio { get; set; } = "";
        public string Representante { get; set; } = "";
        public string DocumentoRepresentante { get; set; } = "";
    }

    /// <summary>
    /// Datos identificatorios de la obra, editables. La app no puede adivinar
    /// propietario ni identificaciones fiscales reales, así que este bloque nunca
    /// se autodeduce.
    /// </summary>
    public sealed class ContratoProjectData
    {
        public string NombreObra { get; set; } = "";
        public string DireccionObra { get; set; } = "";

        /// <summary>
        /// Each instance creates separate party objects, so by default editing the owner never
        /// changes the contractor.
        /// </summary>
        public ParteContractual Propietario { get; set; } = new ParteContractual();
        public ParteContractual Contratista { get; set; } = new ParteContractual();

        public string ResponsableTecnico { get; set; } = "";
        public string ColegiaturaResponsable { get; set; } = "";

        /// <summary>Ref./N.º del presupuesto de referencia.</summary>
        public string ReferenciaPresupuesto { get; set; } = "";

        /// <summary>Jurisdicción ordinaria/arbitral para el formato completo, según país.</summary>
        public string Jurisdiccion { get; set; } = "";

        /// <summary>
        /// DateTime.Today is the local date at midnight when the object is constructed.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Today;

        /// <summary>
        /// Unlike the other strings this has no initializer, so it starts as null rather than "".
        /// </summary>
        private string logoPath;
        /// <summary>Logo institucional (PNG/JPG), opcional.</summary>
        public string LogoPath { get => logoPath; set => logoPath = value; }
    }
}
