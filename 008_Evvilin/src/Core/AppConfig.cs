/*
 * Holds one shared set of rebar defaults and built-in presets and keeps four last-used values in a
 * JSON file. The Instance getter creates the only object. Its constructor fills the three presets,
 * and the getter then calls LoadSettings. LoadSettings fixes the file path under the application
 * data folder and lays any saved values over the field defaults. Callers change the properties and
 * call SaveSettings to write them back to that same path. Presets are never read from or written
 * to the file.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using App.Resources;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Application configuration manager
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Created on first use by Instance; with a private constructor, this is the only object of
        /// the class.
        /// </summary>
        private static volatile AppSettings _instance = null;
        private static readonly object _lock = new object();

        /// <summary>
        /// Set only by LoadSettings; while it is null, SaveSettings writes nothing.
        /// </summary>
        private string _configFilePath;

        // Default values
        private double _defaultCoverCm = 7.5;
        private double _defaultSpacingCm = 20.0;
        /// <summary>
        /// An index, not a diameter; the code here only stores and persists it.
        /// </summary>
        private int _defaultBarDiameterIndex = 4;

        // Last used preset
        private string _lastUsedPreset = ResourceStrings.GetString33();

        // Presets
        private Dictionary<string, RebarPreset> _presets;

        public static AppSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // The null check is repeated inside the lock, so two threads that both saw
                        // null before locking still create only one object.
                        if (_instance == null)
                        {
                            var settings = new AppSettings();
                            // Loading happens before the object is published, so every caller
                            // already sees any saved values.
                            settings.LoadSettings();
                            _instance = settings;
                        }
                    }
                }
                return _instance;
            }
        }

        public double DefaultCoverCm
        {
            get { return _defaultCoverCm; }
            set { _defaultCoverCm = value; }
        }

        public double DefaultSpacingCm
        {
            get { return _defaultSpacingCm; }
            set { _defaultSpacingCm = value; }
        }

        public int DefaultBarDiameterIndex
        {
            get { return _defaultBarDiameterIndex; }
            set { _defaultBarDiameterIndex = value; }
        }

        public string LastUsedPreset
        {
            get { return _lastUsedPreset; }
            set { _lastUsedPreset = value; }
        }

        private AppSettings()
        {
            // Initialize default presets
            _presets = new Dictionary<string, RebarPreset>();
            InitializeDefaultPresets();
        }

        /// <summary>
        /// Each key equals its preset's Name, and the first key is the same string that
        /// _lastUsedPreset starts with.
        /// </summary>
        private void InitializeDefaultPresets()
        {
            // Default: Üstte + Altta
            _presets[ResourceStrings.GetString33()] = new RebarPreset
            {
                Name = ResourceStrings.GetString33(),
                Description = ResourceStrings.GetString34(),
                CoverCm = 7.5,
                MinSpacingCm = 15,
                MaxSpacingCm = 30,
                DefaultBarDiameter = ResourceStrings.GetString35(),
                IncludeTopRebar = true,
                IncludeBottomRebar = true
            };

            // Sadece Altta
            _presets[ResourceStrings.GetString36()] = new RebarPreset
            {
                Name = ResourceStrings.GetString36(),
                Description = ResourceStrings.GetString37(),
                CoverCm = 7.5,
                MinSpacingCm = 15,
                MaxSpacingCm = 30,
                DefaultBarDiameter = ResourceStrings.GetString35(),
                IncludeTopRebar = false,
                IncludeBottomRebar = true
            };

            // Hasır
            _presets[ResourceStrings.GetString38()] = new RebarPreset
            {
                Name = ResourceStrings.GetString38(),
                Description = ResourceStrings.GetString39(),
                CoverCm = 5.0,
                MinSpacingCm = 10,
                MaxSpacingCm = 25,
                DefaultBarDiameter = ResourceStrings.GetString40(),
                IncludeTopRebar = false,
                IncludeBottomRebar = true
            };
        }

        public List<RebarPreset> GetPresets()
        {
            // The list is new, so adding or removing items leaves the dictionary unchanged, but
            // the RebarPreset objects are shared and edits to them change the stored presets.
            return new List<RebarPreset>(_presets.Values);
        }

        public void LoadSettings()
        {
            try
            {
                string configDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    ResourceStrings.GetString41(), ResourceStrings.GetString42());

                // The folder is created here so that SaveSettings can later write the file without
                // creating folders itself.
                if (!System.IO.Directory.Exists(configDir))
                    System.IO.Directory.CreateDirectory(configDir);

                _configFilePath = System.IO.Path.Combine(configDir, ResourceStrings.GetString43());

                if (System.IO.File.Exists(_configFilePath))
                {
                    string jsonContent = System.IO.File.ReadAllText(_configFilePath);
                    // The anonymous object only gives the shape; numbers missing from the file
                    // come back as 0.
                    var config = JsonConvert.DeserializeAnonymousType(jsonContent, new
                    {
                        DefaultCoverCm = 0.0,
                        DefaultSpacingCm = 0.0,
                        DefaultBarDiameterIndex = 0,
                        LastUsedPreset = ResourceStrings.GetString23()
                    });

                    if (config != null)
                    {
                        // Only positive values replace the current ones. For example, a file with
                        // DefaultCoverCm 0 and DefaultSpacingCm 25 leaves cover at 7.5 and sets
                        // spacing to 25.
                        if (config.DefaultCoverCm > 0)
                            DefaultCoverCm = config.DefaultCoverCm;
                        if (config.DefaultSpacingCm > 0)
                            DefaultSpacingCm = config.DefaultSpacingCm;
                        // There is no range check: any stored index, or 0 when it is absent,
                        // replaces the default of 4.
                        DefaultBarDiameterIndex = config.DefaultBarDiameterIndex;
                        // A missing or empty preset name keeps the current one.
                        if (!string.IsNullOrEmpty(config.LastUsedPreset))
                            LastUsedPreset = config.LastUsedPreset;
                    }

                    Logger.LogInfo(ResourceStrings.GetString44());
                }
                else
                {
                    Logger.LogInfo(ResourceStrings.GetString45());
                }
            }
            catch (Exception ex)
            {
                // Every exception is only logged. Values copied before the failure stay set, and a
                // failure before the path step leaves SaveSettings unable to write.
                Logger.LogMessageWithException(ResourceStrings.GetString46(), ex);
            }
        }

        public void SaveSettings()
        {
            try
            {
                // Returns silently when LoadSettings never set the path.
                if (string.IsNullOrEmpty(_configFilePath))
                    return;

                // Uses the backing fields under the same names LoadSettings reads, so a saved file
                // loads back into the same properties.
                var config = new
                {
                    DefaultCoverCm = _defaultCoverCm,
                    DefaultSpacingCm = _defaultSpacingCm,
                    DefaultBarDiameterIndex = _defaultBarDiameterIndex,
                    LastUsedPreset = _lastUsedPreset
                };

                string jsonContent = JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
                // Replaces the whole file on every call; write errors are logged by the catch
                // below.
                System.IO.File.WriteAllText(_configFilePath, jsonContent);

                Logger.LogInfo(ResourceStrings.GetString47());
            }
            catch (Exception ex)
            {
                Logger.LogMessageWithException(ResourceStrings.GetString48(), ex);
            }
        }
    }

    /// <summary>
    /// Rebar configuration preset
    /// </summary>
    public class RebarPreset
    {
        /// <summary>
        /// The string properties start from a resource string, while the numbers start at 0 and the
        /// flags at false until set.
        /// </summary>
        public string Name { get; set; } = ResourceStrings.GetString23();
        public string Description { get; set; } = ResourceStrings.GetString23();
        public double CoverCm { get; set; }
        public double MinSpacingCm { get; set; }
        public double MaxSpacingCm { get; set; }
        public string DefaultBarDiameter { get; set; } = ResourceStrings.GetString23();
        public bool IncludeTopRebar { get; set; }
        public bool IncludeBottomRebar { get; set; }
    }
}
