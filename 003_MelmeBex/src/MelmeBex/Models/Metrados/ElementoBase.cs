/*
 * Defines the fields every extracted element carries and how it records the origin of its
 * quantity: FuenteCantidad starts as "Modelo", Suponer overwrites it together with a trace note,
 * and EsMedido reads it back through FuenteDato.EsReal on every access.
 */
using System;
namespace MelmeBex.Models.Metrados
{
    // ==========================================
    // CLASE BASE
    // ==========================================

    public abstract class ElementoBase
    {
        public long ElementId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Nivel { get; set; }
        public string Fase { get; set; }
        public string PartidaS10 { get; set; }

        // ¿De dónde salió la cantidad/área/longitud de este elemento?
        public string FuenteCantidad { get; set; } = "Modelo";

        // Traza opcional (por qué se reemplazó un faltante con un valor supuesto)
        public string NotaCalidad { get; set; }

        public string Vinculo { get; set; }
        public System.DateTime FechaExtraccion { get; set; } = System.DateTime.Now;

        // True cuando el dato viene medido del modelo (no supuesto)
        public bool EsMedido => FuenteDato.EsReal(FuenteCantidad);

        // Registra la fuente de la cantidad y la nota de la traza.
        public void Suponer(string fuente, string nota)
        {
            FuenteCantidad = fuente;
            NotaCalidad = nota;
        }
    }
}
