/*
 * Holds editable copies of a beam's rebar settings for a dialog. The constructor copies every
 * value out of the supplied BeamRebarConfig, and bound properties collect the edits. Only the
 * generate command writes them back, before asking the view to close. Cancel leaves the config
 * untouched and just closes, so any edits stay in this object. DialogResult records which command
 * ran, and RequestClose is the only signal the view gets to close.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using RalnoVan.Models;

namespace RalnoVan.UI.ViewModels
{
    public class BeamRebarViewModel : BaseViewModel
    {
        /// <summary>
        /// The config object the dialog edits in place. It is read once in the constructor and
        /// written only by SaveToConfig, so the caller sees the changes through its own reference.
        /// </summary>
        public BeamRebarConfig Config { get; }

        // Danh sách tham chiếu để tạo ComboBox
        public List<string> BarTypes { get; }
        /// <summary>
        /// These properties return the caller's own list instances; no copy is made.
        /// </summary>
        public List<string> Shapes { get; }
        public List<string> Partitions { get; }

        // ====== Các Properties Ràng Buộc (Binding) ======
        private double _cover;
        public double Cover { get => _cover; set => SetProperty(ref _cover, value); }

        private string _topMainDiameter = "";
        public string TopMainDiameter { get => _topMainDiameter; set => SetProperty(ref _topMainDiameter, value); }

        private string _topMainShape = "";
        public string TopMainShape { get => _topMainShape; set => SetProperty(ref _topMainShape, value); }

        private int _topMainCount;
        public int TopMainCount { get => _topMainCount; set => SetProperty(ref _topMainCount, value); }

        private string _topAddDiameter = "";
        public string TopAddDiameter { get => _topAddDiameter; set => SetProperty(ref _topAddDiameter, value); }

        private string _topAddShape = "";
        public string TopAddShape { get => _topAddShape; set => SetProperty(ref _topAddShape, value); }

        private int _topAddCount;
        public int TopAddCount { get => _topAddCount; set => SetProperty(ref _topAddCount, value); }

        private string _botMainDiameter = "";
        public string BotMainDiameter { get => _botMainDiameter; set => SetProperty(ref _botMainDiameter, value); }

        private string _botMainShape = "";
        public string BotMainShape { get => _botMainShape; set => SetProperty(ref _botMainShape, value); }

        private int _botMainCount;
        public int BotMainCount { get => _botMainCount; set => SetProperty(ref _botMainCount, value); }

        private string _botAddDiameter = "";
        public string BotAddDiameter { get => _botAddDiameter; set => SetProperty(ref _botAddDiameter, value); }

        private string _botAddShape = "";
        public string BotAddShape { get => _botAddShape; set => SetProperty(ref _botAddShape, value); }

        private int _botAddCount;
        public int BotAddCount { get => _botAddCount; set => SetProperty(ref _botAddCount, value); }

        private string _stirrupDiameter = "";
        public string StirrupDiameter { get => _stirrupDiameter; set => SetProperty(ref _stirrupDiameter, value); }

        private string _stirrupShape = "";
        public string StirrupShape { get => _stirrupShape; set => SetProperty(ref _stirrupShape, value); }

        /// <summary>
        /// This default only lasts until the constructor's LoadFromConfig call replaces it with
        /// Config.StirrupSpacing, as with the other initial values here.
        /// </summary>
        private string _stirrupSpacing = "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
        public string StirrupSpacing { get => _stirrupSpacing; set => SetProperty(ref _stirrupSpacing, value); }

        private bool _stirrupBothSides = true;
        public bool StirrupBothSides { get => _stirrupBothSides; set => SetProperty(ref _stirrupBothSides, value); }

        // ====== Localization Labels ======
        public string Title => Localization.Lang.Get("Beam_Title");
        /// <summary>
        /// Labels are looked up on every read, since these are computed getters with no cached
        /// value.
        /// </summary>
        public string LblGenerate => Localization.Lang.Get("Btn_Generate");
        public string LblCancel => Localization.Lang.Get("Btn_Cancel");

        // ====== Commands ======
        public ICommand GenerateCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Null until a command runs, then true after generate or false after cancel. It is an
        /// auto-property, so no change notification goes with the update.
        /// </summary>
        public bool? DialogResult { get; private set; }

        // Hàm khởi tạo khởi động data
        public BeamRebarViewModel(BeamRebarConfig config, List<string> barTypes, List<string> shapes, List<string> partitions)
        {
            Config = config;

            BarTypes = barTypes;
            Shapes = shapes;
            Partitions = partitions;

            GenerateCommand = new RelayCommand(OnGenerate);
            CancelCommand = new RelayCommand(OnCancel);

            // Must run after Config is assigned, since it reads every value from it; a null config
            // throws here.
            LoadFromConfig();
        }

        /// <summary>
        /// Copies each config value through the property setters rather than the fields, so
        /// SetProperty runs for every one.
        /// </summary>
        private void LoadFromConfig()
        {
            Cover = Config.Cover;
            TopMainDiameter = Config.TopMainDiameter;
            TopMainShape = Config.TopMainShape;
            TopMainCount = Config.TopMainCount;
            TopAddDiameter = Config.TopAddDiameter;
            TopAddShape = Config.TopAddShape;
            TopAddCount = Config.TopAddCount;
            BotMainDiameter = Config.BotMainDiameter;
            BotMainShape = Config.BotMainShape;
            BotMainCount = Config.BotMainCount;
            BotAddDiameter = Config.BotAddDiameter;
            BotAddShape = Config.BotAddShape;
            BotAddCount = Config.BotAddCount;
            StirrupDiameter = Config.StirrupDiameter;
            StirrupShape = Config.StirrupShape;
            StirrupSpacing = Config.StirrupSpacing;
            StirrupBothSides = Config.StirrupBothSides;
        }

        /// <summary>
        /// Public so a caller can push edits into Config without closing. It copies all seventeen
        /// values back, the mirror of LoadFromConfig.
        /// </summary>
        public void SaveToConfig()
        {
            Config.Cover = Cover;
            Config.TopMainDiameter = TopMainDiameter;
            Config.TopMainShape = TopMainShape;
            Config.TopMainCount = TopMainCount;
            Config.TopAddDiameter = TopAddDiameter;
            Config.TopAddShape = TopAddShape;
            Config.TopAddCount = TopAddCount;
            Config.BotMainDiameter = BotMainDiameter;
            Config.BotMainShape = BotMainShape;
            Config.BotMainCount = BotMainCount;
            Config.BotAddDiameter = BotAddDiameter;
            Config.BotAddShape = BotAddShape;
            Config.BotAddCount = BotAddCount;
            Config.StirrupDiameter = StirrupDiameter;
            Config.StirrupShape = StirrupShape;
            Config.StirrupSpacing = StirrupSpacing;
            Config.StirrupBothSides = StirrupBothSides;
        }

        private void OnGenerate()
        {
            // Saving comes first, so anything reacting to RequestClose already finds the edited
            // values in Config and DialogResult set to true.
            SaveToConfig();
            DialogResult = true;
            // With no subscriber nothing closes, but the config has still been saved and
            // DialogResult set.
            RequestClose?.Invoke();
        }

        private void OnCancel()
        {
            // There is no SaveToConfig call here, so Config keeps the values it had when the
            // dialog opened.
            DialogResult = false;
            RequestClose?.Invoke();
        }

        public event Action? RequestClose;
    }
}
