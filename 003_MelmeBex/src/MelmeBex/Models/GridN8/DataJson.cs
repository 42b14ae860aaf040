/*
 * Holds grid-tool settings as plain properties, with defaults set in the constructor: yes/no flags
 * stored as "Si" or "No" strings, empty selections, a length of 30 and an empty category list.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.GridN8
{
    public class DataJson
    {
        public string Check_OneParameter { get; set; }

        public string Check_TwoParameter { get; set; }

        public string CB_HV { get; set; }

        public string CB_H { get; set; }

        public string CB_V { get; set; }

        public int Columna_Longitud { get; set; }

        public string Formato_SoloEjes { get; set; }

        public List<string> Categorias { get; set; }

        public DataJson()
        {
            this.Check_OneParameter = "Si";
            this.Check_TwoParameter = "No";
            this.CB_HV = string.Empty;
            this.CB_H = string.Empty;
            this.CB_V = string.Empty;
            this.Columna_Longitud = 30;
            this.Formato_SoloEjes = "Si";
            this.Categorias = new List<string>();
        }
    }
}
