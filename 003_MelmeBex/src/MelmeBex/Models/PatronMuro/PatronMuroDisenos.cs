/*
 * Lists the preset pattern designs in the order they are offered. Each entry pairs a key with an
 * action that assigns a few PatronMuroConfig fields; every field an action leaves alone keeps
 * whatever value the config already holds. PatronMuroConfig's defaults show what that means.
 * Applied to a new config, Honeycomb would still have Distribucion Auto, Modo Vacios and Cara
 * Exterior, because its action never sets them.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.PatronMuro;

/// <summary>
/// Catálogo de diseños predefinidos: combinaciones ya ajustadas de forma, distribución, relleno y
/// profundidad. Cada uno parte de la configuración base y sólo fija los campos que lo hacen
/// distinto. Para añadir uno basta una línea más.
/// </summary>
public static class PatronMuroDisenos
{
    /// <summary>Todos los diseños, en el orden en que se ofrecen.</summary>
    public static IReadOnlyList<DisenoPatron> Todos { get; } = new List<DisenoPatron>
    {
        new("PM_D_Honeycomb", c => { c.Tipo = TipoPatron.Hexagono; c.EscalaBase = 2.0; c.Relleno = 0.85; c.EspesorMaxCm = 6; c.MargenCm = 15; }),
        new("PM_D_Lattice", c => { c.Tipo = TipoPatron.EstrellaOcho; c.Distribucion = DistribucionPatron.Rejilla; c.Cara = CaraPatron.Pasante; c.EscalaBase = 2.2; c.Relleno = 0.90; c.MargenCm = 20; }),
        new("PM_D_Perforated", c => {
            // Perforated is the only preset here that takes the Tresbolillo layout together with
            // Pasante.
            c.Tipo = TipoPatron.Circulo; c.Distribucion = DistribucionPatron.Tresbolillo; c.Cara = CaraPatron.Pasante;
            // Intensidad 0.9 is stronger than the 0.75 default, and the fade starts from
            // OrigenDesvanecido.Inferior.
            c.EscalaBase = 0.9; c.Relleno = 0.8; c.Desvanecer = true; c.Origen = OrigenDesvanecido.Inferior; c.Intensidad = 0.9;
        }),
        new("PM_D_Scales", c => {
            // Scales is one of the presets that switch Modo to Solidos instead of the Vacios
            // default.
            c.Tipo = TipoPatron.Escama; c.Modo = ModoPatron.Solidos; c.EscalaBase = 1.6; c.Relleno = 0.92; c.EspesorMaxCm = 4;
            // IntensidadEspesor 0.4 replaces the 0.35 default, so thickness varies a little more
            // than usual.
            c.AleatorizarEspesor = true; c.IntensidadEspesor = 0.4;
        }),
        new("PM_D_Slots", c => {
            // Proporcion 3.5 makes each capsule much longer than the neutral value of 1.
            c.Tipo = TipoPatron.Capsula; c.Distribucion = DistribucionPatron.Rejilla; c.EscalaBase = 1.2; c.Proporcion = 3.5; c.Relleno = 0.6; c.EspesorMaxCm = 8;
            // The fade starts from OrigenDesvanecido.Curva, which is also the config default, but
            // it is set here explicitly anyway.
            c.Desvanecer = true; c.Origen = OrigenDesvanecido.Curva; c.Intensidad = 0.8;
        }),
        new("PM_D_Waves", c => { c.Tipo = TipoPatron.Lente; c.Distribucion = DistribucionPatron.Ondas; c.EscalaBase = 1.4; c.Proporcion = 0.7; c.Relleno = 0.80; c.RotacionGrados = 90; c.EspesorMaxCm = 6; }),
        new("PM_D_Sunburst", c => {
            // Proporcion 1.8 stretches the lens, while Waves uses 0.7 for the same shape.
            c.Tipo = TipoPatron.Lente; c.Distribucion = DistribucionPatron.Radial; c.EscalaBase = 1.5; c.Proporcion = 1.8; c.Relleno = 0.7; c.EspesorMaxCm = 8;
            // Sunburst, Organic and Studs all fade with Intensidad 0.6 or 0.7, below the 0.75
            // default.
            c.Desvanecer = true; c.Origen = OrigenDesvanecido.Centro; c.Intensidad = 0.6;
        }),
        new("PM_D_Rain", c => {
            // Aleatoria layout with Relleno 0.60 leaves more empty space than most presets.
            c.Tipo = TipoPatron.Gota; c.Distribucion = DistribucionPatron.Aleatoria; c.EscalaBase = 1.3; c.Relleno = 0.60; c.EspesorMaxCm = 8;
            // The fade starts from OrigenDesvanecido.SupIzquierda.
            c.Desvanecer = true; c.Origen = OrigenDesvanecido.SupIzquierda; c.Intensidad = 0.85;
            // IntensidadEspesor is not set, so the amount of thickness variation is whatever the
            // config already holds (0.35 on a new config).
            c.AleatorizarEspesor = true;
        }),
        new("PM_D_Pixel", c => {
            // EscalaBase 1.0 and Relleno 0.9 give a tight grid of square pieces, because
            // Proporcion keeps its value.
            c.Tipo = TipoPatron.Rectangulo; c.Distribucion = DistribucionPatron.Rejilla; c.EscalaBase = 1.0; c.Relleno = 0.9; c.EspesorMaxCm = 5;
            // Intensidad 1.0 is the highest fade strength among these presets.
            c.Desvanecer = true; c.Origen = OrigenDesvanecido.Ruido; c.Intensidad = 1.0;
        }),
        new("PM_D_Mashrabiya", c => { c.Tipo = TipoPatron.Cuadrifolio; c.Distribucion = DistribucionPatron.Rejilla; c.Cara = CaraPatron.Pasante; c.EscalaBase = 2.0; c.Relleno = 0.9; c.MargenCm = 20; }),
        new("PM_D_Chevron", c => { c.Tipo = TipoPatron.Chevron; c.Distribucion = DistribucionPatron.Rejilla; c.Modo = ModoPatron.Solidos; c.EscalaBase = 1.6; c.Proporcion = 0.6; c.Relleno = 0.9; c.EspesorMaxCm = 3; }),
        new("PM_D_Organic", c => {
            // CeldasVoronoi 60 replaces the default of 25. EscalaBase and Distribucion are left
            // untouched.
            c.Tipo = TipoPatron.Voronoi; c.CeldasVoronoi = 60; c.Relleno = 0.82; c.EspesorMaxCm = 8;
            // This fade has the same settings as Sunburst.
            c.Desvanecer = true; c.Origen = OrigenDesvanecido.Centro; c.Intensidad = 0.6;
        }),
        new("PM_D_Arches", c => { c.Tipo = TipoPatron.Arco; c.Distribucion = DistribucionPatron.Rejilla; c.EscalaBase = 2.2; c.Proporcion = 1.6; c.Relleno = 0.7; c.EspesorMaxCm = 10; }),
        new("PM_D_Diamonds", c => {
            // Diamonds is the only preset that uses the Diagonal layout.
            c.Tipo = TipoPatron.Rombo; c.Distribucion = DistribucionPatron.Diagonal; c.Modo = ModoPatron.Solidos;
            // This preset randomizes thickness with IntensidadEspesor 0.5, the largest value set
            // by any preset.
            c.EscalaBase = 1.8; c.Relleno = 0.9; c.EspesorMaxCm = 6; c.AleatorizarEspesor = true; c.IntensidadEspesor = 0.5;
        }),
        new("PM_D_Louvers", c => {
            // Louvers uses the same shape and layout as Pixel but differs in scale, proportion and
            // fade.
            c.Tipo = TipoPatron.Rectangulo; c.Distribucion = DistribucionPatron.Rejilla; c.EscalaBase = 1.6;
            // Proporcion 0.35 makes each rectangle much narrower than the neutral 1.
            c.Proporcion = 0.35; c.Relleno = 0.85; c.EspesorMaxCm = 6;
            // GiroCampoGrados 90 turns the whole field, unlike RotacionGrados, which turns each
            // piece.
            c.Desvanecer = true; c.Origen = OrigenDesvanecido.Linea; c.Intensidad = 0.5; c.GiroCampoGrados = 90;
        }),
        new("PM_D_Studs", c => {
            // Studs are raised pieces (Solidos) in a staggered layout.
            c.Tipo = TipoPatron.Circulo; c.Distribucion = DistribucionPatron.Tresbolillo; c.Modo = ModoPatron.Solidos;
            // Relleno 0.5 and EspesorMaxCm 3 make the studs small and shallow.
            c.EscalaBase = 0.8; c.Relleno = 0.5; c.EspesorMaxCm = 3;
            // The fade follows OrigenDesvanecido.Bandas.
            c.Desvanecer = true; c.Origen = OrigenDesvanecido.Bandas; c.Intensidad = 0.7;
        }),
    };
}
