namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Resultado del <see cref="NaveConexionReglas.Resolver"/>: la geometría del
    /// detalle de nudo, pieza por pieza, lista para dibujar.
    /// </summary>
    public sealed class DetalleNudo
    {
        /// <summary>Pies en un milímetro.</summary>
        private const double Ft = 0.0032808398950131233;

        /// <summary>Verdadero si va apernada, falso si va soldada.</summary>
        public bool Apernada { get; set; }

        /// <summary>Largo en planta de la cartela, en pies.</summary>
        public double CartelaLargoFt   { get; set; }
        /// <summary>Canto vertical de la cartela, en pies.</summary>
        public double CartelaCantoFt   { get; set; }
        /// <summary>Espesor del alma de la cartela, en pies.</summary>
        public double CartelaAlmaFt    { get; set; }
        /// <summary>Espesor de las alas de la cartela, en pies.</summary>
        public double CartelaAlaFt     { get; set; }

        /// <summary>Espesor de la chapa de unión, en pies.</summary>
        public double PlacaEspesorFt   { get; set; }
        /// <summary>Ancho de la chapa de unión, en pies.</summary>
        public double PlacaAnchoFt     { get; set; }
        /// <summary>Alto de la chapa de unión, en pies.</summary>
        public double PlacaAltoFt      { get; set; }

        /// <summary>Número de filas de pernos.</summary>
        public int PernosFilas { get; set; }
        /// <summary>Número de columnas de pernos.</summary>
        public int PernosColumnas { get; set; }
        /// <summary>Diámetro del perno, en pies.</summary>
        public double PernoDiamFt      { get; set; }
        /// <summary>Largo del perno, en pies.</summary>
        public double PernoLargoFt     { get; set; }

        /// <summary>Espesor de los rigidizadores del alma de la columna, en pies.</summary>
        public double RigidizadorEspesorFt { get; set; }
        /// <summary>Lado del filete de la soldadura, en pies.</summary>
        public double SoldaduraLadoFt      { get; set; }

        /// <summary>Total de pernos del nudo.</summary>
        public int TotalPernos => PernosFilas * PernosColumnas;

        /// <summary>Resumen legible de la conexión.</summary>
        public string Descripcion => Apernada
            ? $"Apernada · {TotalPernos} Ø{PernoDiamFt / Ft:0} · PL {PlacaEspesorFt / Ft:0} mm"
            : $"Soldada · filete {SoldaduraLadoFt / Ft:0} mm";
    }
}
