/*
 * Keeps one wall's reinforcement settings: type, strengths, top finish, lengths, covers and one
 * steel entry per bar group. The indexer creates a missing group on first read and sends each
 * starter group to the vertical group on the same face, so the two always share one object.
 * PorDefecto builds a config and runs Tipico, which picks diameters and spacings from the wall
 * type and its height in metres. Clonar gives a separate copy that can be edited without touching
 * the source.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Services.MuroEspecial;

/// <summary>
/// Todo lo que el formulario del muro puede pedir: qué es, de qué material y qué acero lleva cada grupo de barras.
/// Los valores iniciales dependen del tipo de muro y de su altura (<see cref="PorDefecto"/>).
/// </summary>
public sealed class ArmadoMuroConfig
{
    /// <summary>Los grupos de acero que se pueden configurar.</summary>
    public static readonly GrupoMuro[] Configurables =
    {
        GrupoMuro.VerticalTierra, GrupoMuro.VerticalLibre, GrupoMuro.Baston,
        GrupoMuro.HorizontalTierra, GrupoMuro.HorizontalLibre, GrupoMuro.Corona,
        GrupoMuro.ZapataInferior, GrupoMuro.ZapataSuperior,
        GrupoMuro.LongInferior, GrupoMuro.LongSuperior,
        GrupoMuro.Dentellon, GrupoMuro.DentellonLong
    };

    public TipoMuro Tipo { get; set; } = TipoMuro.Contencion;
    public double Fc { get; set; } = 21; // MPa
    public double Fy { get; set; } = 420; // MPa

    public bool InvertirTierra { get; set; }
    public bool ConAmarres { get; set; }
    public bool ConArranques { get; set; } = true;
    public bool PataHaciaTalon { get; set; } = true;
    /// <summary>
    /// Tipico overwrites this for each type: Horquilla for cisterns, Recto for basements, Gancho
    /// otherwise. The crown group is left active only when it is Horquilla.
    /// </summary>
    public RemateSuperior Remate { get; set; } = RemateSuperior.Gancho;

    // ---- las dimensiones ----
    public double Traslape { get; set; }
    /// <summary>
    /// These lengths start at zero. FijarParametro keeps them on a 5 mm grid, but the setters
    /// themselves accept any value.
    /// </summary>
    public double PataArranque { get; set; }
    public double LargoBaston { get; set; }
    public double PataCorona { get; set; }
    public double PataZapata { get; set; }
    public double Anclaje { get; set; }
    public double LongitudComercial { get; set; } = 9000; // mm

    // ---- recubrimientos de cada cara ----
    public double RecTierra { get; set; } = 50;          // contra el relleno
    /// <summary>
    /// All covers are in mm. Tipico changes only RecLibre, raising it to 50 for cisterns.
    /// </summary>
    public double RecLibre { get; set; } = 40;           // cara al aire
    public double RecCorona { get; set; } = 50;
    public double RecZapataInferior { get; set; } = 75;
    public double RecZapataSuperior { get; set; } = 50;
    public double RecLateral { get; set; } = 75;
    public double RecExtremos { get; set; } = 50;

    /// <summary>
    /// Keys are controlling groups when entries are added through the indexer. Assigning to this
    /// dictionary directly can still add any key.
    /// </summary>
    public Dictionary<GrupoMuro, AceroGrupo> Grupos { get; set; } = new();

    /// <summary>Lee un parámetro del modelo; la correspondencia con la propiedad que lo guarda es de un único sitio.</summary>
    public double Parametro(ParametroMuro p) => p switch
    {
        ParametroMuro.Traslape => Traslape,
        ParametroMuro.PataArranque => PataArranque,
        ParametroMuro.LargoBaston => LargoBaston,
        ParametroMuro.PataCorona => PataCorona,
        ParametroMuro.PataZapata => PataZapata,
        _ => Anclaje,
    };

    /// <summary>
    /// Escribe uno y lo lleva a la cuadrícula de 5&#xA0;mm, sin bajar de cero.
    /// </summary>
    public void FijarParametro(ParametroMuro p, double valor)
    {
        // Divides by 5, rounds, multiplies back, then clamps at zero. So 212 becomes 42.4, then
        // 42, then 210, and -7 becomes 0. Math.Round rounds halves to even, so 12.5 gives 2.5,
        // then 2, then 10.
        valor = System.Math.Max(0, System.Math.Round(valor / 5.0) * 5.0);
        switch (p)
        {
            case ParametroMuro.Traslape: Traslape = valor; break;
            case ParametroMuro.PataArranque: PataArranque = valor; break;
            case ParametroMuro.LargoBaston: LargoBaston = valor; break;
            case ParametroMuro.PataCorona: PataCorona = valor; break;
            case ParametroMuro.PataZapata: PataZapata = valor; break;
            // Any value not listed above writes Anclaje, which matches the fallback read in
            // Parametro.
            default: Anclaje = valor; break;
        }
    }

    /// <summary>
    /// Never returns null. A missing group gets a fresh AceroGrupo with its defaults, and that
    /// object is stored, so even a read adds a dictionary entry.
    /// </summary>
    public AceroGrupo this[GrupoMuro grupo]
    {
        get
        {
            // Mapping before the lookup makes ArranqueTierra return the very object for
            // VerticalTierra, so editing one edits the other.
            grupo = Controlador(grupo);
            if (!Grupos.TryGetValue(grupo, out var acero))
            {
                acero = new AceroGrupo();
                Grupos[grupo] = acero;
            }
            return acero;
        }
    }

    /// <summary>
    /// Los arranques comparten el acero de la vertical de su misma cara.
    /// </summary>
    public static GrupoMuro Controlador(GrupoMuro grupo) => grupo switch
    {
        GrupoMuro.ArranqueTierra => GrupoMuro.VerticalTierra,
        GrupoMuro.ArranqueLibre => GrupoMuro.VerticalLibre,
        _ => grupo,
    };

    /// <summary>Copia profunda: no comparte el diccionario de `Grupos` ni sus aceros.</summary>
    public ArmadoMuroConfig Clonar()
    {
        // MemberwiseClone copies the scalars and enums but would leave both configs holding one
        // dictionary.
        var c = (ArmadoMuroConfig)MemberwiseClone();
        // Rebuilding the dictionary with cloned AceroGrupo values keeps later edits on the copy
        // away from the source.
        c.Grupos = Grupos.ToDictionary(par => par.Key, par => par.Value.Clonar());
        return c;
    }

    /// <summary>
    /// The defaults describe a 3000 mm retaining wall. Tipo is set first because Tipico branches on
    /// it.
    /// </summary>
    public static ArmadoMuroConfig PorDefecto(TipoMuro tipo = TipoMuro.Contencion, double altura = 3000) // mm, del muro
    {
        var c = new ArmadoMuroConfig { Tipo = tipo };
        // Tipico writes only the groups it names. Any other groups keep their AceroGrupo defaults.
        c.Tipico(altura);
        return c;
    }

    /// <summary>
    /// Llena los grupos con un armado típico según el tipo de muro y su altura.
    /// </summary>
    public void Tipico(double altura)
    {
        // Height arrives in mm while the bands below are in metres, so 3000 mm gives h = 3.0.
        var h = altura / 1000.0;

        switch (Tipo)
        {
            case TipoMuro.Cisterna:
                tira(GrupoMuro.VerticalTierra, 12, 200);
                tira(GrupoMuro.VerticalLibre, 12, 200);
                // The baston group is stored but switched off for cisterns.
                tira(GrupoMuro.Baston, 12, 200, false);
                tira(GrupoMuro.HorizontalTierra, 12, 200);
                tira(GrupoMuro.HorizontalLibre, 12, 200);
                RecLibre = 50;
                Remate = RemateSuperior.Horquilla;
                break;

            case TipoMuro.Sotano:
                // Earth-face verticals are 12 mm up to 3.5 m and 16 mm above that. For example, h
                // = 4.0 gives 16 mm.
                tira(GrupoMuro.VerticalTierra, h <= 3.5 ? 12 : 16, 200);
                tira(GrupoMuro.VerticalLibre, 12, 250);
                tira(GrupoMuro.Baston, 12, 200, false);
                tira(GrupoMuro.HorizontalTierra, 10, 250);
                tira(GrupoMuro.HorizontalLibre, 10, 250);
                Remate = RemateSuperior.Recto;
                break;

            // This branch serves Contencion and any other type value.
            default: // muro de contención
                // The height bands end at 2.0, 3.5 and 5.0 m. For example, h = 3.0 takes the
                // second band, giving 16 mm at 200 on the earth face with an active baston.
                if (h <= 2.0)
                {
                    tira(GrupoMuro.VerticalTierra, 12, 200);
                    tira(GrupoMuro.VerticalLibre, 10, 250);
                    tira(GrupoMuro.Baston, 12, 200, false);
                    tira(GrupoMuro.HorizontalTierra, 10, 250);
                    tira(GrupoMuro.HorizontalLibre, 10, 250);
                }
                else if (h <= 3.5)
                {
                    tira(GrupoMuro.VerticalTierra, 16, 200);
                    tira(GrupoMuro.VerticalLibre, 12, 250);
                    tira(GrupoMuro.Baston, 16, 200);
                    tira(GrupoMuro.HorizontalTierra, 12, 250);
                    tira(GrupoMuro.HorizontalLibre, 10, 250);
                }
                else if (h <= 5.0)
                {
                    tira(GrupoMuro.VerticalTierra, 20, 200);
                    tira(GrupoMuro.VerticalLibre, 12, 200);
                    tira(GrupoMuro.Baston, 20, 200);
                    tira(GrupoMuro.HorizontalTierra, 12, 200);
                    tira(GrupoMuro.HorizontalLibre, 12, 250);
                }
                else
                {
                    tira(GrupoMuro.VerticalTierra, 25, 200);
                    tira(GrupoMuro.VerticalLibre, 16, 250);
                    tira(GrupoMuro.Baston, 25, 200);
                    tira(GrupoMuro.HorizontalTierra, 16, 200);
                    tira(GrupoMuro.HorizontalLibre, 12, 200);
                }
                Remate = RemateSuperior.Gancho;
                break;
        }

        // La corona se separa como la vertical de tierra.
        tira(GrupoMuro.Corona, 12, this[GrupoMuro.VerticalTierra].Separacion, Remate == RemateSuperior.Horquilla);

        // Footing bars follow the retaining-wall height bands for every wall type. At h = 3.0 this
        // gives 16, so the bottom mat is 16, the top mat is max(12, 12) = 12 and LongInferior is
        // 12. At h = 4.0 it gives 20, so the top mat is 16 and LongInferior is 16.
        var acero = h <= 2.0 ? 12 : h <= 3.5 ? 16 : h <= 5.0 ? 20 : 25;
        tira(GrupoMuro.ZapataInferior, acero, 200);
        tira(GrupoMuro.ZapataSuperior, System.Math.Max(12, acero - 4), 200);

        tira(GrupoMuro.LongInferior, (acero <= 16 ? 12 : 16), 200);
        tira(GrupoMuro.LongSuperior, 12, 200);

        // The key groups get 12 mm at 200 and stay active for every wall.
        tira(GrupoMuro.Dentellon, 12, 200);
        tira(GrupoMuro.DentellonLong, 12, 200);
    }

    /// <summary>
    /// Works through the indexer, so it creates the group if it is missing. It always overwrites
    /// Activo, so running Tipico again switches back on any group the user turned off, unless the
    /// branch sets it off.
    /// </summary>
    private void tira(GrupoMuro g, double d, double s, bool activo = true)
    {
        var t = this[g];
        t.Diametro = d; t.Separacion = s; t.Activo = activo;
    }
}
