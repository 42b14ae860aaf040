/*
 * Each room kind gets its own sequence of furniture rows, which `CreateRoomPlan` appends to the
 * `Requisitos` list of a new `EnvironmentSpec`. The simpler room kinds are filled inline, and the
 * larger ones go through private helpers that all take the same list. Floor area drives every size
 * choice. It picks which catalog options a row offers and in what order, whether optional rows
 * appear at all, and how many pieces a row asks for. A row that names a parent id is always
 * appended after the row carrying that id, so each `Padre` refers to a row already in the list.
 */
using System.Collections.Generic;
using App.Resources;
using MelmeBex.Syneno.Motor;

namespace Floorplan
{
    /// <summary>
    /// Genera, según el tipo de ambiente y su área, la lista de requisitos de
    /// mobiliario (opciones, regla de colocación, preferencias y peso).
    /// </summary>
    public static class RoomPlanner
    {
        /// <summary>
        /// Nombre visible del tipo de ambiente.
        /// </summary>
        public static string RoomTypeName(MelmeBex.Syneno.Motor.TipoAmbiente t) => t switch
        {
            MelmeBex.Syneno.Motor.TipoAmbiente.Dormitorio => StringTable.GetString6955(),
            MelmeBex.Syneno.Motor.TipoAmbiente.DormitorioPrincipal => StringTable.GetString6956(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Sala => StringTable.GetString6957(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Comedor => StringTable.GetString6958(),
            MelmeBex.Syneno.Motor.TipoAmbiente.SalaComedor => StringTable.GetString6959(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Cocina => StringTable.GetString6960(),
            MelmeBex.Syneno.Motor.TipoAmbiente.CocinaComedor => StringTable.GetString6961(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Bano => StringTable.GetString6962(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Oficina => StringTable.GetString6963(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Vestidor => StringTable.GetString6964(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Hall => StringTable.GetString6965(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Lavanderia => StringTable.GetString6966(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Terraza => StringTable.GetString6967(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Cochera => StringTable.GetString6968(),
            MelmeBex.Syneno.Motor.TipoAmbiente.Deposito => StringTable.GetString6969(),
            _ => StringTable.GetString6970(),
        };

        /// <summary>
        /// Builds a row with no parent. The `params` array becomes `Opciones` unchanged, so callers
        /// can pass either separate catalog items or one prebuilt array chosen by area.
        /// </summary>
        private static Requirement Fila(string id, Regla regla, params FurnitureItem[] opciones) => new()
        {
            Id = id,
            Regla = regla,
            Opciones = opciones,
        };

        /// <summary>
        /// Overload for rows positioned relative to another row. `padre` must equal the `Id` string
        /// of a row added earlier in the same list, which is why callers repeat the same
        /// `StringTable` call for both the parent's id and the child's `padre`.
        /// </summary>
        private static Requirement Fila(string id, Regla regla, string padre, params FurnitureItem[] opciones) => new()
        {
            Id = id,
            Regla = regla,
            Padre = padre,
            Opciones = opciones,
        };

        /// <summary>
        /// Plan de requisitos de mobiliario de cada tipo de ambiente según su área.
        /// </summary>
        public static EnvironmentSpec CreateRoomPlan(MelmeBex.Syneno.Motor.TipoAmbiente tipo, double area)
        {
            // The spec is created with only `Tipo` set. All rows come from adding to
            // `p.Requisitos` through the alias `l`, so the helpers mutate the spec's own list
            // rather than returning one.
            var p = new EnvironmentSpec { Tipo = tipo };
            var l = p.Requisitos;
            // The switch has no default branch, so a `tipo` without a case returns the spec with
            // no rows added.
            switch (tipo)
            {
                case MelmeBex.Syneno.Motor.TipoAmbiente.Dormitorio:
                    Dormitorio(l, area, false);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.DormitorioPrincipal:
                    Dormitorio(l, area, true);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Sala:
                    Sala(l, area);
                    break;
                // A standalone dining room passes `true` for `cocinaDentro`, which raises the
                // table's `Peso` from 4 to 5 and adds an optional corner plant.
                case MelmeBex.Syneno.Motor.TipoAmbiente.Comedor:
                    Comedor(l, area, true);
                    break;
                // The area is split 60/40 between the two helpers, which both append to the same
                // list. For 20 m², `Sala` gets 12 (`Sofa3` first, two armchairs, a shelf), while
                // `Comedor` gets 8 (`Mesa4` only, no sideboard). The two helpers use disjoint ids,
                // so parents stay unambiguous.
                case MelmeBex.Syneno.Motor.TipoAmbiente.SalaComedor:
                    Sala(l, area * 0.6, true);
                    Comedor(l, area * 0.4);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Cocina:
                    Cocina(l, area);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.CocinaComedor:
                    // `esquinero` is `true` only here. It suppresses the island and adds a table
                    // with chairs instead.
                    Cocina(l, area, true);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Bano:
                    Bano(l, area);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Oficina:
                    Oficina(l, area);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Vestidor:
                    // The first closet module is the only required row in this case. The side
                    // module and the extra wall module both hang on it or on the wall, and are
                    // optional.
                    var vesmo = Fila(StringTable.LookupString6611(), Regla.Muro, FurnitureCatalog.ModuloCloset) with { }; vesmo.Pref = Pref.Esquina; vesmo.Peso = 3; l.Add(vesmo);
                    var vesco = Fila(StringTable.GetString6971(), Regla.Costados, StringTable.LookupString6611(), FurnitureCatalog.ModuloCloset) with { }; vesco.Opcional = true; vesco.Cantidad = 1; l.Add(vesco);
                    var vesmu = Fila(StringTable.GetString6972(), Regla.Muro, FurnitureCatalog.ModuloCloset) with { }; vesmu.Opcional = true; vesmu.Pref = Pref.Esquina | Pref.EvitaVentana; l.Add(vesmu);
                    // A chest of drawers is offered only from 6 m² upward, with free placement.
                    if (area >= 6) { var vescm = Fila(StringTable.LookupString6615(), Regla.Libre, FurnitureCatalog.Comoda) with { }; vescm.Opcional = true; l.Add(vescm); }
                    var vesba = Fila(StringTable.GetString6807(), Regla.Muro, FurnitureCatalog.Banca) with { }; vesba.Opcional = true; vesba.Pref = Pref.Centrado; l.Add(vesba);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Hall:
                    // The console is the required anchor (`Peso` 2). The mirror that follows is
                    // placed `Encima` of it through the shared id.
                    var halm = Fila(StringTable.GetString6809(), Regla.Muro, FurnitureCatalog.Consola) with { }; halm.Pref = Pref.Centrado | Pref.EvitaVentana | Pref.CercaPuerta; halm.Peso = 2; l.Add(halm);
                    var hale = Fila(StringTable.GetString6973(), Regla.Encima, StringTable.GetString6809(), FurnitureCatalog.Espejo80) with { }; hale.Opcional = true; hale.Peso = 0.5; l.Add(hale);
                    var halb = Fila(StringTable.GetString6807(), Regla.Muro, FurnitureCatalog.Banca) with { }; halb.Opcional = true; halb.Pref = Pref.Centrado; l.Add(halb);
                    var halp = Fila(StringTable.LookupString6645(), Regla.Esquina, FurnitureCatalog.Planta) with { }; halp.Opcional = true; halp.Peso = 0.5; l.Add(halp);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Lavanderia:
                    // The washer is the parent of the optional dryer on the next line, which sits
                    // beside it with a 0.02 gap. The sink row after that is required as well.
                    var lavom = Fila(StringTable.LookupString6675(), Regla.Muro, FurnitureCatalog.Lavadora) with { }; lavom.Pref = Pref.Esquina | Pref.EvitaVentana; lavom.Peso = 3; l.Add(lavom);
                    var lavsm = Fila(StringTable.GetString6801(), Regla.Costados, StringTable.LookupString6675(), FurnitureCatalog.Secadora) with { }; lavsm.Opcional = true; lavsm.Separacion = 0.02; l.Add(lavsm);
                    var lavcm = Fila(StringTable.GetString6870(), Regla.Muro, FurnitureCatalog.LavaderoRopa) with { }; lavcm.Pref = Pref.Esquina | Pref.CercaVentana; lavcm.Peso = 2; l.Add(lavcm);
                    var lavem = Fila(StringTable.GetString6762(), Regla.Muro, FurnitureCatalog.Estante) with { }; lavem.Opcional = true; lavem.Pref = Pref.EvitaVentana; l.Add(lavem);
                    // The base cabinet is built by `GetBaseCabinet` with 0.9 and is offered only
                    // when the area is at least 6 m².
                    if (area >= 6) { var lavbm = Fila(StringTable.GetString6974(), Regla.Muro, FurnitureCatalog.GetBaseCabinet(0.9)) with { }; lavbm.Opcional = true; l.Add(lavbm); }
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Terraza:
                    // `MesaExterior6` leads the options from 10 m² upward. Below that, both
                    // options passed to the row are `MesaExterior`.
                    var tmm = area >= 10 ? FurnitureCatalog.MesaExterior6 : FurnitureCatalog.MesaExterior;
                    var tem = Fila(StringTable.GetString6975(), Regla.Libre, tmm, FurnitureCatalog.MesaExterior) with { }; tem.Peso = 3; l.Add(tem);
                    // The chair count switches at 8 m²: an area of 6 gives `Cantidad` 2, and an
                    // area of 9 gives 0. The row is required, with the table as parent.
                    var tize = Fila(StringTable.GetString6976(), Regla.Alrededor, StringTable.GetString6975(), FurnitureCatalog.SillaExterior) with { }; tize.Cantidad = area < 8 ? 2 : 0; tize.Peso = 2; l.Add(tize);
                    if (area >= 10) { var ttu = Fila(StringTable.GetString6825(), Regla.Muro, FurnitureCatalog.Tumbona) with { }; ttu.Opcional = true; ttu.Pref = Pref.CercaVentana; l.Add(ttu); }
                    // The lounger above appears only from 10 m², and the same threshold raises the
                    // planters from 2 to 3.
                    var tm = Fila(StringTable.GetString6977(), Regla.Esquina, FurnitureCatalog.Macetero) with { }; tm.Opcional = true; tm.Cantidad = area >= 10 ? 3 : 2; tm.Peso = 0.5; l.Add(tm);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Cochera:
                    // The car space has the highest `Peso` in this case, 4. Both shelving rows and
                    // the workbench are optional.
                    var coa = Fila(StringTable.GetString431(), Regla.Libre, FurnitureCatalog.EspacioAuto) with { }; coa.Peso = 4; l.Add(coa);
                    var com = Fila(StringTable.GetString6978(), Regla.Muro, FurnitureCatalog.EstanteMetalico) with { }; com.Opcional = true; com.Cantidad = 2; com.Pref = Pref.Esquina; l.Add(com);
                    var cobm = Fila(StringTable.GetString6979(), Regla.Muro, FurnitureCatalog.BancoTrabajo) with { }; cobm.Opcional = true; cobm.Pref = Pref.Esquina; l.Add(cobm);
                    break;
                case MelmeBex.Syneno.Motor.TipoAmbiente.Deposito:
                    // Both rows offer the same two shelf options. The first is required with
                    // `Peso` 2, and the second is optional with `Cantidad` 3, so at least one
                    // shelf always appears.
                    var debm = Fila(StringTable.GetString6762(), Regla.Muro, FurnitureCatalog.EstanteMetalico, FurnitureCatalog.Estante) with { }; debm.Pref = Pref.Esquina; debm.Peso = 2; l.Add(debm);
                    var dem = Fila(StringTable.GetString6978(), Regla.Muro, FurnitureCatalog.EstanteMetalico, FurnitureCatalog.Estante) with { }; dem.Opcional = true; dem.Cantidad = 3; dem.Pref = Pref.Esquina; l.Add(dem);
                    break;
            }
            return p;
        }

        /// <summary>
        /// Fills a bedroom. `principal` shifts every area threshold. The bed is the root that
        /// nightstands, rug and footbench attach to, and the nightstand is in turn the parent of
        /// the lamp, giving a two-level chain.
        /// </summary>
        private static void Dormitorio(List<Requirement> l, double area, bool principal)
        {
            // Bed options are ordered from largest to smallest and depend on both flags. A
            // non-principal room of 10 m² falls in the 8.5 band (`Cama2`, `Cama15`, `Cama1`). A
            // principal room of 12 m² gets `CamaQueen`, `Cama2`, `Cama15`.
            var cm = principal
                ? (area >= 16 ? new[] { FurnitureCatalog.CamaKing, FurnitureCatalog.CamaQueen, FurnitureCatalog.Cama2 } : area >= 12 ? new[] { FurnitureCatalog.CamaQueen, FurnitureCatalog.Cama2, FurnitureCatalog.Cama15 } : new[] { FurnitureCatalog.Cama2, FurnitureCatalog.CamaQueen, FurnitureCatalog.Cama15, FurnitureCatalog.Cama1 })
                : (area >= 12 ? new[] { FurnitureCatalog.CamaQueen, FurnitureCatalog.Cama2, FurnitureCatalog.Cama15 } : area >= 8.5 ? new[] { FurnitureCatalog.Cama2, FurnitureCatalog.Cama15, FurnitureCatalog.Cama1 } : new[] { FurnitureCatalog.Cama15, FurnitureCatalog.Cama1 });
            // Wardrobe widths follow the same pattern. A principal room reaches `Ropero240` at 12
            // m², while any other room never offers more than `Ropero180`, and only from 10 m².
            var rm = principal ? (area >= 12 ? new[] { FurnitureCatalog.Ropero240, FurnitureCatalog.Ropero180, FurnitureCatalog.Ropero120 } : new[] { FurnitureCatalog.Ropero180, FurnitureCatalog.Ropero120 })
                : (area >= 10 ? new[] { FurnitureCatalog.Ropero180, FurnitureCatalog.Ropero120 } : new[] { FurnitureCatalog.Ropero120 });
            // The bed row carries the highest `Peso` in the room (5), ahead of the wardrobe (4).
            var cama = Fila(StringTable.LookupString6603(), Regla.Muro, cm) with { }; cama.Pref = Pref.Centrado | Pref.LejosPuerta | Pref.VerPuerta | Pref.EvitaVentana; cama.Peso = 5; l.Add(cama);
            var vel = Fila(StringTable.GetString6980(), Regla.Costados, StringTable.LookupString6603(), FurnitureCatalog.Velador) with { }; vel.Cantidad = 2; vel.Opcional = true; vel.Separacion = 0.02; vel.Peso = 1; l.Add(vel);
            var lv = Fila(StringTable.GetString6981(), Regla.Encima, StringTable.GetString6980(), FurnitureCatalog.LamparaVelador) with { }; lv.Opcional = true; lv.Peso = 0.3; l.Add(lv);
            var ro = Fila(StringTable.LookupString6610(), Regla.Muro, rm) with { }; ro.Pref = Pref.Esquina | Pref.EvitaVentana; ro.Peso = 4; l.Add(ro);
            // The chest of drawers and its mirror need 11 m² in a principal room but 13 m² in any
            // other. The mirror is added only inside this block, so its parent always exists.
            if (area >= (principal ? 11 : 13))
            {
                var com = Fila(StringTable.LookupString6615(), Regla.Muro, FurnitureCatalog.Comoda) with { }; com.Opcional = true; com.Pref = Pref.EvitaVentana; com.Peso = 1; l.Add(com);
                var esm = Fila(StringTable.GetString6973(), Regla.Encima, StringTable.LookupString6615(), FurnitureCatalog.Espejo80) with { }; esm.Opcional = true; esm.Peso = 0.3; l.Add(esm);
            }
            if (principal && area >= 13) { var ball = Fila(StringTable.GetString6807(), Regla.Frente, StringTable.LookupString6603(), FurnitureCatalog.BancaPie) with { }; ball.Opcional = true; ball.Separacion = 0.05; ball.Peso = 0.5; l.Add(ball); }
            // A non-principal room always gets the optional desk and chair, while a principal room
            // gets them only from 16 m². The chair is placed `Frente` the desk, with a negative
            // `Separacion` of 0.15.
            if (!principal || area >= 16)
            {
                var des = Fila(StringTable.LookupString6618(), Regla.Muro, FurnitureCatalog.Escritorio100) with { }; des.Opcional = true; des.Pref = Pref.CercaVentana; des.Peso = 2; l.Add(des);
                var sd = Fila(StringTable.GetString6982(), Regla.Frente, StringTable.LookupString6618(), FurnitureCatalog.SillaEscritorio) with { }; sd.Opcional = true; sd.Separacion = -0.15; sd.Peso = 0.5; l.Add(sd);
            }
            // The armchair appears only in a principal room of at least 14 m².
            if (principal && area >= 14) { var si = Fila(StringTable.LookupString6626(), Regla.Esquina, FurnitureCatalog.Sillon) with { }; si.Opcional = true; si.Pref = Pref.CercaVentana; si.Peso = 0.5; l.Add(si); }
            // Alfombra bajo la cama
            if (area >= 9) { var alfm = Fila(StringTable.GetString6983(), Regla.Bajo, StringTable.LookupString6603(), (principal || area >= 12) ? new[] { FurnitureCatalog.Alfombra200, FurnitureCatalog.Alfombra160 } : new[] { FurnitureCatalog.Alfombra160, FurnitureCatalog.Alfombra140 }) with { }; alfm.Opcional = true; alfm.Peso = 0.3; l.Add(alfm); }
        }

        /// <summary>
        /// `comedorCerca` only removes `Pref.Centrado` from the sofa. The other rows still use the
        /// full area passed in, which in the combined room is already 60% of the total.
        /// </summary>
        private static void Sala(List<Requirement> l, double area, bool comedorCerca = false)
        {
            // `Sofa3` is offered only from 10 m². Below that, the sofa row has the single option
            // `Sofa2`.
            var opm = area >= 10 ? new[] { FurnitureCatalog.Sofa3, FurnitureCatalog.Sofa2 } : new[] { FurnitureCatalog.Sofa2 };
            var pm = comedorCerca ? Pref.CercaVentana | Pref.VerPuerta : Pref.Centrado | Pref.CercaVentana | Pref.VerPuerta;
            var so = Fila(StringTable.LookupString6629(), Regla.Muro, opm) with { }; so.Pref = pm; so.Peso = 5; l.Add(so);
            // The coffee table's id is the parent for both the armchairs (`LateralMesa`) and the
            // rug (`Bajo`), so this row must stay before them. `MesaCentro120` is offered only
            // from 16 m².
            var mc = Fila(StringTable.GetString6753(), Regla.Frente, StringTable.LookupString6629(), area >= 16 ? new[] { FurnitureCatalog.MesaCentro120, FurnitureCatalog.MesaCentro } : new[] { FurnitureCatalog.MesaCentro, FurnitureCatalog.MesaCentro }) with { }; mc.Separacion = 0.4; mc.Peso = 2; l.Add(mc);
            var tv = Fila(StringTable.GetString6984(), Regla.Opuesto, StringTable.LookupString6629(), FurnitureCatalog.MuebleTv) with { }; tv.Opcional = true; tv.Peso = 3; l.Add(tv);
            // Armchairs and side tables both double at 12 m². Side tables sit on the sofa's sides
            // with a 0.03 gap, while the armchairs keep 0.4 from the coffee table.
            var si = Fila(StringTable.GetString6985(), Regla.LateralMesa, StringTable.GetString6753(), FurnitureCatalog.Sillon) with { }; si.Opcional = true; si.Cantidad = area >= 12 ? 2 : 1; si.Separacion = 0.4; si.Peso = 1; l.Add(si);
            var ml = Fila(StringTable.GetString6986(), Regla.Costados, StringTable.LookupString6629(), FurnitureCatalog.MesaLateral) with { }; ml.Opcional = true; ml.Cantidad = area >= 12 ? 2 : 1; ml.Separacion = 0.03; ml.Peso = 0.5; l.Add(ml);
            var lp = Fila(StringTable.GetString6987(), Regla.Junto, StringTable.LookupString6629(), FurnitureCatalog.LamparaPie) with { }; lp.Opcional = true; lp.Peso = 0.3; l.Add(lp);
            if (area >= 12) { var est = Fila(StringTable.LookupString6641(), Regla.Muro, FurnitureCatalog.Estante) with { }; est.Opcional = true; est.Pref = Pref.EvitaVentana; est.Peso = 0.8; l.Add(est); }
            var alf = Fila(StringTable.GetString6983(), Regla.Bajo, StringTable.GetString6753(), area >= 16 ? new[] { FurnitureCatalog.Alfombra240, FurnitureCatalog.Alfombra200, FurnitureCatalog.Alfombra160 } : new[] { FurnitureCatalog.Alfombra200, FurnitureCatalog.Alfombra160, FurnitureCatalog.Alfombra140 }) with { }; alf.Opcional = true; alf.Peso = 0.3; l.Add(alf);
            // The planter count is 2 only from 18 m², so a combined room needs 30 m² in total to
            // reach it.
            var plm = Fila(StringTable.GetString6977(), Regla.Esquina, FurnitureCatalog.Planta) with { }; plm.Opcional = true; plm.Cantidad = area >= 18 ? 2 : 1; plm.Peso = 0.3; l.Add(plm);
        }

        /// <summary>
        /// The table is the parent of the chairs. The chairs always get `Cantidad` 0, while fixed
        /// counts are used elsewhere.
        /// </summary>
        private static void Comedor(List<Requirement> l, double area, bool cocinaDentro = false)
        {
            // Table options follow two thresholds. At 14 m² or more the list starts at `Mesa8`,
            // from 9 m² at `Mesa6`, and below that only `Mesa4` is offered.
            var md = area >= 14 ? new[] { FurnitureCatalog.Mesa8, FurnitureCatalog.Mesa6, FurnitureCatalog.Mesa4 } : area >= 9 ? new[] { FurnitureCatalog.Mesa6, FurnitureCatalog.Mesa4 } : new[] { FurnitureCatalog.Mesa4 };
            var me = Fila(StringTable.GetString6975(), Regla.Libre, md) with { }; me.Peso = cocinaDentro ? 5 : 4; l.Add(me);
            var sig = Fila(StringTable.GetString6976(), Regla.Alrededor, StringTable.GetString6975(), FurnitureCatalog.SillaComedor) with { }; sig.Cantidad = 0; sig.Peso = 3; l.Add(sig);
            // The same 9 m² threshold adds the optional sideboard.
            if (area >= 9) { var apc = Fila(StringTable.LookupString6654(), Regla.Muro, FurnitureCatalog.Aparador) with { }; apc.Opcional = true; apc.Pref = Pref.Centrado | Pref.EvitaVentana; apc.Peso = 1; l.Add(apc); }
            if (cocinaDentro) { var plc = Fila(StringTable.LookupString6645(), Regla.Esquina, FurnitureCatalog.Planta) with { }; plc.Opcional = true; plc.Peso = 0.3; l.Add(plc); }
        }

        /// <summary>
        /// The sink module has the highest `Peso` of any row in this file (8). The optional
        /// refrigerator names it as its parent, so both must keep this order.
        /// </summary>
        private static void Cocina(List<Requirement> l, double area, bool esquinero = false)
        {
            var lav = Fila(StringTable.GetString6879(), Regla.LineaCocina, FurnitureCatalog.ModuloLavadero) with { }; lav.Peso = 8; l.Add(lav);
            var reff = Fila(StringTable.LookupString6658(), Regla.Muro, StringTable.GetString6879(), FurnitureCatalog.Refrigerador) with { }; reff.Opcional = true; reff.Pref = Pref.Esquina | Pref.EvitaVentana; reff.Peso = 2; l.Add(reff);
            // The island and stools require both 14 m² and `esquinero` false, so a kitchen-dining
            // room never gets an island at any area.
            if (area >= 14 && !esquinero)
            {
                var isl = Fila(StringTable.GetString6779(), Regla.Libre, FurnitureCatalog.Isla) with { }; isl.Opcional = true; isl.Peso = 2; l.Add(isl);
                var sim = Fila(StringTable.GetString6988(), Regla.Alrededor, StringTable.GetString6779(), FurnitureCatalog.Taburete) with { }; sim.Opcional = true; sim.Cantidad = 3; sim.Peso = 0.5; l.Add(sim);
            }
            if (esquinero)
            {
                // In the combined kitchen both the table and its chairs are optional. In `Comedor`
                // they are required.
                var mc = Fila(StringTable.GetString6975(), Regla.Libre, FurnitureCatalog.Mesa4) with { }; mc.Opcional = true; mc.Peso = 3; l.Add(mc);
                var scn = Fila(StringTable.GetString6976(), Regla.Alrededor, StringTable.GetString6975(), FurnitureCatalog.SillaComedor) with { }; scn.Opcional = true; scn.Cantidad = 0; scn.Peso = 2; l.Add(scn);
            }
        }

        /// <summary>
        /// At 6.5 m² or more, a required tub leads and the shower becomes optional. Below that, the
        /// shower is required and no tub is offered. The toilet keeps `Peso` 5 in both branches.
        /// </summary>
        private static void Bano(List<Requirement> l, double area)
        {
            if (area >= 6.5)
            {
                var ti = Fila(StringTable.LookupString6672(), Regla.Muro, FurnitureCatalog.Tina170, FurnitureCatalog.Tina150) with { }; ti.Pref = Pref.Esquina | Pref.LejosPuerta; ti.Peso = 4; l.Add(ti);
                var ino = Fila(StringTable.LookupString6662(), Regla.Muro, FurnitureCatalog.Inodoro) with { }; ino.Pref = Pref.Esquina | Pref.LejosPuerta; ino.Peso = 5; l.Add(ino);
                var lav = Fila(StringTable.LookupString6665(), Regla.Muro, FurnitureCatalog.MuebleLavatorio120, FurnitureCatalog.MuebleLavatorio80, FurnitureCatalog.Lavatorio) with { }; lav.Pref = Pref.Centrado | Pref.CercaPuerta; lav.Peso = 3; l.Add(lav);
                var duc = Fila(StringTable.LookupString6670(), Regla.Esquina, FurnitureCatalog.Ducha90, FurnitureCatalog.Ducha80) with { }; duc.Opcional = true; duc.Pref = Pref.LejosPuerta; duc.Peso = 2; l.Add(duc);
            }
            else
            {
                // In a small bath the options narrow with area. For 4 m², the shower offers
                // `Ducha90` and `Ducha80` (at least 3.2), but the sink offers only `Lavatorio`
                // (below 4.5).
                var duc = Fila(StringTable.LookupString6670(), Regla.Esquina, area >= 3.2 ? new[] { FurnitureCatalog.Ducha90, FurnitureCatalog.Ducha80 } : new[] { FurnitureCatalog.Ducha80 }) with { }; duc.Pref = Pref.LejosPuerta; duc.Peso = 4; l.Add(duc);
                var ino = Fila(StringTable.LookupString6662(), Regla.Muro, FurnitureCatalog.Inodoro) with { }; ino.Pref = Pref.Esquina | Pref.LejosPuerta; ino.Peso = 5; l.Add(ino);
                var lav = Fila(StringTable.LookupString6665(), Regla.Muro, area >= 4.5 ? new[] { FurnitureCatalog.MuebleLavatorio80, FurnitureCatalog.Lavatorio } : new[] { FurnitureCatalog.Lavatorio }) with { }; lav.Pref = Pref.CercaPuerta; lav.Peso = 3; l.Add(lav);
            }
            // The mirror is added after both branches and names the sink id as parent. Each branch
            // adds a sink row with that same id, so the parent exists whichever branch ran.
            var esm = Fila(StringTable.GetString6973(), Regla.Encima, StringTable.LookupString6665(), FurnitureCatalog.Espejo120, FurnitureCatalog.Espejo80, FurnitureCatalog.Espejo60) with { }; esm.Opcional = true; esm.Peso = 0.3; l.Add(esm);
        }

        /// <summary>
        /// From 12 m² the desk uses `Regla.MuroInverso` with `Separacion` 0.95 and gains visitor
        /// chairs placed `Atras` it. Smaller offices put the desk on a wall near a window.
        /// </summary>
        private static void Oficina(List<Requirement> l, double area)
        {
            if (area >= 12)
            {
                var des = Fila(StringTable.LookupString6618(), Regla.MuroInverso, FurnitureCatalog.Escritorio160, FurnitureCatalog.Escritorio140) with { }; des.Separacion = 0.95; des.Pref = Pref.Centrado | Pref.VerPuerta; des.Peso = 5; l.Add(des);
                var sd = Fila(StringTable.GetString6982(), Regla.Frente, StringTable.LookupString6618(), FurnitureCatalog.SillaOficina) with { }; sd.Separacion = -0.15; sd.Peso = 1; l.Add(sd);
                var scl = Fila(StringTable.GetString6989(), Regla.Atras, StringTable.LookupString6618(), FurnitureCatalog.SillaVisita) with { }; scl.Opcional = true; scl.Cantidad = 2; scl.Separacion = 0.15; scl.Peso = 1; l.Add(scl);
                var es = Fila(StringTable.GetString6978(), Regla.Muro, FurnitureCatalog.Estante) with { }; es.Opcional = true; es.Cantidad = 2; es.Pref = Pref.EvitaVentana; es.Peso = 0.8; l.Add(es);
            }
            else
            {
                var de = Fila(StringTable.LookupString6618(), Regla.Muro, FurnitureCatalog.Escritorio140, FurnitureCatalog.Escritorio100) with { }; de.Pref = Pref.Centrado | Pref.CercaVentana; de.Peso = 5; l.Add(de);
                // The smaller office offers two chair options, `SillaOficina` then
                // `SillaEscritorio`, while the larger one offers only `SillaOficina`.
                var sd = Fila(StringTable.GetString6982(), Regla.Frente, StringTable.LookupString6618(), FurnitureCatalog.SillaOficina, FurnitureCatalog.SillaEscritorio) with { }; sd.Separacion = -0.15; sd.Peso = 1; l.Add(sd);
                var es = Fila(StringTable.GetString6762(), Regla.Muro, FurnitureCatalog.Estante) with { }; es.Opcional = true; es.Pref = Pref.EvitaVentana; es.Peso = 0.8; l.Add(es);
            }
            // The filing cabinet and the plant are added after either branch, so every office gets
            // them as optional rows.
            var arcm = Fila(StringTable.GetString6818(), Regla.Muro, FurnitureCatalog.Archivador) with { }; arcm.Opcional = true; arcm.Pref = Pref.Esquina | Pref.EvitaVentana; arcm.Peso = 0.5; l.Add(arcm);
            var pl = Fila(StringTable.LookupString6645(), Regla.Esquina, FurnitureCatalog.Planta) with { }; pl.Opcional = true; pl.Peso = 0.3; l.Add(pl);
        }
    }
}
