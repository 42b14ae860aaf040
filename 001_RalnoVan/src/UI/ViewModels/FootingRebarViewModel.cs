/*
 * Gathers footing rebar settings for a dialog in five groups: covers, top layer, bottom layer,
 * side bars and column rebar. They are copied out of a FootingRebarConfig at construction and back
 * in only when generate runs. The Enable flags are plain values copied like the rest, so nothing
 * here blanks or skips a group's other fields when its flag is off. Generate saves, sets
 * DialogResult to true and raises RequestClose; cancel sets it to false and raises RequestClose
 * without saving.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using RalnoVan.Models;

namespace RalnoVan.UI.ViewModels
{
    public class FootingRebarViewModel : BaseViewModel
    {
        /// <summary>
        /// The caller's instance, written only by SaveToConfig.
        /// </summary>
        public FootingRebarConfig Config { get; }

        public List<string> BarTypes { get; }
        public List<string> Shapes { get; }
        /// <summary>
        /// Kept as the caller's list references for the combo boxes; no copy is made, and
        /// Partitions is not read anywhere in this class.
        /// </summary>
        public List<string> Partitions { get; }

        // ====== Cover ======
        private double _topCover;
        /// <summary>
        /// The three covers are independent doubles; none is derived from another or checked
        /// against a range here.
        /// </summary>
        public double TopCover { get => _topCover; set => SetProperty(ref _topCover, value); }

        private double _sideCover;
        public double SideCover { get => _sideCover; set => SetProperty(ref _sideCover, value); }

        private double _bottomCover;
        public double BottomCover { get => _bottomCover; set => SetProperty(ref _bottomCover, value); }

        // ====== Top Layer ======
        private bool _enableTopLayer;
        /// <summary>
        /// This is only a flag. TopBarDiameter, TopShape and TopSpacing keep and save their values
        /// whether it is true or false.
        /// </summary>
        public bool EnableTopLayer { get => _enableTopLayer; set => SetProperty(ref _enableTopLayer, value); }

        private string _topBarDiameter = "";
        public string TopBarDiameter { get => _topBarDiameter; set => SetProperty(ref _topBarDiameter, value); }

        private string _topShape = "";
        public string TopShape { get => _topShape; set => SetProperty(ref _topShape, value); }

        private double _topSpacing;
        /// <summary>
        /// A single double spacing, unlike the text spacing pattern that the beam and column
        /// dialogs use for stirrups.
        /// </summary>
        public double TopSpacing { get => _topSpacing; set => SetProperty(ref _topSpacing, value); }

        // ====== Bottom Layer ======
        private bool _enableBottomLayer;
        public bool EnableBottomLayer { get => _enableBottomLayer; set => SetProperty(ref _enableBottomLayer, value); }

        private string _bottomBarDiameter = "";
        public string BottomBarDiameter { get => _bottomBarDiameter; set => SetProperty(ref _bottomBarDiameter, value); }

        private string _bottomShape = "";
        public string BottomShape { get => _bottomShape; set => SetProperty(ref _bottomShape, value); }

        private double _bottomSpacing;
        public double BottomSpacing { get => _bottomSpacing; set => SetProperty(ref _bottomSpacing, value); }

        // ====== Side Rebar ======
        private bool _enableSideRebar;
        /// <summary>
        /// Side bars are set by a count rather than a spacing, unlike the top and bottom layers.
        /// </summary>
        public bool EnableSideRebar { get => _enableSideRebar; set => SetProperty(ref _enableSideRebar, value); }

        private string _sideBarDiameter = "";
        public string SideBarDiameter { get => _sideBarDiameter; set => SetProperty(ref _sideBarDiameter, value); }

        private string _sideShape = "";
        public string SideShape { get => _sideShape; set => SetProperty(ref _sideShape, value); }

        private int _sideNumberOfBars;
        public int SideNumberOfBars { get => _sideNumberOfBars; set => SetProperty(ref _sideNumberOfBars, value); }

        // ====== Column Rebar ======
        private bool _enableColumnRebar;
        public bool EnableColumnRebar { get => _enableColumnRebar; set => SetProperty(ref _enableColumnRebar, value); }

        private double _columnCover;
        /// <summary>
        /// Separate from the three footing covers above; ColumnCover is loaded and saved on its
        /// own.
        /// </summary>
        public double ColumnCover { get => _columnCover; set => SetProperty(ref _columnCover, value); }

        private string _columnMainBarDia = "";
        public string ColumnMainBarDia { get => _columnMainBarDia; set => SetProperty(ref _columnMainBarDia, value); }

        private int _columnTotalBars;
        public int ColumnTotalBars { get => _columnTotalBars; set => SetProperty(ref _columnTotalBars, value); }

        private string _columnStirrupDia = "";
        public string ColumnStirrupDia { get => _columnStirrupDia; set => SetProperty(ref _columnStirrupDia, value); }

        private double _columnStirrupSpacing;
        /// <summary>
        /// Column stirrups use one numeric spacing here rather than a text pattern.
        /// </summary>
        public double ColumnStirrupSpacing { get => _columnStirrupSpacing; set => SetProperty(ref _columnStirrupSpacing, value); }

        // ====== Localization Labels ======
        public string Title => Localization.Lang.Get("Footing_Title");
        public string LblGenerate => Localization.Lang.Get("Btn_Generate");
        public string LblCancel => Localization.Lang.Get("Btn_Cancel");

        // ====== Commands ======
        public ICommand GenerateCommand { get; }
        public ICommand CancelCommand { get; }
        /// <summary>
        /// Null until a command runs, then true after generate or false after cancel. It changes
        /// without notification, since it is an auto-property.
        /// </summary>
        public bool? DialogResult { get; private set; }

        public FootingRebarViewModel(FootingRebarConfig config, List<string> barTypes, List<string> shapes, List<string> partitions)
        {
            Config = config;
            BarTypes = barTypes;
            Shapes = shapes;
            Partitions = partitions;

            GenerateCommand = new RelayCommand(OnGenerate);
            CancelCommand = new RelayCommand(OnCancel);

            // Called last, once Config is set; a null config throws inside it.
            LoadFromConfig();
        }

        /// <summary>
        /// Assigns through the setters so each SetProperty call runs. The order follows the groups,
        /// and no value depends on another.
        /// </summary>
        private void LoadFromConfig()
        {
            TopCover = Config.TopCover;
            SideCover = Config.SideCover;
            BottomCover = Config.BottomCover;
            EnableTopLayer = Config.EnableTopLayer;
            TopBarDiameter = Config.TopBarDiameter;
            TopShape = Config.TopShape;
            TopSpacing = Config.TopSpacing;
            EnableBottomLayer = Config.EnableBottomLayer;
            BottomBarDiameter = Config.BottomBarDiameter;
            BottomShape = Config.BottomShape;
            BottomSpacing = Config.BottomSpacing;
            EnableSideRebar = Config.EnableSideRebar;
            SideBarDiameter = Config.SideBarDiameter;
            SideShape = Config.SideShape;
            SideNumberOfBars = Config.SideNumberOfBars;
            EnableColumnRebar = Config.EnableColumnRebar;
            ColumnCover = Config.ColumnCover;
            ColumnMainBarDia = Config.ColumnMainBarDia;
            ColumnTotalBars = Config.ColumnTotalBars;
            ColumnStirrupDia = Config.ColumnStirrupDia;
            ColumnStirrupSpacing = Config.ColumnStirrupSpacing;
        }

        /// <summary>
        /// Writes all twenty-one values back in the same order as LoadFromConfig. A new property
        /// must be added to both methods, or it will not round-trip.
        /// </summary>
        public void SaveToConfig()
        {
            Config.TopCover = TopCover;
            Config.SideCover = SideCover;
            Config.BottomCover = BottomCover;
            Config.EnableTopLayer = EnableTopLayer;
            Config.TopBarDiameter = TopBarDiameter;
            Config.TopShape = TopShape;
            Config.TopSpacing = TopSpacing;
            Config.EnableBottomLayer = EnableBottomLayer;
            Config.BottomBarDiameter = BottomBarDiameter;
            Config.BottomShape = BottomShape;
            Config.BottomSpacing = BottomSpacing;
            Config.EnableSideRebar = EnableSideRebar;
            Config.SideBarDiameter = SideBarDiameter;
            Config.SideShape = SideShape;
            Config.SideNumberOfBars = SideNumberOfBars;
            Config.EnableColumnRebar = EnableColumnRebar;
            Config.ColumnCover = ColumnCover;
            Config.ColumnMainBarDia = ColumnMainBarDia;
            Config.ColumnTotalBars = ColumnTotalBars;
            Config.ColumnStirrupDia = ColumnStirrupDia;
            Config.ColumnStirrupSpacing = ColumnStirrupSpacing;
        }

        private void OnGenerate()
        {
            // Must come before RequestClose, so the closing side finds the edited values already
            // in Config.
            SaveToConfig();
            DialogResult = true;
            RequestClose?.Invoke();
        }

        private void OnCancel()
        {
            DialogResult = false;
            // No save happens, so Config still holds its values from when the dialog opened. With
            // no RequestClose subscriber, the dialog merely records false.
            RequestClose?.Invoke();
        }

        public event Action? RequestClose;
    }
}
