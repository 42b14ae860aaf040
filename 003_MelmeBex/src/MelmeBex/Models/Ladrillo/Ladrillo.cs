namespace MelmeBex.Models.Ladrillo
{
    #region ENUMS (Tipos Públicos)

    /// <summary>Tipo de barra de refuerzo del aligerado.</summary>
    public enum TipoBarraAligerado { Positivo, Baston, Balancin, Volado, Temperatura }

    /// <summary>Forma de los aligerantes del aligerado.</summary>
    public enum FormaAligerante { Bloque, Bovedilla, Caseton, Recuperable }

    /// <summary>Motivo de continuidad.</summary>
    public enum MotivoContinuo { DelVecino, MismoSentido, OtroSentido, SinVigas, SinVecinos }

    /// <summary>Sentido de la correa que viene del tramo vecino.</summary>
    public enum SentidoVecina { Igual, Otro, SinApoyos }

    /// <summary>Estado de la pieza.</summary>
    public enum EstadoPieza { Entera, Borde }

    /// <summary>Extremo de una vigueta.</summary>
    public enum ExtremoVigueta { Exterior, Continuo, Junta, Libre }
    #endregion
}
