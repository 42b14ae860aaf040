/*
 * Holds every user-tunable navigation option as nested groups and stores them in the roaming
 * application-data folder as indented JSON, with enums written by name. Load never throws: a
 * missing file, unreadable JSON or a null result all give a fresh default instance. Properties
 * absent from the file keep their initializer values. Save creates the folder and overwrites the
 * file, and on failure it logs instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Diagnostics2;

namespace MelmeBex.Helpers.RGNavigator
{public sealed class RGNavigatorSettings {
        [JsonIgnore] public static string SettingsPath {
            get {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return System.IO.Path.Combine(folderPath, "Evvilin", "RGNavigator", "settings.json");
            }
        }

        /// <summary>
        /// One options instance is shared by Load and Save, so a file written by Save reads back
        /// with the same enum format.
        /// </summary>
        private static readonly JsonSerializerOptions OpcionesJson = new JsonSerializerOptions {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public string Version { get; set; } = "5.0";

        public NavigationSettings Navigation { get; set; } = new NavigationSettings();

        public WindowSettings Window { get; set; } = new WindowSettings();

        public XRaySettings XRay { get; set; } = new XRaySettings();

        public DisciplineSettings Disciplines { get; set; } = new DisciplineSettings();

        public MapeoSettings Mapeo { get; set; } = new MapeoSettings();

        public static RGNavigatorSettings Load() {
            try {
                var settingsPath = SettingsPath;
                if (!System.IO.File.Exists(settingsPath)) { return new RGNavigatorSettings(); }

                string json = System.IO.File.ReadAllText(settingsPath);
                return JsonSerializer.Deserialize<RGNavigatorSettings>(json, OpcionesJson) ?? new RGNavigatorSettings();
            }
            catch { return new RGNavigatorSettings(); }
        }

        public void Save() {
            try {
                string path = System.IO.Path.GetDirectoryName(SettingsPath);
                System.IO.Directory.CreateDirectory(path);
                var json = JsonSerializer.Serialize(this, OpcionesJson);
                System.IO.File.WriteAllText(SettingsPath, json);
            }
            catch(Exception ex) {
                ErrorLogger.LogException("RGNavigator", "RGNavigatorSettings.Save", ex);
            }
        }

        public sealed class NavigationSettings {
            public double BaseSpeed { get; set; } = 5.0;

            /// <summary>
            /// Used in place of the slow multiplier while the Correr button is held, because
            /// InputMapper checks Correr first.
            /// </summary>
            public double SpeedBoostMultiplier { get; set; } = 3.0;

            /// <summary>
            /// Radial stick dead zone as a fraction of full deflection. The poller passes it to
            /// DeadZoneFilter.ApplyRadial, where 0 disables it.
            /// </summary>
            public double DeadZone { get; set; } = 0.12;

            public bool InvertY { get; set; } = false;

            /// <summary>
            /// Weight of the newest sample in the poller's exponential smoothing: 1 follows the raw
            /// input, and 0 freezes it.
            /// </summary>
            public double Smoothing { get; set; } = 0.55;

            public bool ShowDescriptions { get; set; } = true;

            /// <summary>
            /// Exponent of InputMapper's response curve. Values at or below about 1 keep the sticks
            /// linear.
            /// </summary>
            public double ResponseExpo { get; set; } = 1.6;

            public double MaxPitchDeg { get; set; } = 88.0;

            public double SlowMultiplier { get; set; } = 0.3;

            public double AlturaOjos { get; set; } = 1.65;

            public double RadioColision { get; set; } = 0.35;

            public bool Colisiones { get; set; } = true;

            public bool ModoVuelo { get; set; } = false;

            public bool ForzarPerspectiva { get; set; } = true;
        }

        public sealed class WindowSettings {
            public double? Left { get; set; }

            public double? Top { get; set; }

            /// <summary>
            /// Milliseconds the sticks must stay below MovementThreshold before the poller reports
            /// that movement has stopped.
            /// </summary>
            public int AutoHideDelayMs { get; set; } = 800;

            public int FadeInMs { get; set; } = 300;

            public int FadeOutMs { get; set; } = 200;

            /// <summary>
            /// Compared with each smoothed axis magnitude to decide whether the pad counts as
            /// moving.
            /// </summary>
            public double MovementThreshold { get; set; } = 0.15;
        }

        public sealed class XRaySettings {
            public double Transparency { get; set; } = 0.6;

            public bool ExcludeStructure { get; set; } = true;

            public bool OnlySelected { get; set; } = false;
        }

        /// <summary>
        /// Chooses which stick axis or button drives each navigation action. InputMapper reads it
        /// on every frame.
        /// </summary>
        public sealed class MapeoSettings {
            public EjeMando Avanzar { get; set; } = EjeMando.StickDerechoY;
            public EjeMando Girar { get; set; } = EjeMando.StickDerechoX;
            public EjeMando Lateral { get; set; } = EjeMando.StickIzquierdoX;
            public EjeMando Altura { get; set; } = EjeMando.StickIzquierdoY;
            public BotonMando Correr { get; set; } = BotonMando.LB;
            public BotonMando Despacio { get; set; } = BotonMando.RB;
            public BotonMando Modo { get; set; } = BotonMando.A;
            public BotonMando RayosX { get; set; } = BotonMando.B;
            public BotonMando PuntoDeVista { get; set; } = BotonMando.X;
            public BotonMando VistaInicial { get; set; } = BotonMando.Y;
            /// <summary>
            /// All members are enums, so the memberwise copy is fully independent of the original.
            /// </summary>
            public MapeoSettings Copia() => (MapeoSettings)MemberwiseClone();
        }

        public sealed class DisciplineSettings {
            public string Active { get; set; } = "Architecture";
        }
    }
}
