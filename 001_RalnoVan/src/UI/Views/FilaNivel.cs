/*
 * Holds one editable row of the level table: name and elevation text, height text, error flags,
 * and a status tooltip and colour, each raising change notifications through Cambiar. The
 * elevation is kept both as text and as an exact value. FijarCota stores metres together with the
 * text it formats, and Cota parses the current text with that pair. Id, Estado, the prefix and the
 * chip brushes raise no notifications.
 */
using System.Windows.Media;
using RalnoVan.Helpers;
using NivelesRejillas = RalnoVan.Helpers.NivelesRejillas;

namespace RalnoVan.UI.Views;

/// <summary>
/// Una fila de la tabla de niveles: un nivel de Revit existente o uno nuevo que se creará al guardar. Lleva
/// además el diagnóstico de la cota, para que la ventana lo pinte sin volver a calcularlo.
/// </summary>
public sealed class FilaNivel : Notificable
{
    /// <summary>
    /// The height text starts as a dash until a height is written.
    /// </summary>
    private string _nombre = "", _cotaTexto = "", _alturaTexto = "—", _estadoTip = "";
    private bool _errorNombre, _errorCota;
    private System.Windows.Media.Brush _estadoColor = System.Windows.Media.Brushes.Transparent;
    /// <summary>
    /// Set only by FijarCota; Cota hands both to the parser along with the current text.
    /// </summary>
    private string? _cotaTextoExacto;
    private double _cotaExacta;

    /// <summary>Id del nivel: null cuando la fila es nueva y se creará al aplicar.</summary>
    public long? Id { get; set; }

    public string NombreOriginal { get; set; } = "";

    public string Nombre
    {
        get => _nombre;
        set => Cambiar(ref _nombre, value, nameof(Nombre));
    }

    public string CotaTexto
    {
        get => _cotaTexto;
        set => Cambiar(ref _cotaTexto, value, nameof(CotaTexto));
    }
    public double CotaOriginal { get; set; }

    public string AlturaTexto
    {
        get => _alturaTexto;
        set => Cambiar(ref _alturaTexto, value, nameof(AlturaTexto));
    }

    /// <summary>Estado del nivel frente al modelo; por defecto, nuevo.</summary>
    public NivelesRejillas.EstadoNivel Estado { get; set; } = NivelesRejillas.EstadoNivel.Nuevo;

    public bool Derivada { get; set; }

    /// <summary>Prefijo del nombre, p. ej. <c>"01. "</c>.</summary>
    public string Prefijo { get; set; } = "";

    /// <summary>La sigla del grupo, para el chip.</summary>
    public string Sigla { get; set; } = "";

    public System.Windows.Media.Brush? FondoChip { get; set; }

    public System.Windows.Media.Brush? TextoChip { get; set; }

    /// <summary>
    /// The chip shows only when a group abbreviation is set.
    /// </summary>
    public bool TieneChip => Sigla.Length > 0;

    /// <summary>El nombre visible del nivel: el prefijo más el nombre sin espacios sobrantes.</summary>
    public string NombreCompleto => Prefijo + Nombre.Trim();

    /// <summary>Marca de error en el nombre.</summary>
    public bool ErrorNombre
    {
        get => _errorNombre;
        set => Cambiar(ref _errorNombre, value, nameof(ErrorNombre));
    }

    /// <summary>Marca de error en la cota.</summary>
    public bool ErrorCota
    {
        get => _errorCota;
        set => Cambiar(ref _errorCota, value, nameof(ErrorCota));
    }

    /// <summary>La cota leída del texto; null si no es un número válido. Si el texto no cambió desde
    /// <see cref="FijarCota"/>, vale la cota exacta fijada.</summary>
    public double? Cota
    {
        get
        {
            // A failed parse gives null rather than zero, so callers must handle a row with no
            // valid elevation.
            if (!NivelesRejillas.NumeroTabla.TryLeer(CotaTexto, _cotaTextoExacto, _cotaExacta, out var m))
                return null;
            return m;
        }
    }

    /// <summary>
    /// Fija la cota en metros y reescribe su texto, guardando el valor exacto.
    /// </summary>
    public void FijarCota(double metros)
    {
        // The exact value and its text are stored before the text is assigned, so anything
        // reacting to the CotaTexto notification already reads the matching Cota.
        _cotaExacta = metros;
        _cotaTextoExacto = NivelesRejillas.NumeroTabla.Metros(metros);
        CotaTexto = _cotaTextoExacto;
    }

    public string EstadoTip
    {
        get => _estadoTip;
        set => Cambiar(ref _estadoTip, value, nameof(EstadoTip));
    }

    public System.Windows.Media.Brush EstadoColor
    {
        get => _estadoColor;
        set => Cambiar(ref _estadoColor, value, nameof(EstadoColor));
    }
}
