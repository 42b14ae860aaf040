using App.Resources;
using MelmeBex.Syneno.Motor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Floorplan
{
    /// <summary>
    /// Catálogo de mobiliario.
    /// Dimensiones en metros (x / ancho, y / fondo).
    ///
    /// Las piezas que apoyan en el plano llevan ZonaFrente (aire de trabajo
    /// delante de la pieza); ZonaLados y ZonaAtras reservan aire a los lados y detrás.
    /// </summary>
    public static class FurnitureCatalog
    {
        private const string Mob = "OST_Furniture";
        private const string Obra = "OST_Casework";
        private const string San = "OST_PlumbingFixtures";
        private const string Equ = "OST_SpecialityEquipment";
        private const string Veg = "OST_Planting";
        private const string Luz = "OST_LightingFixtures";

        // paleta neutra
        private static readonly (byte R, byte G, byte B) Madera = (150, 111, 74);
        /// <summary>
        /// Static readonly fields are initialized in the order they appear in the file, so these
        /// colours must stay above every piece that uses them. If a colour were moved below a
        /// piece, the piece would be created while the tuple still held its default (0, 0, 0). The
        /// piece would then be black, because a non-null nullable tuple replaces CreateItem's
        /// default colour.
        /// </summary>
        private static readonly (byte R, byte G, byte B) MaderaClara = (196, 164, 120);
        private static readonly (byte R, byte G, byte B) Tela = (120, 128, 140);
        private static readonly (byte R, byte G, byte B) TelaClara = (196, 190, 178);
        private static readonly (byte R, byte G, byte B) Blanco = (236, 236, 232);
        private static readonly (byte R, byte G, byte B) Acero = (176, 180, 184);
        private static readonly (byte R, byte G, byte B) Verde = (82, 128, 70);
        private static readonly (byte R, byte G, byte B) Lana = (168, 150, 124);
        private static readonly (byte R, byte G, byte B) Vidrio = (200, 220, 226);
        /// <summary>
        /// Crea una pieza del catálogo; sin color usa un tono neutro.
        /// </summary>
        private static FurnitureItem CreateItem(
            string clave, string nombre, MelmeBex.Syneno.Motor.Forma forma, string categoria,
            double ancho, double fondo, double alto, double zonaFrente = 0d, double zonaLados = 0d, double zonaAtras = 0d,
            bool ladosAlternativos = false, MelmeBex.Syneno.Motor.Capa capa = MelmeBex.Syneno.Motor.Capa.Normal,
            double alturaBase = 0d, int asientos = 0, (byte R, byte G, byte B)? color = null)
        {
            // Only a null colour takes this fallback. EspacioAuto passes just its key, name,
            // shape, category and the three sizes, so it gets this colour together with zero
            // clearances, layer Normal, base height 0 and no seats.
            var c2 = color ?? ((byte)160, (byte)140, (byte)120);
            // Every argument is copied straight onto the new item without any check, so a negative
            // or zero size is stored as given. ZonaFrenteAncho and AnchoMaximo are not set here;
            // in this class, only Ajustar sets them.
            return new FurnitureItem
            {
                Clave = clave, Nombre = nombre, Forma = forma, Categoria = categoria,
                Ancho = ancho, Fondo = fondo, Alto = alto,
                AlturaBase = alturaBase, Capa = capa,
                ZonaFrente = zonaFrente, ZonaLados = zonaLados, ZonaAtras = zonaAtras,
                LadosAlternativos = ladosAlternativos, Asientos = asientos,
                Red = c2.R, Green = c2.G, Blue = c2.B,
            };
        }

        /// <summary>Copia la pieza y aplica los ajustes a la copia.</summary>
        private static FurnitureItem Ajustar(FurnitureItem pieza, Func<FurnitureItem, FurnitureItem> ajuste)
        {
            // The lambda runs against the object that Clone returns, and that object is what the
            // caller receives. In every use here, the item passed in is a fresh result of
            // CreateItem that nothing else keeps.
            return ajuste(pieza with { });
        }

        // ---------------------------------------------------------------
        //  Dormitorio
        // ---------------------------------------------------------------

        public static readonly FurnitureItem Cama1 = CreateItem(StringTable.GetString6719(), StringTable.GetString6720(), MelmeBex.Syneno.Motor.Forma.Cama, StringTable.GetCachedString3935(),
            1.00, 1.90, 0.95, 0.6, 0.6, 0, true, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, TelaClara);

        /// <summary>
        /// The positional arguments after the category are width, depth, height, front, side and
        /// back clearance, ladosAlternativos, layer, base height, seats and colour. For example,
        /// this bed is 1.20 wide, 1.90 deep and 0.95 high, with 0.6 in front, 0.6 at the sides and
        /// nothing behind. Like Cama1 and Tumbona, it has ladosAlternativos set to true; every
        /// other bed has it set to false.
        /// </summary>
        public static readonly FurnitureItem Cama15 = CreateItem(StringTable.GetString6721(), StringTable.GetString6722(), MelmeBex.Syneno.Motor.Forma.Cama, StringTable.GetCachedString3935(),
            1.20, 1.90, 0.95, 0.6, 0.6, 0, true, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, TelaClara);

        public static readonly FurnitureItem Cama2 = CreateItem(StringTable.GetString6723(), StringTable.GetString6724(), MelmeBex.Syneno.Motor.Forma.Cama, StringTable.GetCachedString3935(),
            1.40, 1.90, 1.00, 0.7, 0.6, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, TelaClara);

        public static readonly FurnitureItem CamaQueen = CreateItem(StringTable.GetString6725(), StringTable.GetString6726(), MelmeBex.Syneno.Motor.Forma.Cama, StringTable.GetCachedString3935(),
            1.60, 2.00, 1.05, 0.7, 0.6, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, TelaClara);

        /// <summary>
        /// This is the largest bed. Its footprint is 2.00 by 2.00, and it has the biggest bed
        /// clearances: 0.75 in front and 0.65 at the sides.
        /// </summary>
        public static readonly FurnitureItem CamaKing = CreateItem(StringTable.GetString6727(), StringTable.GetString6728(), MelmeBex.Syneno.Motor.Forma.Cama, StringTable.GetCachedString3935(),
            2.00, 2.00, 1.10, 0.75, 0.65, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, TelaClara);

        public static readonly FurnitureItem Velador = CreateItem(StringTable.LookupString6605(), StringTable.GetString6729(), MelmeBex.Syneno.Motor.Forma.Velador, StringTable.GetCachedString3935(),
            0.45, 0.40, 0.55, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        /// <summary>
        /// Uses layer Encima and a base height of 0.55, which is exactly the height of Velador. Its
        /// category comes from GetCachedString3967, which it shares only with LamparaPie.
        /// </summary>
        public static readonly FurnitureItem LamparaVelador = CreateItem(StringTable.GetString6730(), StringTable.GetString6731(), MelmeBex.Syneno.Motor.Forma.LamparaMesa, StringTable.GetCachedString3967(),
            0.25, 0.25, 0.50, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Encima, 0.55, 0, Blanco);

        /// <summary>
        /// The three wardrobes share one name string and differ only in key and width (1.20, 1.80
        /// and 2.40). Each has 0.60 depth, 2.20 height and 0.7 of front clearance. ModuloCloset
        /// repeats these sizes at a width of 1.00.
        /// </summary>
        public static readonly FurnitureItem Ropero120 = CreateItem(StringTable.GetString6732(), StringTable.GetString6733(), MelmeBex.Syneno.Motor.Forma.Ropero, StringTable.GetCachedString3935(),
            1.20, 0.60, 2.20, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem Ropero180 = CreateItem(StringTable.GetString6734(), StringTable.GetString6733(), MelmeBex.Syneno.Motor.Forma.Ropero, StringTable.GetCachedString3935(),
            1.80, 0.60, 2.20, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem Ropero240 = CreateItem(StringTable.GetString6735(), StringTable.GetString6733(), MelmeBex.Syneno.Motor.Forma.Ropero, StringTable.GetCachedString3935(),
            2.40, 0.60, 2.20, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem Comoda = CreateItem(StringTable.LookupString6615(), StringTable.GetString6736(), MelmeBex.Syneno.Motor.Forma.Comoda, StringTable.GetCachedString3935(),
            1.00, 0.50, 0.85, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        public static readonly FurnitureItem BancaPie = CreateItem(StringTable.GetString6737(), StringTable.GetString6738(), MelmeBex.Syneno.Motor.Forma.Banca, StringTable.GetCachedString3935(),
            1.20, 0.40, 0.45, 0.4, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        public static readonly FurnitureItem Escritorio100 = CreateItem(StringTable.GetString6739(), StringTable.GetString6740(), MelmeBex.Syneno.Motor.Forma.Escritorio, StringTable.GetCachedString3935(),
            1.00, 0.55, 0.75, 0.85, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem SillaEscritorio = CreateItem(StringTable.GetString6741(), StringTable.GetString6742(), MelmeBex.Syneno.Motor.Forma.SillaOficina, StringTable.GetCachedString3935(),
            0.55, 0.55, 0.95, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        // ---------------------------------------------------------------
        //  Sala
        // ---------------------------------------------------------------

        public static readonly FurnitureItem Sillon = CreateItem(StringTable.LookupString6626(), StringTable.GetString6743(), MelmeBex.Syneno.Motor.Forma.Sillon, StringTable.GetCachedString3935(),
            0.80, 0.80, 0.85, 0.45, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        /// <summary>
        /// The rugs go on layer Suelo, are 0.01 high and have no clearance on any side. They share
        /// one name string and differ in key and in their width-by-depth size.
        /// </summary>
        public static readonly FurnitureItem Alfombra140 = CreateItem(StringTable.GetString6744(), StringTable.GetString6745(), MelmeBex.Syneno.Motor.Forma.Alfombra, StringTable.GetCachedString3935(),
            1.40, 2.00, 0.01, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Suelo, 0, 0, Lana);

        public static readonly FurnitureItem Alfombra160 = CreateItem(StringTable.GetString6746(), StringTable.GetString6745(), MelmeBex.Syneno.Motor.Forma.Alfombra, StringTable.GetCachedString3935(),
            1.60, 2.30, 0.01, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Suelo, 0, 0, Lana);

        public static readonly FurnitureItem Alfombra200 = CreateItem(StringTable.GetString6747(), StringTable.GetString6745(), MelmeBex.Syneno.Motor.Forma.Alfombra, StringTable.GetCachedString3935(),
            2.00, 2.90, 0.01, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Suelo, 0, 0, Lana);

        public static readonly FurnitureItem Alfombra240 = CreateItem(StringTable.GetString6748(), StringTable.GetString6745(), MelmeBex.Syneno.Motor.Forma.Alfombra, StringTable.GetCachedString3935(),
            2.40, 3.00, 0.01, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Suelo, 0, 0, Lana);

        /// <summary>
        /// Both sofas keep 0.4 in front and no clearance at the sides or behind. The three-seat
        /// sofa is 2.10 wide and 0.92 deep, compared with 1.60 by 0.90 here.
        /// </summary>
        public static readonly FurnitureItem Sofa2 = CreateItem(StringTable.GetString6749(), StringTable.GetString6750(), MelmeBex.Syneno.Motor.Forma.Sofa, StringTable.GetCachedString3935(),
            1.60, 0.90, 0.85, 0.4, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        public static readonly FurnitureItem Sofa3 = CreateItem(StringTable.GetString6751(), StringTable.GetString6752(), MelmeBex.Syneno.Motor.Forma.Sofa, StringTable.GetCachedString3935(),
            2.10, 0.92, 0.85, 0.4, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        /// <summary>
        /// The coffee and side tables keep no clearance of their own.
        /// </summary>
        public static readonly FurnitureItem MesaCentro = CreateItem(StringTable.GetString6753(), StringTable.GetString6754(), MelmeBex.Syneno.Motor.Forma.MesaCentro, StringTable.GetCachedString3935(),
            1.00, 0.55, 0.42, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        public static readonly FurnitureItem MesaCentro120 = CreateItem(StringTable.GetString6755(), StringTable.GetString6754(), MelmeBex.Syneno.Motor.Forma.MesaCentro, StringTable.GetCachedString3935(),
            1.20, 0.60, 0.42, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        public static readonly FurnitureItem MesaLateral = CreateItem(StringTable.GetString6756(), StringTable.GetString6757(), MelmeBex.Syneno.Motor.Forma.MesaLateral, StringTable.GetCachedString3935(),
            0.45, 0.45, 0.55, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        public static readonly FurnitureItem MuebleTv = CreateItem(StringTable.GetString6758(), StringTable.GetString6759(), MelmeBex.Syneno.Motor.Forma.MuebleTv, StringTable.GetCachedString3935(),
            1.60, 0.42, 1.30, 0.4, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        /// <summary>
        /// Shares its category string with LamparaVelador but stands on layer Normal at base height
        /// 0 and is 1.60 tall.
        /// </summary>
        public static readonly FurnitureItem LamparaPie = CreateItem(StringTable.GetString6760(), StringTable.GetString6761(), MelmeBex.Syneno.Motor.Forma.LamparaPie, StringTable.GetCachedString3967(),
            0.40, 0.40, 1.60, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        public static readonly FurnitureItem Estante = CreateItem(StringTable.GetString6762(), StringTable.GetString6763(), MelmeBex.Syneno.Motor.Forma.Estante, StringTable.GetCachedString3935(),
            0.90, 0.35, 1.80, 0.6, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        /// <summary>
        /// Its category comes from GetCachedString3940, which is shared with Macetero; Macetero
        /// also uses the same Forma.Planta and the Verde colour.
        /// </summary>
        public static readonly FurnitureItem Planta = CreateItem(StringTable.LookupString6645(), StringTable.GetString6764(), MelmeBex.Syneno.Motor.Forma.Planta, StringTable.GetCachedString3940(),
            0.45, 0.45, 1.20, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Verde);

        // ---------------------------------------------------------------
        //  Cocina y comedor
        // ---------------------------------------------------------------

        public static readonly FurnitureItem Mesa4 = CreateItem(StringTable.GetString6765(), StringTable.GetString6766(), MelmeBex.Syneno.Motor.Forma.MesaComedor, StringTable.GetCachedString3935(),
            1.20, 0.80, 0.76, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 4, Madera);

        /// <summary>
        /// The dining tables carry their seat count (4, 6 and 8) and no clearance of their own.
        /// Their clearance is kept on the chairs, which reserve space behind them instead.
        /// </summary>
        public static readonly FurnitureItem Mesa6 = CreateItem(StringTable.GetString6767(), StringTable.GetString6768(), MelmeBex.Syneno.Motor.Forma.MesaComedor, StringTable.GetCachedString3935(),
            1.80, 0.90, 0.76, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 6, Madera);

        public static readonly FurnitureItem Mesa8 = CreateItem(StringTable.GetString6769(), StringTable.GetString6770(), MelmeBex.Syneno.Motor.Forma.MesaComedor, StringTable.GetCachedString3935(),
            2.40, 1.00, 0.76, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 8, Madera);

        /// <summary>
        /// The dining chair is the first piece whose only clearance is behind it: 0.50 at the back
        /// and nothing in front or at the sides. SillaExterior uses the same 0.50, and Taburete and
        /// SillaVisita use 0.40.
        /// </summary>
        public static readonly FurnitureItem SillaComedor = CreateItem(StringTable.GetString6771(), StringTable.GetString6772(), MelmeBex.Syneno.Motor.Forma.Silla, StringTable.GetCachedString3935(),
            0.45, 0.50, 0.95, 0, 0, 0.50, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        public static readonly FurnitureItem Aparador = CreateItem(StringTable.LookupString6654(), StringTable.GetString6773(), MelmeBex.Syneno.Motor.Forma.Aparador, StringTable.GetCachedString3935(),
            1.40, 0.45, 0.85, 0.6, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        /// <summary>
        /// The fridge, cooking module, washer and dryer share the category string from
        /// GetCachedString3938. The fridge keeps 0.9 in front.
        /// </summary>
        public static readonly FurnitureItem Refrigerador = CreateItem(StringTable.LookupString6658(), StringTable.GetString6774(), MelmeBex.Syneno.Motor.Forma.Refrigerador, StringTable.GetCachedString3938(),
            0.75, 0.70, 1.80, 0.9, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Acero);

        public static readonly FurnitureItem ModuloLavadero = CreateItem(StringTable.GetString6775(), StringTable.GetString6776(), MelmeBex.Syneno.Motor.Forma.ModuloLavadero, StringTable.GetCachedString3937(),
            0.80, 0.60, 0.90, 0.9, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        public static readonly FurnitureItem ModuloCocina = CreateItem(StringTable.GetString6777(), StringTable.GetString6778(), MelmeBex.Syneno.Motor.Forma.ModuloCocina, StringTable.GetCachedString3938(),
            0.60, 0.60, 0.90, 0.9, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Acero);

        /// <summary>
        /// This is the only kitchen piece with clearance on two faces: 0.9 in front and 0.9 behind,
        /// on a 1.80 by 0.90 top.
        /// </summary>
        public static readonly FurnitureItem Isla = CreateItem(StringTable.GetString6779(), StringTable.GetString6780(), MelmeBex.Syneno.Motor.Forma.Isla, StringTable.GetCachedString3937(),
            1.80, 0.90, 0.90, 0.9, 0, 0.9, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        public static readonly FurnitureItem Taburete = CreateItem(StringTable.GetString6781(), StringTable.GetString6782(), MelmeBex.Syneno.Motor.Forma.Taburete, StringTable.GetCachedString3935(),
            0.40, 0.40, 0.75, 0, 0, 0.40, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        /// <summary>Anchos modulares de la cocina.</summary>
        public static readonly double[] AnchosModulo = { 0.90, 0.80, 0.60, 0.45, 0.40, 0.30 };

        /// <summary>
        /// Builds one base cabinet for each width in AnchosModulo. Each is 0.60 deep and 0.90 high,
        /// keeps 0.9 in front and is on layer Normal. Its key is formatted from the width times
        /// 100. AnchosModulo has to be declared above this field, or ToDictionary would receive a
        /// null array during type initialization. A repeated width would make ToDictionary throw a
        /// duplicate-key error at the same moment. The dictionary is filled only once, so widths
        /// added to the array later get no cabinet.
        /// </summary>
        private static readonly Dictionary<double, FurnitureItem> _bajos =
            AnchosModulo.ToDictionary(ancho => ancho, ancho => CreateItem(
                string.Format(StringTable.GetString9197(), ancho * 100), StringTable.GetString9198(),
                MelmeBex.Syneno.Motor.Forma.MuebleBajo, StringTable.GetCachedString3937(), ancho, 0.60, 0.90, 0.9, 0, 0,
                false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco));

        /// <summary>
        /// Builds one wall cabinet per width on layer Pared, starting at base height 1.45. Each is
        /// 0.35 deep and 0.70 high, with no clearance. For example, width 0.45 gives a 0.45-wide
        /// cabinet running from 1.45 to 2.15.
        /// </summary>
        private static readonly Dictionary<double, FurnitureItem> _alacenas =
            AnchosModulo.ToDictionary(ancho => ancho, ancho => CreateItem(
                string.Format(StringTable.GetString9199(), ancho * 100), StringTable.GetString9200(),
                MelmeBex.Syneno.Motor.Forma.Alacena, StringTable.GetCachedString3937(), ancho, 0.35, 0.70, 0, 0, 0,
                false, MelmeBex.Syneno.Motor.Capa.Pared, 1.45, 0, Blanco));

        // ---------------------------------------------------------------
        //  Baño
        // ---------------------------------------------------------------

        public static readonly FurnitureItem Inodoro = CreateItem(StringTable.LookupString6662(), StringTable.GetString6783(), MelmeBex.Syneno.Motor.Forma.Inodoro, StringTable.GetCachedString3945(),
            0.40, 0.70, 0.78, 0.6, 0.2, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        /// <summary>
        /// The toilet reserves 0.2 at the sides and 0.6 in front. This washbasin reserves less at
        /// the sides (0.1) but more in front (0.7).
        /// </summary>
        public static readonly FurnitureItem Lavatorio = CreateItem(StringTable.LookupString6665(), StringTable.GetString6784(), MelmeBex.Syneno.Motor.Forma.Lavatorio, StringTable.GetCachedString3945(),
            0.55, 0.45, 0.85, 0.7, 0.1, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        public static readonly FurnitureItem MuebleLavatorio80 = CreateItem(StringTable.GetString6785(), StringTable.GetString6786(), MelmeBex.Syneno.Motor.Forma.MuebleLavatorio, StringTable.GetCachedString3937(),
            0.80, 0.50, 0.85, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem MuebleLavatorio120 = CreateItem(StringTable.GetString6787(), StringTable.GetString6788(), MelmeBex.Syneno.Motor.Forma.MuebleLavatorio, StringTable.GetCachedString3937(),
            1.20, 0.50, 0.85, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        /// <summary>
        /// The mirrors are only 0.03 deep and sit on layer Pared at base height 1.10. With their
        /// height of 0.80, each one reaches 1.90. The three share one name string and differ in
        /// width.
        /// </summary>
        public static readonly FurnitureItem Espejo60 = CreateItem(StringTable.GetString6789(), StringTable.GetString6790(), MelmeBex.Syneno.Motor.Forma.Espejo, StringTable.GetCachedString3935(),
            0.60, 0.03, 0.80, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Pared, 1.10, 0, Vidrio);

        public static readonly FurnitureItem Espejo80 = CreateItem(StringTable.GetString6791(), StringTable.GetString6790(), MelmeBex.Syneno.Motor.Forma.Espejo, StringTable.GetCachedString3935(),
            0.80, 0.03, 0.80, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Pared, 1.10, 0, Vidrio);

        public static readonly FurnitureItem Espejo120 = CreateItem(StringTable.GetString6792(), StringTable.GetString6790(), MelmeBex.Syneno.Motor.Forma.Espejo, StringTable.GetCachedString3935(),
            1.20, 0.03, 0.80, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Pared, 1.10, 0, Vidrio);

        /// <summary>
        /// After creation, the shower gets ZonaFrenteAncho 0.60 and an AnchoMaximo of 1.60, which
        /// is twice its 0.80 width. Ducha90 follows the same rule: 0.90 becomes 1.80.
        /// </summary>
        public static readonly FurnitureItem Ducha80 = Ajustar(CreateItem(StringTable.GetString6793(), StringTable.GetString6794(), MelmeBex.Syneno.Motor.Forma.Ducha, StringTable.GetCachedString3945(),
                0.80, 0.80, 2.00, 0.6, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco),
            w => w with { ZonaFrenteAncho = 0.60, AnchoMaximo = 1.60 });

        public static readonly FurnitureItem Ducha90 = Ajustar(CreateItem(StringTable.GetString6795(), StringTable.GetString6794(), MelmeBex.Syneno.Motor.Forma.Ducha, StringTable.GetCachedString3945(),
                0.90, 0.90, 2.00, 0.6, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco),
            w => w with { ZonaFrenteAncho = 0.60, AnchoMaximo = 1.80 });

        /// <summary>
        /// This shower has only ZonaFrenteAncho set. Its AnchoMaximo keeps whatever value Clone
        /// produced.
        /// </summary>
        public static readonly FurnitureItem Ducha120 = Ajustar(CreateItem(StringTable.GetString6796(), StringTable.GetString6794(), MelmeBex.Syneno.Motor.Forma.Ducha, StringTable.GetCachedString3945(),
                1.20, 0.80, 2.00, 0.6, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco),
            w => w with { ZonaFrenteAncho = 0.60 });

        public static readonly FurnitureItem Tina150 = CreateItem(StringTable.GetString6797(), StringTable.GetString6798(), MelmeBex.Syneno.Motor.Forma.Tina, StringTable.GetCachedString3945(),
            1.50, 0.70, 0.55, 0.6, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        public static readonly FurnitureItem Tina170 = CreateItem(StringTable.GetString6799(), StringTable.GetString6798(), MelmeBex.Syneno.Motor.Forma.Tina, StringTable.GetCachedString3945(),
            1.70, 0.75, 0.55, 0.6, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        /// <summary>
        /// The washer and the dryer have the same shape, sizes, clearance and colour (0.60 by 0.65
        /// by 0.85, with 0.8 in front). Only their key and name strings tell them apart.
        /// </summary>
        public static readonly FurnitureItem Lavadora = CreateItem(StringTable.LookupString6675(), StringTable.GetString6800(), MelmeBex.Syneno.Motor.Forma.Lavadora, StringTable.GetCachedString3938(),
            0.60, 0.65, 0.85, 0.8, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        public static readonly FurnitureItem Secadora = CreateItem(StringTable.GetString6801(), StringTable.GetString6802(), MelmeBex.Syneno.Motor.Forma.Lavadora, StringTable.GetCachedString3938(),
            0.60, 0.65, 0.85, 0.8, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        public static readonly FurnitureItem LavaderoRopa = CreateItem(StringTable.GetString6803(), StringTable.GetString6804(), MelmeBex.Syneno.Motor.Forma.LavaderoRopa, StringTable.GetCachedString3945(),
            0.60, 0.55, 0.90, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Blanco);

        // ---------------------------------------------------------------
        //  Distintos
        // ---------------------------------------------------------------

        public static readonly FurnitureItem ModuloCloset = CreateItem(StringTable.GetString6805(), StringTable.GetString6806(), MelmeBex.Syneno.Motor.Forma.Ropero, StringTable.GetCachedString3935(),
            1.00, 0.60, 2.20, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem Banca = CreateItem(StringTable.GetString6807(), StringTable.GetString6808(), MelmeBex.Syneno.Motor.Forma.Banca, StringTable.GetCachedString3935(),
            0.90, 0.40, 0.45, 0.4, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        public static readonly FurnitureItem Consola = CreateItem(StringTable.GetString6809(), StringTable.GetString6810(), MelmeBex.Syneno.Motor.Forma.Consola, StringTable.GetCachedString3935(),
            1.00, 0.35, 0.80, 0.5, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        /// <summary>
        /// The desks keep more space in front as they get wider: 0.85 at a width of 1.00, 0.9 at
        /// 1.40 and 0.95 at 1.60.
        /// </summary>
        public static readonly FurnitureItem Escritorio140 = CreateItem(StringTable.GetString6811(), StringTable.GetString6740(), MelmeBex.Syneno.Motor.Forma.Escritorio, StringTable.GetCachedString3935(),
            1.40, 0.70, 0.75, 0.9, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem Escritorio160 = CreateItem(StringTable.GetString6812(), StringTable.GetString6813(), MelmeBex.Syneno.Motor.Forma.Escritorio, StringTable.GetCachedString3935(),
            1.60, 0.80, 0.75, 0.95, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        public static readonly FurnitureItem SillaOficina = CreateItem(StringTable.GetString6814(), StringTable.GetString6815(), MelmeBex.Syneno.Motor.Forma.SillaOficina, StringTable.GetCachedString3935(),
            0.60, 0.60, 1.10, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        /// <summary>
        /// The visitor chair keeps 0.40 behind it and no clearance elsewhere, unlike the office
        /// chairs, which keep none.
        /// </summary>
        public static readonly FurnitureItem SillaVisita = CreateItem(StringTable.GetString6816(), StringTable.GetString6817(), MelmeBex.Syneno.Motor.Forma.Silla, StringTable.GetCachedString3935(),
            0.55, 0.55, 0.90, 0, 0, 0.40, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Tela);

        public static readonly FurnitureItem Archivador = CreateItem(StringTable.GetString6818(), StringTable.GetString6819(), MelmeBex.Syneno.Motor.Forma.Archivador, StringTable.GetCachedString3935(),
            0.50, 0.60, 1.30, 0.7, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Acero);

        /// <summary>
        /// The outdoor tables also store seats: 4 on the 0.80 square table and 6 on the 1.40 table.
        /// They keep no clearance.
        /// </summary>
        public static readonly FurnitureItem MesaExterior = CreateItem(StringTable.GetString6820(), StringTable.GetString6821(), MelmeBex.Syneno.Motor.Forma.MesaComedor, StringTable.GetCachedString3935(),
            0.80, 0.80, 0.75, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 4, MaderaClara);

        public static readonly FurnitureItem MesaExterior6 = CreateItem(StringTable.GetString6822(), StringTable.GetString6821(), MelmeBex.Syneno.Motor.Forma.MesaComedor, StringTable.GetCachedString3935(),
            1.40, 0.80, 0.75, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 6, MaderaClara);

        public static readonly FurnitureItem SillaExterior = CreateItem(StringTable.GetString6823(), StringTable.GetString6824(), MelmeBex.Syneno.Motor.Forma.Silla, StringTable.GetCachedString3935(),
            0.50, 0.55, 0.85, 0, 0, 0.50, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        /// <summary>
        /// The lounger keeps 0.5 at the sides and nothing in front or behind. It has
        /// ladosAlternativos set to true.
        /// </summary>
        public static readonly FurnitureItem Tumbona = CreateItem(StringTable.GetString6825(), StringTable.GetString6826(), MelmeBex.Syneno.Motor.Forma.Tumbona, StringTable.GetCachedString3935(),
            0.70, 1.90, 0.40, 0, 0.5, 0, true, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, MaderaClara);

        public static readonly FurnitureItem Macetero = CreateItem(StringTable.GetString6827(), StringTable.GetString6828(), MelmeBex.Syneno.Motor.Forma.Planta, StringTable.GetCachedString3940(),
            0.50, 0.50, 1.00, 0, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Verde);

        public static readonly FurnitureItem EstanteMetalico = CreateItem(StringTable.GetString6829(), StringTable.GetString6830(), MelmeBex.Syneno.Motor.Forma.EstanteMetalico, StringTable.GetCachedString3937(),
            1.20, 0.45, 2.00, 0.8, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Acero);

        public static readonly FurnitureItem BancoTrabajo = CreateItem(StringTable.GetString6831(), StringTable.GetString6832(), MelmeBex.Syneno.Motor.Forma.BancoTrabajo, StringTable.GetCachedString3935(),
            1.50, 0.60, 0.90, 0.9, 0, 0, false, MelmeBex.Syneno.Motor.Capa.Normal, 0, 0, Madera);

        /// <summary>
        /// Cajón de estacionamiento: reserva de espacio en planta.
        /// </summary>
        public static readonly FurnitureItem EspacioAuto = CreateItem(StringTable.GetString6833(), StringTable.GetString6834(), MelmeBex.Syneno.Motor.Forma.Reserva, StringTable.GetCachedString3935(),
            2.50, 5.00, 0.00);

        // ---------------------------------------------------------------

        /// <summary>Un mueble base de 60 cm de fondo y 90 de alto.</summary>
        public static FurnitureItem GetBaseCabinet(double ancho) => _bajos[ancho];

        /// <summary>Una alacena de pared del ancho dado.</summary>
        public static FurnitureItem GetWallCabinet(double ancho) => _alacenas[ancho];

        private static List<FurnitureItem> _todos;

        /// <summary>Todo el catálogo: las piezas fijas, los muebles bajos y las alacenas.</summary>
        public static IReadOnlyList<FurnitureItem> Todos => _todos ?? (_todos = new List<FurnitureItem>
        {
            Cama1, Cama15, Cama2, CamaQueen, CamaKing, Velador, LamparaVelador,
            Ropero120, Ropero180, Ropero240, Comoda, BancaPie, Escritorio100, SillaEscritorio,
            Sillon, Alfombra140, Alfombra160, Alfombra200, Alfombra240, Sofa2, Sofa3,
            MesaCentro, MesaCentro120, MesaLateral, MuebleTv, LamparaPie, Estante, Planta,
            Mesa4, Mesa6, Mesa8, SillaComedor, Aparador, Refrigerador, ModuloLavadero,
            ModuloCocina, Isla, Taburete, Inodoro, Lavatorio, MuebleLavatorio80,
            MuebleLavatorio120, Espejo60, Espejo80, Espejo120, Ducha80, Ducha90, Ducha120,
            Tina150, Tina170, Lavadora, Secadora, LavaderoRopa, ModuloCloset, Banca, Consola,
            Escritorio140, Escritorio160, SillaOficina, SillaVisita, Archivador,
            MesaExterior, MesaExterior6, SillaExterior, Tumbona, Macetero, EstanteMetalico,
            BancoTrabajo, EspacioAuto,
        }.Concat(_bajos.Values).Concat(_alacenas.Values).ToList());

        public static FurnitureItem FindByKey(string clave) =>
            Todos.FirstOrDefault(item => string.Equals(item.Clave, clave, System.StringComparison.OrdinalIgnoreCase));
    }
}
