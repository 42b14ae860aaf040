/*
 * Chooses the interface text table once from Revit's language and looks up strings by key with
 * fallback. Init must run before lookups for the chosen language to take effect. Until then, and
 * for any language other than Spanish, French or German, English is used. Get tries the active
 * table, then English, then returns the key in brackets, so a key missing from a partial
 * translation still shows readable text. LangDe holds the German table, which uses the same keys
 * as the others.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Evvilin.Structural.Localization;

namespace Evvilin.Structural.Localization
{
    /// <summary>
    /// Localizacion del add-in. Cada idioma es un Dictionary
    /// (LangEn, LangEs, LangDe, LangFr), con las mismas claves.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Two-letter code kept alongside the table; only Init changes it, and it reads "en" until
        /// Init runs.
        /// </summary>
        public static string CurrentLang { get; private set; } = "en";
        /// <summary>
        /// Volatile so that a swap made by Init is seen by readers on other threads; the shown code
        /// only reads the table and never changes it.
        /// </summary>
        private static volatile Dictionary<string, string> _strings = LangEn.Strings;

        /// <summary>
        /// Can be called again; each call replaces both the table and the code.
        /// </summary>
        public static void Init(LanguageType revitLang)
        {
            // The table is swapped before the code, so for a short moment a reader may see the new
            // table together with the old code.
            _strings = revitLang switch
            {
                LanguageType.Spanish => LangEs.Strings,
                LanguageType.French => LangFr.Strings,
                LanguageType.German => LangDe.Strings,
                _ => LangEn.Strings
            };
            // Same mapping as above: Spanish gives "es", and an unlisted language such as Italian
            // gives "en".
            CurrentLang = revitLang switch
            {
                LanguageType.Spanish => "es",
                LanguageType.French => "fr",
                LanguageType.German => "de",
                _ => "en"
            };
        }

        /// <summary>
        /// Missing keys degrade in steps. Under German, Get("Common_Ready") returns "Bereit". A key
        /// absent from German but present in English returns the English text. A key found in
        /// neither, say "Foo", returns "[Foo]". The lookup never throws for an unknown key.
        /// </summary>
        public static string Get(string key)
        {
            // Fallback al ingles: es, fr y de estan parcialmente traducidos
            if (_strings.TryGetValue(key, out var val))
                return val;
            // Also runs when the active table is already English; a miss there simply repeats the
            // same miss.
            if (LangEn.Strings.TryGetValue(key, out var eng))
                return eng;
            // The brackets make an unknown key visible in the interface rather than showing blank
            // text.
            return $"[{key}]";
        }
    }

    /// <summary>
    /// German strings. Keys are grouped by prefix for each tool: Common_ for shared window
    /// controls, RebarColor_ and RC_ for rebar colouring, RecorColum_ for column cutting, SI_ for
    /// the structural checks and Zapata_ for footing steel.
    /// </summary>
    internal static class LangDe
    {
        /// <summary>
        /// Created once when the class is first used and shared by every Get call. Values holding
        /// {0} or {1} are composite format strings for string.Format: "RebarColor_Valores" with 12
        /// gives "12 Werte", and "RebarColor_Aplicados" needs two arguments, bars then values. Some
        /// values wrap a {0} name in double quotes, escaped as \". A key missing here resolves to
        /// English through Get.
        /// </summary>
        public static Dictionary<string, string> Strings { get; } = new()
        {
            ["Common_CloseWindow"] = "Fenster schließen",
            ["Common_Collapse"] = "Einklappen/Ausklappen",
            ["Common_Configuration"] = "Konfiguration",
            ["Common_Minimize"] = "Minimieren",
            ["Common_MinimizeWindow"] = "Fenster minimieren",
            ["Common_Ready"] = "Bereit",
            ["Common_Type"] = "Typ:",
            ["RebarColor_BarParameter"] = "Parameter",
            ["RebarColor_ClickToChangeColor"] = "Farbe aendern",
            ["RebarColor_CopyConfig"] = "Konfiguration kopieren",
            ["RebarColor_DeleteConfig"] = "Konfiguration loeschen",
            ["RebarColor_Instance"] = "Instanz",
            ["RebarColor_KeepOverrides"] = "Farben beim Schliessen entfernen",
            ["RebarColor_ReadyToApply"] = "Bereit",
            ["RebarColor_RefreshParams"] = "Parameter aktualisieren",
            ["RebarColor_SaveConfig"] = "Konfiguration speichern",
            ["RebarColor_Title"] = "Erweiterte Bewehrungsfarbe",
            ["RebarColor_EnSesion"] = "<In Sitzung>",
            ["RebarColor_Tipo"] = "Typ",
            ["RebarColor_ColValue"] = "Wert",
            ["RebarColor_ColCount"] = "Staebe",
            ["RebarColor_ColColor"] = "Farbe",
            ["RebarColor_Aplicar"] = "Anwenden",
            ["RebarColor_Restablecer"] = "Zuruecksetzen",
            ["RebarColor_Valores"] = "{0} Werte",
            ["RebarColor_Aplicados"] = "{0} Staebe in {1} Werten gefaerbt",
            ["RebarColor_Restablecidas"] = "{0} Staebe ohne Farbe",
            ["RebarColor_Cargada"] = "Konfiguration \"{0}\" geladen",
            ["RebarColor_Guardada"] = "Konfiguration \"{0}\" gespeichert",
            ["RebarColor_Copiada"] = "Kopiert als \"{0}\"",
            ["RebarColor_Eliminada"] = "Konfiguration \"{0}\" geloescht",
            ["RebarColor_SufijoCopia"] = "Kopie",
            ["RebarColor_Tx"] = "CJ: erweiterte Bewehrungsfarbe",
            ["RebarColor_TxRestablecer"] = "CJ: Bewehrungsfarbe entfernen",
            ["RC_SinAceroVisible"] = "In \"{0}\" ist keine Bewehrung sichtbar. Mit On/Off einblenden und erneut anwenden.",
            ["RC_SinProyecto"] = "Oeffnen Sie ein Projekt, um seine Bewehrung zu faerben.",
            ["RC_SinBarras"] = "Im Modell gibt es keine Bewehrung.",
            ["RC_SinParametros"] = "Die Staebe haben keine Parameter dieser Art.",
            ["RC_SinValores"] = "Der Parameter \"{0}\" hat keine Werte in den Staeben.",
            ["RC_SinValores_Corto"] = "Es gibt keine Werte zum Faerben.",
            ["RC_SeleccionaValores"] = "Markieren Sie mindestens einen Wert.",
            ["RC_VistaNoAdmite"] = "Die Ansicht \"{0}\" erlaubt keine grafischen Ueberschreibungen.",
            ["RC_NoSeAplico"] = "Revit hat die Aenderung nicht bestaetigt; die Ansicht blieb unveraendert.",
            ["RC_NadaQueGuardar"] = "Es gibt keine Werte zum Speichern.",
            ["RC_EligeConfiguracion"] = "Waehlen Sie eine gespeicherte Konfiguration.",
            ["RecorColum_AllColumns"] = "Alle",
            ["RecorColum_AllColumnsTip"] = "Alle Stützen im Modell auswählen",
            ["RecorColum_Analyze"] = "Analysieren",
            ["RecorColum_AnalyzeTip"] = "Balken-Stützen-Kreuzungen analysieren",
            ["RecorColum_Beams"] = "Balken",
            ["RecorColum_Column"] = "Stütze",
            ["RecorColum_ColumnSelection"] = "Stützenauswahl",
            ["RecorColum_ColumnsToCut"] = "Zu schneidende Stützen:",
            ["RecorColum_ExecuteCut"] = "Schnitt Ausführen",
            ["RecorColum_ExecuteCutTip"] = "Schnittoperation ausführen",
            ["RecorColum_IntersectionAnalysis"] = "Kreuzungsanalyse",
            ["RecorColum_NoBeamsIntersecting"] = "Keine kreuzenden Balken:",
            ["RecorColum_NoColumnsSelected"] = "Keine Stützen ausgewählt",
            ["RecorColum_Result"] = "Ergebnis",
            ["RecorColum_SelectColumnsPrompt"] = "Struktursäulen zum Schneiden auswählen (Rechteck)",
            ["RecorColum_SelectToBegin"] = "Stützen auswählen um zu beginnen",
            ["RecorColum_Status"] = "Status",
            ["RecorColum_Subtitle"] = "Stützenzuschnitt",
            ["RecorColum_Title"] = "TELBEVEL SAC",
            ["RecorColum_TopLevel"] = "Obere Ebene",
            ["RecorColum_TotalAnalyzed"] = "Gesamt analysiert:",
            ["RecorColum_WithErrors"] = "Mit Fehlern:",
            ["SI_ActionTaken"] = "Durchgeführte Aktion",
            ["SI_AutoCorrection"] = "Auto-Korrektur",
            ["SI_BIMQuality"] = "BIM-Qualität",
            ["SI_BIMQualityResults"] = "BIM-Qualitätsergebnisse",
            ["SI_Connections"] = "Anschlüsse",
            ["SI_CorrectionResults"] = "Korrekturergebnisse",
            ["SI_Diameter"] = "Durchmesser",
            ["SI_Dimensions"] = "Abmessungen",
            ["SI_Duplicates"] = "Duplikate",
            ["SI_Element"] = "Element",
            ["SI_ExtractAnalyzeRebar"] = "Bewehrung aus dem Modell extrahieren und analysieren",
            ["SI_ExtractRebar"] = "Bewehrung Extrahieren",
            ["SI_Foundations"] = "Fundamente",
            ["SI_Levels"] = "Ebenen",
            ["SI_Location"] = "Standort",
            ["SI_Materials"] = "Materialien",
            ["SI_Message"] = "Nachricht",
            ["SI_Nomenclature"] = "Nomenklatur",
            ["SI_Parameters"] = "Parameter",
            ["SI_Problem"] = "Problem",
            ["SI_Quantity"] = "Menge",
            ["SI_RebarScheduleByDiameter"] = "Bewehrungsliste nach Durchmesser",
            ["SI_Recommendation"] = "Empfehlung",
            ["SI_ReinforcementAnalysis"] = "Bewehrungsanalyse",
            ["SI_Run"] = "Ausführen",
            ["SI_RunQA"] = "QA-Prüfung Starten",
            ["SI_RunValidation"] = "Validierung Starten",
            ["SI_Severity"] = "Schweregrad",
            ["SI_Status"] = "Status",
            ["SI_StructuralValidation"] = "Strukturelle Validierung",
            ["SI_Title"] = "Tragwerks-Intelligenz",
            ["SI_TotalLength"] = "Gesamtlänge",
            ["SI_TotalWeight"] = "Gesamtgewicht",
            ["SI_ValidationResults"] = "Validierungsergebnisse",
            ["Zapata_BarDiameter"] = "Stabdurchmesser",
            ["Zapata_BottomSteel"] = "Untere Bewehrung",
            ["Zapata_Brand"] = "EVVILIN",
            ["Zapata_CoverAndSpacing"] = "Deckung und Abstand",
            ["Zapata_CoverCm"] = "Deckung (cm)",
            ["Zapata_IncludeHooks"] = "Endschenkel",
            ["Zapata_NormPreset"] = "Normvoreinstellung",
            ["Zapata_PlaceSteel"] = "Bewehrung Platzieren",
            ["Zapata_PlanView"] = "Grundriss",
            ["Zapata_SectionView"] = "Schnitt",
            ["Zapata_SelectFootingPrompt"] = "Wählen Sie ein Einzelfundament",
            ["Zapata_SpacingXCm"] = "Abstand X (cm)",
            ["Zapata_SpacingYCm"] = "Abstand Y (cm)",
            ["Zapata_SteelLayers"] = "Bewehrungslagen",
            ["Zapata_Subtitle"] = "Fundamentbewehrung",
            ["Zapata_TopSteel"] = "Obere Bewehrung"
        };
    }
}
