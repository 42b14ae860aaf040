/*
 * Keeps the fixed list of bond strategies, picks one for a requested bond, and builds the default
 * wall engine from that list; it also saves and loads the bond widget's settings as JSON. The
 * order of the list matters: its first entry is the fallback, and the same list supplies both
 * ImplementedBonds and the course layout engine. Load and Save log I/O and parse errors instead of
 * throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Masonry;
using App.Masonry.Bonds;
using App.Resources;
using MelmeBex.Models.SmartBrick;

namespace App.BrickEdges
{
    /// <summary>
    /// Registro de las estrategias de aparejo.
    /// </summary>
    public static class BondStrategyRegistry
    {
        /// <summary>Estrategias de aparejo, en orden de preferencia (la primera es el respaldo).</summary>
        private static readonly List<BrickBondStrategy> Aparejos = new List<BrickBondStrategy>
        {
            new StretcherBond(),
            new HeaderBond(),
            new QuoinBond(),
            new SillBond(),
            new BlockBond(),
            new EnglishBond(),
            new DutchBond(),
            new FlemishBond(),
            new StretcherEveryNthBond(),
        };

        /// <summary>
        /// Returns the registry list itself, typed as IReadOnlyList, in preference order.
        /// </summary>
        public static IReadOnlyList<BrickBondStrategy> Estrategias => Aparejos;

        /// <summary>Aparejos implementados — lo usa el panel para listarlos.</summary>
        public static IReadOnlyList<BrickBond> ImplementedBonds { get; } =
            Aparejos.Select(a => a.Bond).ToList();

        /// <summary>La estrategia de un aparejo, con la primera como respaldo.</summary>
        public static BrickBondStrategy FindStrategy(BrickBond bond)
        {
            // Returns the first strategy whose Bond matches; a bond that is not registered falls
            // back to StretcherBond, the first entry, so the result is not null while the list has
            // entries.
            return Aparejos.FirstOrDefault(a => a.Bond == bond) ?? Aparejos.FirstOrDefault();
        }

        /// <summary>El motor de muros por defecto, con todas las estrategias registradas.</summary>
        public static IBrickWallEngine CreatePipeline()
        {
            var geometria = new WallGeometryCalculator();
            // The layout engine receives the registry's own list, so it sees exactly these
            // strategies in this order.
            var hiladas = new CourseLayoutEngine(Aparejos);
            var cantidades = new BrickQuantityCalculator();
            return new BrickWallEngine(geometria, hiladas, cantidades);
        }
    }

    /// <summary>Persistencia ligera del widget de aparejo.</summary>
    public sealed class BrickSettings
    {
        // Campos expuestos como propiedades para que Newtonsoft.Json los
        // serialice: sin accesores públicos el recuerdo se escribe como {}.

        public string LastFamilyDisplay
        {
            get => lastFamilyDisplay;
            set => lastFamilyDisplay = value;
        }

        public double HeightM
        {
            get => heightM;
            set => heightM = value;
        }

        public double JointHCm
        {
            get => jointHCm;
            set => jointHCm = value;
        }

        public double JointVCm
        {
            get => jointVCm;
            set => jointVCm = value;
        }

        public string Bond
        {
            get => bond;
            set => bond = value;
        }

        public string Alignment
        {
            get => alignment;
            set => alignment = value;
        }

        public bool Dentado
        {
            get => dentado;
            set => dentado = value;
        }

        public double DentadoCm
        {
            get => dentadoCm;
            set => dentadoCm = value;
        }

        public string Patron
        {
            get => patron;
            set => patron = value;
        }
        /// <summary>
        /// These field initializers are the defaults: Newtonsoft.Json creates the object with its
        /// parameterless constructor and overwrites only the properties present in the JSON, so a
        /// key missing from the file keeps its value here.
        /// </summary>
        private string lastFamilyDisplay = StringTable.DecodedString195();
        private double heightM = 2.4;
        private double jointHCm = 1.5;
        private double jointVCm = 1.5;
        private string bond = StringTable.GetString579();
        private string alignment = StringTable.GetString580();
        private bool dentado;
        private double dentadoCm = 5.0;
        private string patron = StringTable.GetString581();
    }

    public static class BrickSettingsStore
    {
        /// <summary>
        /// Evaluated once, when the class is first used, under the current user's roaming
        /// application-data folder.
        /// </summary>
        private static readonly string Dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WELTANEX",
            "SmartBrick");

        private static readonly string File_ = System.IO.Path.Combine(Dir, "bond.json");

        public static BrickSettings Load()
        {
            try
            {
                if (System.IO.File.Exists(File_))
                {
                    // A file holding the JSON literal null deserializes to null; the ?? turns that
                    // case into fresh defaults.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<BrickSettings>(System.IO.File.ReadAllText(File_))
                           ?? new BrickSettings();
                }
            }
            catch (Exception exc)
            {
                Diagnostics2.ErrorLogger.LogException(
                    "SmartBrick",
                    "No se pudo cargar la persistencia del widget de aparejo",
                    exc);
            }

            // A missing file, a read error and malformed JSON all end here with fresh defaults, so
            // Load never returns null.
            return new BrickSettings();
        }

        public static void Save(BrickSettings settings)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists and also creates any
                // missing parent folders, so the first save on a machine can write the file.
                System.IO.Directory.CreateDirectory(Dir);
                // The whole file is rewritten on each save; a failure is logged and not rethrown,
                // so the caller cannot tell whether the save succeeded.
                System.IO.File.WriteAllText(File_, Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception exc)
            {
                Diagnostics2.ErrorLogger.LogException(
                    "SmartBrick",
                    "No se pudo guardar la persistencia del widget de aparejo",
                    exc);
            }
        }
    }
}
