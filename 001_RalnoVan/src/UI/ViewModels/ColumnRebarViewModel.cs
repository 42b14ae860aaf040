/*
 * Backs a column rebar dialog. Values are copied from a ColumnRebarConfig at construction, edited
 * through bound properties, and written back only when generate runs, after which the view is
 * asked to close; cancel just closes. IsTopColumn also drives EndingDescription, a computed label
 * that switches between two localized texts.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using RalnoVan.Models;

namespace RalnoVan.UI.ViewModels
{
    public class ColumnRebarViewModel : BaseViewModel
    {
        /// <summary>
        /// The same instance the caller passed in, edited in place by SaveToConfig.
        /// </summary>
        public ColumnRebarConfig Config { get; }
        public List<string> BarTypes { get; }
        public List<string> Shapes { get; }
        public List<string> Partitions { get; }

        private double _cover;
        public double Cover { get => _cover; set => SetProperty(ref _cover, value); }

        private string _mainBarType = "";
        public string MainBarType { get => _mainBarType; set => SetProperty(ref _mainBarType, value); }

        private string _mainBarShape = "";
        public string MainBarShape { get => _mainBarShape; set => SetProperty(ref _mainBarShape, value); }

        private int _numberOfBars;
        public int NumberOfBars { get => _numberOfBars; set => SetProperty(ref _numberOfBars, value); }

        private string _stirrupBarType = "";
        public string StirrupBarType { get => _stirrupBarType; set => SetProperty(ref _stirrupBarType, value); }

        private string _stirrupShape = "";
        public string StirrupShape { get => _stirrupShape; set => SetProperty(ref _stirrupShape, value); }

        /// <summary>
        /// Replaced by Config.StirrupSpacing when the constructor calls LoadFromConfig.
        /// </summary>
        private string _stirrupSpacing = "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
        public string StirrupSpacing { get => _stirrupSpacing; set => SetProperty(ref _stirrupSpacing, value); }

        private bool _stirrupBothSides = true;
        public bool StirrupBothSides { get => _stirrupBothSides; set => SetProperty(ref _stirrupBothSides, value); }

        private bool _isTopColumn;
        public bool IsTopColumn
        {
            get => _isTopColumn;
            // EndingDescription has no backing field and is computed from IsTopColumn, so it is
            // announced separately, and only when SetProperty reports true; setting the same value
            // again skips both steps.
            set { if (SetProperty(ref _isTopColumn, value)) OnPropertyChanged(nameof(EndingDescription)); }
        }

        /// <summary>
        /// True picks the top-column text and false the splice text; each read performs a fresh
        /// lookup.
        /// </summary>
        public string EndingDescription => IsTopColumn
            ? Localization.Lang.Get("ColRebar_DescTop")
            : Localization.Lang.Get("ColRebar_DescSplice");

        public string Title => Localization.Lang.Get("ColRebar_Title");
        public string LblGenerate => Localization.Lang.Get("Btn_Generate");
        public string LblCancel => Localization.Lang.Get("Btn_Cancel");

        public ICommand GenerateCommand { get; }
        public ICommand CancelCommand { get; }
        /// <summary>
        /// Stays null until generate (true) or cancel (false) runs.
        /// </summary>
        public bool? DialogResult { get; private set; }

        public ColumnRebarViewModel(ColumnRebarConfig config, List<string> barTypes, List<string> shapes, List<string> partitions)
        {
            Config = config;
            BarTypes = barTypes;
            Shapes = shapes;
            Partitions = partitions;

            GenerateCommand = new RelayCommand(OnGenerate);
            CancelCommand = new RelayCommand(OnCancel);

            // Reads every field of Config, so a null config throws here.
            LoadFromConfig();
        }

        private void LoadFromConfig()
        {
            Cover = Config.Cover;
            MainBarType = Config.MainBarType;
            MainBarShape = Config.MainBarShape;
            NumberOfBars = Config.NumberOfBars;
            StirrupBarType = Config.StirrupBarType;
            StirrupShape = Config.StirrupShape;
            StirrupSpacing = Config.StirrupSpacing;
            StirrupBothSides = Config.StirrupBothSides;
            // Set last and through the property, so when the config holds true the
            // EndingDescription notification also fires during construction.
            IsTopColumn = Config.IsTopColumn;
        }

        /// <summary>
        /// Copies all nine values back. It is public so it can be called without closing the
        /// dialog.
        /// </summary>
        public void SaveToConfig()
        {
            Config.Cover = Cover;
            Config.MainBarType = MainBarType;
            Config.MainBarShape = MainBarShape;
            Config.NumberOfBars = NumberOfBars;
            Config.StirrupBarType = StirrupBarType;
            Config.StirrupShape = StirrupShape;
            Config.StirrupSpacing = StirrupSpacing;
            Config.StirrupBothSides = StirrupBothSides;
            Config.IsTopColumn = IsTopColumn;
        }

        private void OnGenerate()
        {
            // Saved before DialogResult and RequestClose are set, so a close handler reads the
            // edited config.
            SaveToConfig();
            DialogResult = true;
            RequestClose?.Invoke();
        }

        private void OnCancel()
        {
            // Config is not written, so from the caller's point of view the edits are dropped.
            DialogResult = false;
            RequestClose?.Invoke();
        }

        public event Action? RequestClose;
    }
}
