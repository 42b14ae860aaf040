/*
 * Supplies, for each formwork module, the named sets of default values for the form's input boxes,
 * and the rules for which boxes each checkbox controls. PresetsForModule builds every preset
 * through M, which turns numbers into invariant text keyed by box name. For footings it derives
 * the presets from PlanZapata.Presets instead of listing them. Bloqueos returns activator-to-boxes
 * pairs, sharing one base list across the three beam-type modules and the Aci box names across
 * several modules. Both methods build new outer collections on every call and keep no state of
 * their own, so the order of calls does not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>Medidas predefinidas de encofrado por módulo (item 4).</summary>
    public static class MedidasEncofrado
    {
        /// <summary>
        /// These keys are passed as the preset key to MedidaPredefinida. The same key is reused
        /// across modules, so a key identifies a preset only together with the module it came from.
        /// </summary>
        public const string Estandar = "Encofra_Medidas_Estandar";
        public const string Liviana = "Encofra_Medidas_Liviana";
        public const string Ancha = "Encofra_Medidas_Ancha";
        public const string CaraVista = "Encofra_Medidas_CaraVista";
        public const string Triplay = "Encofra_Medidas_Triplay";
        public const string Personalizado = "Encofra_Medidas_Personalizado";

        /// <summary>
        /// Each number becomes text with the format "0.###" under the invariant culture, so 1.5
        /// gives "1.5", 8 gives "8" and 0.71 gives "0.71". The separator is always a dot whatever
        /// the user's locale, and at most three decimals are kept, so 0.12345 would become "0.123".
        /// ToDictionary throws if the same box name is passed twice in one call, so each preset
        /// must list every box once.
        /// </summary>
        private static MedidaPredefinida M(string clave,
            params (string cuadro, double val)[] campos) =>
            new MedidaPredefinida(clave, campos.ToDictionary(
                c => c.cuadro,
                c => c.val.ToString("0.###", CultureInfo.InvariantCulture)));

        /// <summary>Predefinidos del módulo.</summary>
        public static IReadOnlyList<MedidaPredefinida> PresetsForModule(ModuloEncofrado modulo)
        {
            // Each case returns a new array, so no two calls share preset instances. The order of
            // entries within a case is the order callers receive.
            switch (modulo)
            {
                case ModuloEncofrado.Columna:
                    return new[] {
                        M(Estandar, ("TxtEspesorTablon",1.5),("TxtAnchoTablon",8),("TxtEspesorBarrote",2),("TxtAlturaBarrote",4),("TxtEspaciadoBarrotes",0.5),("TxtAnchoPuntal",3),("TxtAlturaPuntal",4)),
                        M(Liviana,("TxtEspesorTablon",1),("TxtAnchoTablon",8),("TxtEspesorBarrote",2),("TxtAlturaBarrote",3),("TxtEspaciadoBarrotes",0.4),("TxtAnchoPuntal",3),("TxtAlturaPuntal",3)),
                        M(Ancha,("TxtEspesorTablon",1.5),("TxtAnchoTablon",10),("TxtEspesorBarrote",2),("TxtAlturaBarrote",4),("TxtEspaciadoBarrotes",0.6),("TxtAnchoPuntal",3),("TxtAlturaPuntal",4)),
                        M(Triplay,("TxtEspesorTablon",0.71),("TxtAnchoTablon",48),("TxtEspesorBarrote",2),("TxtAlturaBarrote",4),("TxtEspaciadoBarrotes",0.4),("TxtAnchoPuntal",3),("TxtAlturaPuntal",4))
                    };
                // Viga, VigaCimentacion and Sobrecimiento fall through to a single case, so they
                // get identical presets. Giving one of them different values means splitting this
                // case.
                case ModuloEncofrado.Viga:
                case ModuloEncofrado.VigaCimentacion:
                case ModuloEncofrado.Sobrecimiento:
                    return new[] {
                        M(Estandar,("TxtEspesorTablon",1.5),("TxtAnchoTablon",8),("TxtAnchoBarrote",2),("TxtLargoBarrote",4),("TxtEspaciadoBarrote",0.55),("TxtAnchoPieDerecho",3),("TxtLargoPieDerecho",3),("TxtDistanciaPieDerecho",0.9)),
                        M(Liviana,("TxtEspesorTablon",1),("TxtAnchoTablon",8),("TxtAnchoBarrote",2),("TxtLargoBarrote",3),("TxtEspaciadoBarrote",0.45),("TxtAnchoPieDerecho",3),("TxtLargoPieDerecho",3),("TxtDistanciaPieDerecho",0.8)),
                        M(Ancha,("TxtEspesorTablon",1.5),("TxtAnchoTablon",10),("TxtAnchoBarrote",2),("TxtLargoBarrote",4),("TxtEspaciadoBarrote",0.6),("TxtAnchoPieDerecho",3),("TxtLargoPieDerecho",4),("TxtDistanciaPieDerecho",0.9)),
                        M(Triplay,("TxtEspesorTablon",0.71),("TxtAnchoTablon",48),("TxtAnchoBarrote",2),("TxtLargoBarrote",4),("TxtEspaciadoBarrote",0.4),("TxtAnchoPieDerecho",3),("TxtLargoPieDerecho",3),("TxtDistanciaPieDerecho",0.9))
                    };
                // Slabs have no Ancha preset, and walls, stairs and ramps replace it with
                // CaraVista listed first. Both the set and the order of keys therefore differ by
                // module.
                case ModuloEncofrado.Losa:
                    return new[] {
                        M(Estandar,("TxtEspesorTablas",1.5),("TxtAnchoTablas",8),("TxtEspesorSoleras",4),("TxtAnchoSoleras",3),("TxtDistanciaSoleras",0.9),("TxtDistPerpendicular",0.8)),
                        M(Liviana,("TxtEspesorTablas",1),("TxtAnchoTablas",8),("TxtEspesorSoleras",3),("TxtAnchoSoleras",2),("TxtDistanciaSoleras",0.8),("TxtDistPerpendicular",0.7)),
                        M(Triplay,("TxtEspesorTablas",0.71),("TxtAnchoTablas",48),("TxtEspesorSoleras",4),("TxtAnchoSoleras",2),("TxtDistanciaSoleras",0.6),("TxtDistPerpendicular",0.8))
                    };
                case ModuloEncofrado.Muro:
                    return new[] {
                        M(CaraVista,("TxtEspesorTablas",0.75),("TxtAnchoTablas",6),("TxtEspesorSoleras",2),("TxtAnchoSoleras",3),("TxtDistanciaSoleras",0.5),("TxtEspesorPies",2),("TxtAnchoPies",3),("TxtDistanciaPies",0.4)),
                        M(Estandar,("TxtEspesorTablas",1.5),("TxtAnchoTablas",8),("TxtEspesorSoleras",2),("TxtAnchoSoleras",4),("TxtDistanciaSoleras",0.6),("TxtEspesorPies",2),("TxtAnchoPies",4),("TxtDistanciaPies",0.5)),
                        M(Triplay,("TxtEspesorTablas",0.71),("TxtAnchoTablas",48),("TxtEspesorSoleras",2),("TxtAnchoSoleras",4),("TxtDistanciaSoleras",0.6),("TxtEspesorPies",2),("TxtAnchoPies",4),("TxtDistanciaPies",0.4))
                    };
                case ModuloEncofrado.Escalera:
                    return new[] {
                        M(CaraVista,("TxtEspesorFondo",0.75),("TxtAnchoTabloncillo",10),("TxtEspesorContrahuella",0.75),("TxtEspesorLateral",1),("TxtEspesorSolera",2),("TxtAnchoSolera",4),("TxtDistanciaPuntales",0.8)),
                        M(Estandar,("TxtEspesorFondo",1.5),("TxtAnchoTabloncillo",8),("TxtEspesorContrahuella",1.5),("TxtEspesorLateral",1.5),("TxtEspesorSolera",2),("TxtAnchoSolera",4),("TxtDistanciaPuntales",0.9)),
                        M(Triplay,("TxtEspesorFondo",0.71),("TxtAnchoTabloncillo",48),("TxtEspesorContrahuella",0.71),("TxtEspesorLateral",0.71),("TxtEspesorSolera",2),("TxtAnchoSolera",4),("TxtDistanciaPuntales",0.8))
                    };
                case ModuloEncofrado.Rampa:
                    return new[] {
                        M(CaraVista,("TxtEspesorFondo",0.75),("TxtAnchoTablon",9),("TxtEspesorLateral",0.75),("TxtEspesorSolera",1.5),("TxtAnchoSolera",3.5),("TxtSeccionPieLargo",3.5),("TxtSeccionPieAncho",3.5),("TxtSeparacionPies",0.9)),
                        M(Estandar,("TxtEspesorFondo",1.5),("TxtAnchoTablon",8),("TxtEspesorLateral",1.5),("TxtEspesorSolera",1.5),("TxtAnchoSolera",3.5),("TxtSeccionPieLargo",3.5),("TxtSeccionPieAncho",3.5),("TxtSeparacionPies",0.9)),
                        M(Triplay,("TxtEspesorFondo",0.71),("TxtAnchoTablon",48),("TxtEspesorLateral",0.71),("TxtEspesorSolera",1.5),("TxtAnchoSolera",3.5),("TxtSeccionPieLargo",3.5),("TxtSeccionPieAncho",3.5),("TxtSeparacionPies",0.8))
                    };
                // The number and keys of footing presets depend entirely on PlanZapata.Presets.
                // This mapping decides which property fills each box. Several box names differ
                // from their property: TxtOffsetBaseEstaca takes HincadoM, TxtSeparacionTornapunta
                // takes DistanciaPieM, and TxtAlturaBaseEstacaSecundaria takes SobreTerrenoM. A
                // new footing field needs an entry in both places. ToList materialises the
                // projection, so each call yields its own list.
                case ModuloEncofrado.Zapata:
                    // Las de zapata salen de los presets de PlanZapata; una sola fuente.
                    return PlanZapata.Presets.Select(p => M(p.Clave,
                        ("TxtEspesorTablon", p.EspesorTablonIn),
                        ("TxtAlturaTablon", p.AlturaTablonIn),
                        ("TxtLargoTablon", p.LargoTablonM),
                        ("TxtAnchoEstaca", p.AnchoEstacaIn),
                        ("TxtLargoEstaca", p.LargoEstacaIn),
                        ("TxtOffsetBaseEstaca", p.HincadoM),
                        ("TxtSepMaxEstacas", p.SepMaxEstacasM),
                        ("TxtEspesorTornapunta", p.EspesorTornapuntaIn),
                        ("TxtAnchoTornapunta", p.AnchoTornapuntaIn),
                        ("TxtSeparacionTornapunta", p.DistanciaPieM),
                        ("TxtAnchoSolera", p.AnchoSoleraIn),
                        ("TxtEspesorSolera", p.EspesorSoleraIn),
                        ("TxtAlturaBaseEstacaSecundaria", p.SobreTerrenoM)))
                        .ToList();
                // Modules without presets get an empty array rather than null, so callers can
                // iterate the result without a null check.
                default:
                    return Array.Empty<MedidaPredefinida>();
            }
        }

        /// <summary>
        /// Cuadros que se bloquean al marcar una casilla (item 4):
        ///   pares "activador -> cuadros".
        /// </summary>
        public static IReadOnlyList<(string activador, string[] cuadros)> Bloqueos(ModuloEncofrado modulo)
        {
            // Viga, Viga cimentación y Sobrecimiento parten de esta misma lista base.
            var vigaBase = new List<(string, string[])>
            {
                ("ChkModelarCostados",   new[]{"TxtEspesorTablon","TxtAnchoTablon"}),
                ("ChkModelarFondo",      new[]{"TxtEspesorTablon","TxtAnchoTablon"}),
                ("ChkModelarCabezales",  new[]{"TxtLargoCabezal","TxtEspesorCabezal","TxtOffsetCabezal"}),
                ("ChkModelarPiesDerechos",new[]{"TxtAnchoPieDerecho","TxtLargoPieDerecho","TxtAlturaPieDerecho","TxtDistanciaPieDerecho"}),
                ("ChkModelarUnion",      new[]{"TxtLargoUnion","TxtAlturaUnion"}),
                ("ChkModelarBarrotes",   new[]{"TxtAnchoBarrote","TxtLargoBarrote","TxtEspaciadoBarrote"}),
                ("ChkModelarSoleraSup",  new[]{"TxtEspesorSoleraSuper","TxtAlturaSoleraSuper"}),
                ("ChkModelarSoleraInf",  new[]{"TxtEspesorSoleraInf","TxtAlturaSoleraInf"}),
                ("ChkModelarTornapuntas",new[]{"TxtEspesorTornapunta","TxtLongitudTornapunta","TxtAlturaVerticalTornapunta"}),
                ("ChkColocarHardware",   new[]{"TxtClavoDiam","TxtClavoLargo","TxtClavoVueloCm"}),
                ("ChkUsarCalculoACI",    Aci.Concat(new[]{"TxtSobrecargaObra"}).ToArray())
            };

            // vigaBase is built on every call before this switch. The Add calls below therefore
            // extend only this call's list and never accumulate across calls; other modules ignore
            // it.
            switch (modulo)
            {
                // The hardware pair lists ChkEsparragoRoscado among its targets, so a controlled
                // entry can itself be a checkbox. The ACI pair returns the shared Aci array itself
                // rather than a copy.
                case ModuloEncofrado.Columna:
                    return new (string, string[])[]
                    {
                        ("ChkModelarTablones",  new[]{"TxtEspesorTablon","TxtAnchoTablon"}),
                        ("ChkModelarBarrotes",  new[]{"TxtEspesorBarrote","TxtAlturaBarrote","TxtOffsetInicioFin","TxtEspaciadoBarrotes","TxtOffsetBaseBarrote"}),
                        ("ChkModelarPuntales",  new[]{"TxtFilasPuntales","TxtAnchoPuntal","TxtAlturaPuntal","TxtIniciarEnBarrote","TxtDesplazamientoHorizontal","TxtOffsetBasePuntal","TxtLargoEstaca","TxtOffsetInferiorEstaca","TxtOffsetSuperiorEstaca"}),
                        ("ChkColocarHardware",  new[]{"ChkEsparragoRoscado","TxtPernoDiam","TxtPernoLargo","TxtClavoDiam","TxtClavoLargo","TxtClavoVueloCm","TxtRanuraExtCm","TxtRanuraBorde","TxtVueloEsparrago"}),
                        ("ChkUsarCalculoACI",   Aci)
                    };
                // A second pair with the activator ChkModelarTornapuntas is appended rather than
                // merged into the base pair. The result therefore holds two entries with that
                // activator, and consumers see both.
                case ModuloEncofrado.Viga:
                    vigaBase.Add(("ChkModelarTornapuntas", new[] { "TxtAlturaTornapunta" }));
                    return vigaBase;
                // These two modules add the ChkModelarArriostre and ChkModelarCunas pairs instead
                // and receive lists of the same shape.
                case ModuloEncofrado.VigaCimentacion:
                case ModuloEncofrado.Sobrecimiento:
                    vigaBase.Add(("ChkModelarArriostre", new[] { "TxtAlturaTornapunta" }));
                    vigaBase.Add(("ChkModelarCunas", new[] { "TxtCunaAltoCm", "TxtCunaLargoCm" }));
                    return vigaBase;
                // Several targets here are activators themselves, forming chains.
                // ChkModelarPuntales lists ChkModelarRefuerzos, ChkModelarCruceta, ChkModelarCunas
                // and ChkModelarDurmientes, each of which heads its own pair below, and
                // ChkModelarFrisos leads to ChkModelarSoporteFriso. The first activator carries a
                // leading "!" that stays part of the string and is not interpreted here. The ACI
                // pair lists its own three boxes instead of using Aci.
                case ModuloEncofrado.Losa:
                    return new (string, string[])[]
                    {
                        ("!ChkLosaMaciza",  new[]{"ChkDibujarLadrillo"}),
                        ("ChkDibujarLadrillo",new[]{"TxtAlturaLadrillo"}),
                        ("ChkModelarFrisos",new[]{"ChkModelarSoporteFriso"}),
                        ("ChkModelarSoporteFriso",new[]{"TxtSoporteFrisoEspesor","TxtSoporteFrisoSep"}),
                        ("ChkModelarPuntales",new[]{"TxtLargoPuntales","TxtAlturaPuntales","TxtDistPerpendicular","TxtAlturaUnion","TxtEspesorUnion","ChkModelarRefuerzos","ChkModelarCruceta","ChkModelarCunas","ChkModelarDurmientes"}),
                        ("ChkModelarRefuerzos",new[]{"TxtEspesorRefuerzo","TxtAnchoRefuerzo","TxtAlturaRefuerzo"}),
                        ("ChkModelarCruceta",new[]{"TxtCrucetaEspesor","TxtCrucetaAncho"}),
                        ("ChkModelarCunas",new[]{"TxtCunaAlto","TxtCunaLargo"}),
                        ("ChkModelarDurmientes",new[]{"TxtDurmienteEspesor","TxtDurmienteAncho"}),
                        ("ChkUsarCalculoACI",new[]{"TxtDensidad","TxtSobrecargaObra","TxtPesoEncofrado"}),
                        ("ChkColocarHardware",new[]{"TxtClavoDiam","TxtClavoLargo","TxtClavoVueloCm"})
                    };
                // The ChkColocarPuntales pair includes CmbModoArriostre, so targets are not
                // limited to text boxes. The ACI pair reuses the shared Aci array.
                case ModuloEncofrado.Muro:
                    return new (string, string[])[]
                    {
                        ("ChkColocarTirantes",new[]{"TxtDiametroTirante","TxtDistanciaTirantes"}),
                        ("ChkColocarPuntales",new[]{"CmbModoArriostre","TxtEspesorPuntales","TxtAnchoPuntales","TxtSeparacionBase","TxtAlturaApoyo","TxtDistanciaPuntales"}),
                        ("ChkUsarCalculoACI",Aci)
                    };
                // Stairs and ramps have no ChkUsarCalculoACI or ChkColocarHardware pair, so no box
                // is tied to those checkboxes for these modules.
                case ModuloEncofrado.Escalera:
                    return new (string, string[])[]
                    {
                        ("ChkModelarFondo",      new[]{"TxtEspesorFondo","TxtAnchoTabloncillo"}),
                        ("ChkModelarContrahuellas",new[]{"TxtEspesorContrahuella","TxtHolguraBarba"}),
                        ("ChkModelarLaterales",  new[]{"TxtEspesorLateral","TxtAlturaLateral"}),
                        ("ChkModelarSoleras",    new[]{"TxtEspesorSolera","TxtAnchoSolera","TxtSobreanchoSolera"}),
                        ("ChkModelarCunas",      new[]{"TxtCunaAlto","TxtCunaLargo"}),
                        ("ChkModelarDurmientes", new[]{"TxtDurmienteEspesor","TxtDurmienteAncho"}),
                        ("ChkModelarPuntales",   new[]{"TxtLargoPuntal","TxtAlturaPuntal","TxtDistanciaPuntales","TxtDistanciaTransversal"}),
                        ("ChkModelarCabezales",  new[]{"TxtLargoCabezal","TxtEspesorCabezal","TxtOffsetCabezal"}),
                        ("ChkModelarTornapuntas",new[]{"TxtGrosorTornapunta","TxtAlturaTornapunta"})
                    };
                case ModuloEncofrado.Rampa:
                    return new (string, string[])[]
                    {
                        ("ChkColocarTornapuntas",new[]{"TxtEspesorTornapunta","TxtAlturaTornapunta"}),
                        ("ChkModelarCunas",new[]{"TxtCunaAlto","TxtCunaLargo"}),
                        ("ChkModelarDurmientes",new[]{"TxtDurmienteEspesor","TxtDurmienteAncho"})
                    };
                // ChkModelarEstacas controls ChkModelarTornapuntas and ChkModelarSoleras, which
                // head pairs of their own. The stake checkbox therefore governs two further levels
                // of boxes.
                case ModuloEncofrado.Zapata:
                    return new (string, string[])[]
                    {
                        ("ChkModelarTablones",  new[]{"TxtEspesorTablon","TxtAlturaTablon","TxtLargoTablon"}),
                        ("ChkModelarEstacas",   new[]{"TxtAnchoEstaca","TxtLargoEstaca","TxtOffsetBaseEstaca","TxtSepMaxEstacas","TxtPuntaEstaca","TxtAlturaBaseEstacaSecundaria","ChkModelarTornapuntas","ChkModelarSoleras"}),
                        ("ChkModelarTornapuntas",new[]{"TxtEspesorTornapunta","TxtAnchoTornapunta","TxtSeparacionTornapunta","ChkSegunAltura"}),
                        ("ChkModelarSoleras",   new[]{"TxtAnchoSolera","TxtEspesorSolera"}),
                        ("ChkColocarHardware",  new[]{"TxtClavoDiam","TxtClavoLargo","TxtClavoVueloCm"}),
                        ("ChkUsarCalculoACI",   Aci)
                    };
                // Unknown modules get an empty array, never null.
                default:
                    return Array.Empty<(string, string[])>();
            }
        }

        /// <summary>
        /// Static field initialisers run before any static member of the class is first used, so
        /// Aci is already set even though it is declared after the method that reads it. The same
        /// array instance goes to callers for Columna, Muro and Zapata. The beam-type modules
        /// instead get a new array built by Concat with TxtSobrecargaObra added.
        /// </summary>
        private static readonly string[] Aci = { "TxtVelocidadVaciado", "TxtTemperatura", "TxtDensidad" };
    }
}
