/*
 * Holds the shared vocabulary of the formwork tools. It gives the DRAW_* parameter names and the
 * stable text keys for each ElementoEncofrado and PiezaEncofrado. It also encodes and decodes the
 * ELEMENTO|PIEZA|host mark stored on each placed piece. Lookup tables decide which pieces are
 * wood, which have a contact skin, which can be cut, and which wins when two pieces overlap.
 * DesdeMarca reverses the key tables. DesdeLegacy reads the older DRAW_TIPO strings through prefix
 * and suffix tables, then refines the piece by its name.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Esquema unificado del encofrado: nombres de los parámetros <c>DRAW_*</c>, claves estables de
    /// elemento y pieza, y la marca <c>ELEMENTO|PIEZA|anfitrión</c> con la que se reconocen las piezas
    /// ya colocadas.
    /// </summary>
    public static class EncofradoSchema
    {
        /// <summary>
        /// These strings must match the names that EncofradoParameters creates and the names
        /// EncofradoRecarga reads, or lookups return no parameter.
        /// </summary>
        public const string P_ELEMENTO = "DRAW_ELEMENTO";
        public const string P_TIPO = "DRAW_TIPO";
        public const string P_SUBTIPO = "DRAW_SUBTIPO";
        /// <summary>Sección nominal de la pieza, en pulgadas.</summary>
        public const string P_SECCION = "DRAW_SECCION";
        public const string P_ESPESOR = "DRAW_ESPESOR";
        public const string P_ALTURA = "DRAW_ALTURA";
        public const string P_LONGITUD = "DRAW_LONGITUD";
        public const string P_VOLUMEN = "DRAW_VOLUMEN";
        /// <summary>
        /// Marca del elemento encofrado al que pertenecen las piezas (C-1, Z-2…).
        /// </summary>
        public const string P_ANFITRION = "DRAW_ANFITRION";
        /// <summary>
        /// Ubicación en ejes del elemento encofrado.
        /// </summary>
        public const string P_EJE = "DRAW_EJE";

        /// <summary>
        /// Área de contacto con el hormigón de una pieza, en m². Solo la aportan las piezas de piel
        /// (tablones, frisos, barbas).
        /// </summary>
        public const string P_AREA_CONTACTO = "DRAW_AREA_CONTACTO";
        /// <summary>
        /// Identificador de aplicación de las piezas de encofrado creadas por la herramienta.
        /// </summary>
        public const string APP_ID = "EVVILIN_ENCOFRADO";
        /// <summary>
        /// Identificador de aplicación aparte del encofrado, para que cada herramienta reconozca solo lo suyo.
        /// </summary>
        public const string APP_ID_NAVE = "EVVILIN_NAVE";

        public const string P_PESO = "DRAW_PESO";
        public const string P_CANTIDAD = "DRAW_CANTIDAD";

        /// <summary>
        /// Clave estable del elemento encofrado; <c>DESCONOCIDO</c> si no tiene.
        /// </summary>
        public static string Key(this ElementoEncofrado e)
        {
            string clave;
            // DESCONOCIDO is not a value in _elementoKeys, so a mark written with it is never
            // decoded by DesdeMarca.
            return _elementoKeys.TryGetValue(e, out clave) ? clave : "DESCONOCIDO";
        }

        /// <summary>
        /// Tipo de la pieza. Es una clave estable y distinta del rótulo: un rótulo se puede traducir,
        /// acortar o redactar mejor, y una clave no.
        /// </summary>
        public static string Key(this PiezaEncofrado p)
        {
            string clave;
            return _piezaKeys.TryGetValue(p, out clave) ? clave : "DESCONOCIDO";
        }

        /// <summary>
        /// Both return the live key collections of the tables, not copies.
        /// </summary>
        public static IEnumerable<PiezaEncofrado> TodasLasPiezas() { return _piezaKeys.Keys; }
        public static IEnumerable<ElementoEncofrado> TodosLosElementos() { return _elementoKeys.Keys; }

        // ------------------------------------------------------------------ //
        // Prioridad en colisiones
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Peso de una pieza a la hora de recortarse contra las que invaden su sitio; 50 si no figura.
        /// </summary>
        public static int PrioridadColision(this PiezaEncofrado p)
        {
            int valor;
            // A piece missing from _prioridad gets 50, which places it between Puntal (60) and
            // Tornapunta (40).
            return _prioridad.TryGetValue(p, out valor) ? valor : 50;
        }

        /// <summary>
        /// A higher number wins a collision. Skin boards come first at 100, then embedded waterstop
        /// and drain at 98, then brick at 95, framing, shoring, bracing, and finally hardware and
        /// nails.
        /// </summary>
        private static readonly Dictionary<PiezaEncofrado, int> _prioridad =
            new Dictionary<PiezaEncofrado, int>
            {
                [PiezaEncofrado.Tablon] = 100,
                [PiezaEncofrado.Friso] = 100,
                [PiezaEncofrado.Ladrillo] = 95,

                [PiezaEncofrado.Waterstop] = 98,
                [PiezaEncofrado.Dren] = 98,

                [PiezaEncofrado.Barrote] = 80,
                [PiezaEncofrado.Solera] = 80,
                [PiezaEncofrado.Waler] = 80,
                [PiezaEncofrado.Cabezal] = 78,
                [PiezaEncofrado.Parante] = 78,
                [PiezaEncofrado.Barba] = 75,
                [PiezaEncofrado.Puntal] = 60,
                [PiezaEncofrado.PieDerecho] = 60,
                [PiezaEncofrado.Estaca] = 58,
                [PiezaEncofrado.Tornapunta] = 40,
                [PiezaEncofrado.Arriostre] = 40,
                [PiezaEncofrado.Cruzeta] = 40,
                [PiezaEncofrado.Cuna] = 25,
                [PiezaEncofrado.Union] = 20,
                [PiezaEncofrado.Placa] = 15,
                [PiezaEncofrado.Tirante] = 12,
                [PiezaEncofrado.Esparrago] = 12,
                [PiezaEncofrado.Alambre] = 11,
                [PiezaEncofrado.Perno] = 10,
                [PiezaEncofrado.Arandela] = 8,
                [PiezaEncofrado.Cono] = 8,
                [PiezaEncofrado.Clavo] = 6
            };

        /// <summary>
        /// Pieza que se puede recortar al chocar con otra: todas menos la tornillería, los clavos,
        /// los alambres y las cuñas.
        /// </summary>
        public static bool EsRecortablePorColision(this PiezaEncofrado p)
        {
            // Only the eight pieces in _noRecortables are protected. Every other piece, including
            // ones added to the enum later, can be cut.
            return !_noRecortables.Contains(p);
        }

        /// <summary>
        /// Pieza que queda embebida en el hormigón de su anfitrión: waterstop, dren y ladrillo.
        /// </summary>
        public static bool VaEmbebidaEnAnfitrion(this PiezaEncofrado p)
        {
            return p == PiezaEncofrado.Waterstop || p == PiezaEncofrado.Dren
                || p == PiezaEncofrado.Ladrillo;
        }

        /// <summary>
        /// Regla de paso entre dos piezas que invaden el mismo volumen. Solo se recorta una pieza
        /// recortable; manda la de mayor <see cref="PrioridadColision"/>; a igual prioridad, dos piezas
        /// del mismo anfitrión no se recortan, y si no, manda la que se dibujó primero.
        /// </summary>
        /// <returns><c>true</c> si <paramref name="alta"/> recorta a <paramref name="baja"/>.</returns>
        public static bool Recorta(PiezaEncofrado alta, PiezaEncofrado baja,
                                   string anfitrionAlta, string anfitrionBaja,
                                   int ordenAlta, int ordenBaja)
        {
            // The check looks only at the lower piece. A non-cuttable piece such as Perno is never
            // cut, even by a Tablon, while the cutting piece itself may be non-cuttable.
            if (!EsRecortablePorColision(baja)) return false;
            int prioridadAlta = alta.PrioridadColision();
            int prioridadBaja = baja.PrioridadColision();
            // Example: Tablon (100) against Puntal (60) returns true. With the arguments swapped
            // it returns false, so exactly one direction cuts.
            if (prioridadAlta != prioridadBaja) return prioridadAlta > prioridadBaja;
            // With equal priority and the same host, neither direction cuts, so a Tablon and a
            // Friso of one column are both left whole. Two null hosts also count as equal.
            if (string.Equals(anfitrionAlta, anfitrionBaja, StringComparison.Ordinal)) return false;
            // With equal priority and different hosts, the piece with the lower draw order wins.
            // For example, order 3 against order 7 gives true. Equal orders give false both ways.
            return ordenAlta < ordenBaja;
        }

        /// <summary>
        /// Pieza de madera. Se excluyen por lista las que no lo son (ladrillo, placas, tornillería,
        /// uniones, waterstop, dren, clavos, alambres).
        /// </summary>
        public static bool EsMadera(this PiezaEncofrado p) => !_noMadera.Contains(p);

        /// <summary>
        /// Pieza con piel de contacto con el hormigón: tablón, friso y barba.
        /// </summary>
        public static bool EsPielDeContacto(this PiezaEncofrado p) => _pielContacto.Contains(p);

        /// <summary>
        /// Superficie de contacto con el hormigón de una pieza: altura × longitud. 0 si la pieza no
        /// lleva piel.
        /// </summary>
        public static double AreaContacto(this PiezaEncofrado p, DimensionesPieza dims)
        {
            // Uses the same units as dims. For example, a Tablon with Altura 0.2 and Longitud 3.0
            // gives 0.6, while a Puntal of any size gives 0.
            return p.EsPielDeContacto() ? dims.Altura * dims.Longitud : 0.0;
        }

        public static string NombrePlural(this PiezaEncofrado p)
        {
            string s;
            // Every piece in _piezaKeys also has a plural here, so the key fallback only applies
            // to enum values outside both tables.
            return _piezaEs.TryGetValue(p, out s) ? s : p.Key();
        }

        /// <summary>
        /// Lee la marca <c>ELEMENTO|PIEZA|anfitrión</c> de una pieza ya colocada. false si no tiene
        /// tres campos o si el elemento o la pieza no se reconocen.
        /// </summary>
        public static bool DesdeMarca(string marca, out ElementoEncofrado elemento,
                                      out PiezaEncofrado pieza, out string anfitrion)
        {
            // The out values are always set, even when the method returns false, so callers must
            // check the return value rather than the outputs.
            elemento = ElementoEncofrado.Columna;
            pieza = PiezaEncofrado.Tablon;
            anfitrion = string.Empty;
            if (string.IsNullOrEmpty(marca)) return false;

            // A host text that itself contains '|' yields more than three parts and is rejected.
            // An empty host is accepted: "COLUMNA|TABLON|" decodes with an empty anfitrion.
            string[] partes = marca.Split(SEP_MARCA);
            if (partes.Length != 3) return false;

            bool hayElemento = false;
            // Reverse lookup by value, ordinal and case-sensitive. For example,
            // "LOSA|PUNTAL|12345" gives Losa, Puntal and "12345", but "losa|PUNTAL|12345" fails.
            // This depends on the values in _elementoKeys and _piezaKeys staying unique.
            foreach (var kv in _elementoKeys)
            {
                if (string.Equals(kv.Value, partes[0], StringComparison.Ordinal))
                {
                    elemento = kv.Key;
                    hayElemento = true;
                    break;
                }
            }
            if (!hayElemento) return false;

            bool hayPieza = false;
            foreach (var kv in _piezaKeys)
            {
                if (string.Equals(kv.Value, partes[1], StringComparison.Ordinal))
                {
                    pieza = kv.Key;
                    hayPieza = true;
                    break;
                }
            }
            if (!hayPieza) return false;

            anfitrion = partes[2];
            return true;
        }

        /// <summary>
        /// Interpreta el antiguo <c>DRAW_TIPO</c> (prefijo de elemento + sufijo de pieza) y afina la
        /// pieza por el nombre.
        /// </summary>
        public static bool DesdeLegacy(string tipo, string nombre,
                                       out ElementoEncofrado elemento, out PiezaEncofrado pieza)
        {
            // As in DesdeMarca, the out values are Columna and Tablon whenever the method returns
            // false.
            elemento = ElementoEncofrado.Columna;
            pieza = PiezaEncofrado.Tablon;
            if (string.IsNullOrEmpty(tipo)) return false;

            string sufijo = null;
            bool hayPrefijo = false;
            // Prefix matching is ordinal and case-sensitive. Only stair, ramp, wall and slab types
            // are recognised, so any other legacy prefix returns false.
            foreach (var p in _prefijos)
            {
                if (tipo.StartsWith(p.Prefijo, StringComparison.Ordinal))
                {
                    elemento = p.Elemento;
                    sufijo = tipo.Substring(p.Prefijo.Length);
                    hayPrefijo = true;
                    break;
                }
            }
            // Short-circuit evaluation means sufijo is only looked up once a prefix matched, so it
            // is never null there. The suffix match is case-insensitive. For example,
            // "MURO_tablas" gives Muro and Tablon.
            if (!hayPrefijo || !_sufijos.TryGetValue(sufijo, out pieza)) return false;

            // The name overrides whatever the suffix gave. For example, "LOSA_Tablas" on a piece
            // named "Perno M12" becomes Perno.
            pieza = AfinarPorNombre(pieza, nombre);
            return true;
        }

        private static PiezaEncofrado AfinarPorNombre(PiezaEncofrado pieza, string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return pieza;
            // Checks run in order and the first match wins. Placa and Perno must start the name,
            // while Arandela and Cono may appear anywhere, so "Arandela cono" becomes Arandela.
            if (nombre.StartsWith("Placa", StringComparison.OrdinalIgnoreCase)) return PiezaEncofrado.Placa;
            if (nombre.StartsWith("Perno", StringComparison.OrdinalIgnoreCase)) return PiezaEncofrado.Perno;
            if (nombre.IndexOf("Arandela", StringComparison.OrdinalIgnoreCase) >= 0) return PiezaEncofrado.Arandela;
            if (nombre.IndexOf("Cono", StringComparison.OrdinalIgnoreCase) >= 0) return PiezaEncofrado.Cono;
            return pieza;
        }

        /// <summary>
        /// These texts are written into the marks of placed pieces. Renaming one stops DesdeMarca
        /// from recognising pieces that already exist.
        /// </summary>
        private static readonly Dictionary<ElementoEncofrado, string> _elementoKeys =
            new Dictionary<ElementoEncofrado, string>
            {
                [ElementoEncofrado.Columna] = "COLUMNA",
                [ElementoEncofrado.Viga] = "VIGA",
                [ElementoEncofrado.VigaCimentacion] = "VIGA_CIMENTACION",
                [ElementoEncofrado.Losa] = "LOSA",
                [ElementoEncofrado.Muro] = "MURO",
                [ElementoEncofrado.Sobrecimiento] = "SOBRECIMIENTO",
                [ElementoEncofrado.Zapata] = "ZAPATA",
                [ElementoEncofrado.Escalera] = "ESCALERA",
                [ElementoEncofrado.Rampa] = "RAMPA"
            };

        /// <summary>
        /// Same rule as _elementoKeys: each text must be unique and stay fixed, because DesdeMarca
        /// searches by value.
        /// </summary>
        private static readonly Dictionary<PiezaEncofrado, string> _piezaKeys =
            new Dictionary<PiezaEncofrado, string>
            {
                [PiezaEncofrado.Tablon] = "TABLON",
                [PiezaEncofrado.Friso] = "FRISO",
                [PiezaEncofrado.Ladrillo] = "LADRILLO",
                [PiezaEncofrado.Barrote] = "BARROTE",
                [PiezaEncofrado.Solera] = "SOLERA",
                [PiezaEncofrado.Waler] = "WALER",
                [PiezaEncofrado.Cabezal] = "CABEZAL",
                [PiezaEncofrado.Parante] = "PARANTE",
                [PiezaEncofrado.Barba] = "BARBA",
                [PiezaEncofrado.Puntal] = "PUNTAL",
                [PiezaEncofrado.PieDerecho] = "PIE_DERECHO",
                [PiezaEncofrado.Estaca] = "ESTACA",
                [PiezaEncofrado.Tornapunta] = "TORNAPUNTA",
                [PiezaEncofrado.Arriostre] = "ARRIOSTRE",
                [PiezaEncofrado.Cruzeta] = "CRUZETA",
                [PiezaEncofrado.Cuna] = "CUNA",
                [PiezaEncofrado.Placa] = "PLACA",
                [PiezaEncofrado.Perno] = "PERNO",
                [PiezaEncofrado.Tirante] = "TIRANTE",
                [PiezaEncofrado.Arandela] = "ARANDELA",
                [PiezaEncofrado.Cono] = "CONO",
                [PiezaEncofrado.Union] = "UNION",
                [PiezaEncofrado.Waterstop] = "WATERSTOP",
                [PiezaEncofrado.Dren] = "DREN",
                [PiezaEncofrado.Clavo] = "CLAVO",
                [PiezaEncofrado.Esparrago] = "ESPARRAGO",
                [PiezaEncofrado.Alambre] = "ALAMBRE"
            };

        /// <summary>
        /// Cuna is protected along with the bolts, nails and wire, while Union and Placa remain
        /// cuttable.
        /// </summary>
        private static readonly HashSet<PiezaEncofrado> _noRecortables = new HashSet<PiezaEncofrado>
        {
            PiezaEncofrado.Perno,
            PiezaEncofrado.Tirante,
            PiezaEncofrado.Arandela,
            PiezaEncofrado.Cono,
            PiezaEncofrado.Clavo,
            PiezaEncofrado.Esparrago,
            PiezaEncofrado.Alambre,
            PiezaEncofrado.Cuna
        };

        /// <summary>
        /// Anything not listed counts as wood, so a new piece type is treated as wood unless it is
        /// added here.
        /// </summary>
        private static readonly HashSet<PiezaEncofrado> _noMadera = new HashSet<PiezaEncofrado>
        {
            PiezaEncofrado.Ladrillo,
            PiezaEncofrado.Placa,
            PiezaEncofrado.Perno,
            PiezaEncofrado.Tirante,
            PiezaEncofrado.Arandela,
            PiezaEncofrado.Cono,
            PiezaEncofrado.Union,
            PiezaEncofrado.Waterstop,
            PiezaEncofrado.Dren,
            PiezaEncofrado.Clavo,
            PiezaEncofrado.Esparrago,
            PiezaEncofrado.Alambre
        };

        /// <summary>
        /// Only these three pieces ever get a non-zero contact area, both in AreaContacto and in
        /// the refresh done by EncofradoRecarga.
        /// </summary>
        private static readonly HashSet<PiezaEncofrado> _pielContacto = new HashSet<PiezaEncofrado>
        {
            PiezaEncofrado.Tablon,
            PiezaEncofrado.Friso,
            PiezaEncofrado.Barba
        };

        /// <summary>
        /// Display labels only. Unlike the key tables, these can be reworded without affecting
        /// stored marks.
        /// </summary>
        private static readonly Dictionary<PiezaEncofrado, string> _piezaEs =
            new Dictionary<PiezaEncofrado, string>
            {
                [PiezaEncofrado.Tablon] = "Tablones",
                [PiezaEncofrado.Friso] = "Frisos",
                [PiezaEncofrado.Ladrillo] = "Ladrillos",
                [PiezaEncofrado.Barrote] = "Barrotes",
                [PiezaEncofrado.Solera] = "Soleras",
                [PiezaEncofrado.Waler] = "Walers",
                [PiezaEncofrado.Cabezal] = "Cabezales",
                [PiezaEncofrado.Parante] = "Parantes",
                [PiezaEncofrado.Barba] = "Barbas",
                [PiezaEncofrado.Puntal] = "Puntales",
                [PiezaEncofrado.PieDerecho] = "Pies derechos",
                [PiezaEncofrado.Estaca] = "Estacas",
                [PiezaEncofrado.Tornapunta] = "Tornapuntas",
                [PiezaEncofrado.Arriostre] = "Arriostres",
                [PiezaEncofrado.Cruzeta] = "Cruzetas",
                [PiezaEncofrado.Cuna] = "Cuñas",
                [PiezaEncofrado.Placa] = "Placas",
                [PiezaEncofrado.Perno] = "Pernos",
                [PiezaEncofrado.Tirante] = "Tirantes",
                [PiezaEncofrado.Arandela] = "Arandelas",
                [PiezaEncofrado.Cono] = "Conos",
                [PiezaEncofrado.Union] = "Uniones",
                [PiezaEncofrado.Waterstop] = "Waterstops",
                [PiezaEncofrado.Dren] = "Drenes",
                [PiezaEncofrado.Clavo] = "Clavos",
                [PiezaEncofrado.Esparrago] = "Espárragos",
                [PiezaEncofrado.Alambre] = "Alambres"
            };

        /// <summary>
        /// Prefijos del antiguo <c>DRAW_TIPO</c> -> elemento. El orden importa: se toma el primero que
        /// coincide.
        /// </summary>
        private static readonly (string Prefijo, ElementoEncofrado Elemento)[] _prefijos =
        {
            ("ESCALERA_", ElementoEncofrado.Escalera),
            ("RAMPA_", ElementoEncofrado.Rampa),
            ("MURO_", ElementoEncofrado.Muro),
            ("LOSA_", ElementoEncofrado.Losa)
        };

        /// <summary>Sufijos del antiguo <c>DRAW_TIPO</c> -> pieza.</summary>
        private static readonly Dictionary<string, PiezaEncofrado> _sufijos = new Dictionary<string, PiezaEncofrado>(StringComparer.OrdinalIgnoreCase)
        {
            ["Tablas"] = PiezaEncofrado.Tablon, ["Tablones"] = PiezaEncofrado.Tablon, ["Fondo"] = PiezaEncofrado.Tablon,
            ["FondoBBox"] = PiezaEncofrado.Tablon, ["FondoDescanso"] = PiezaEncofrado.Tablon,
            ["FondoFallback"] = PiezaEncofrado.Tablon, ["Lateral"] = PiezaEncofrado.Tablon,
            ["Laterales"] = PiezaEncofrado.Tablon, ["Contrahuella"] = PiezaEncofrado.Tablon,
            ["Ala"] = PiezaEncofrado.Tablon, ["ForroInt"] = PiezaEncofrado.Tablon,
            ["TabAlma"] = PiezaEncofrado.Tablon, ["TabInf"] = PiezaEncofrado.Tablon,

            ["Frisos"] = PiezaEncofrado.Friso, ["Ladrillos"] = PiezaEncofrado.Ladrillo,
            ["Solera"] = PiezaEncofrado.Solera, ["Soleras"] = PiezaEncofrado.Solera,
            ["SoleraPiso"] = PiezaEncofrado.Solera, ["Waler"] = PiezaEncofrado.Waler,
            ["Cabezal"] = PiezaEncofrado.Cabezal, ["Cabezales"] = PiezaEncofrado.Cabezal,

            ["ParanteBase"] = PiezaEncofrado.Parante, ["Barba"] = PiezaEncofrado.Barba,
            ["Barrote"] = PiezaEncofrado.Barrote, ["Puntal"] = PiezaEncofrado.Puntal,
            ["Puntales"] = PiezaEncofrado.Puntal, ["PuntalDescanso"] = PiezaEncofrado.Puntal,
            ["Pie"] = PiezaEncofrado.PieDerecho, ["PieDerecho"] = PiezaEncofrado.PieDerecho,
            ["PiesDerechos"] = PiezaEncofrado.PieDerecho,

            ["Tornapunta"] = PiezaEncofrado.Tornapunta, ["Arriostre"] = PiezaEncofrado.Arriostre,
            ["Refuerzos"] = PiezaEncofrado.Arriostre,

            ["Cuna"] = PiezaEncofrado.Cuna, ["Cunas"] = PiezaEncofrado.Cuna,

            ["Uniones"] = PiezaEncofrado.Union, ["Tirante"] = PiezaEncofrado.Tirante,
            ["Tirantes"] = PiezaEncofrado.Tirante,

            ["Waterstop"] = PiezaEncofrado.Waterstop, ["DrenPVC"] = PiezaEncofrado.Dren,
            ["HW"] = PiezaEncofrado.Placa, ["Hardware"] = PiezaEncofrado.Placa,
        };

        /// <summary>
        /// A char array because string.Split takes the separators as params char[].
        /// </summary>
        private static readonly char[] SEP_MARCA = { '|' };
    }
}
