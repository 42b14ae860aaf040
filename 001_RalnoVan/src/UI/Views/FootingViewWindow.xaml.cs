using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Interaction logic for FootingViewWindow.xaml.
    /// </summary>
    public partial class FootingViewWindow : Window
    {
        /// <summary>
        /// Gets a value indicating whether to 생성 Plan Section.
        /// </summary>
        public bool CreatePlanSection { get; private set; }

        /// <summary>
        /// Gets a value indicating whether to 생성 Long Section.
        /// </summary>
        public bool CreateLongSection { get; private set; } = true;

        /// <summary>
        /// Gets a value indicating whether to 생성 Cross Section.
        /// </summary>
        public bool CreateCrossSection { get; private set; } = true;

        /// <summary>
        /// Gets the offset mm.
        /// </summary>
        public double OffsetMm { get; private set; } = 500;

        public FootingViewWindow()
        {
            InitializeComponent();
            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("View_FootingTitle");
            LblHeader.Text = Lang.Get("View_FootingHeader");
            ChkLong.Content = Lang.Get("View_LongSection");
            ChkCross.Content = Lang.Get("View_CrossSection");
            ChkPlan.Content = Lang.Get("View_PlanSection");
            LblOffset.Text = Lang.Get("View_Offset");
            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        /// <summary>
        /// Handles Btn_Generate Click event.
        /// </summary>
        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // The three flags are read only on Generate. After a cancel the properties keep their
            // initial values: long and cross true, plan false.
            CreateLongSection = ChkLong.IsChecked == true;
            CreateCrossSection = ChkCross.IsChecked == true;
            CreatePlanSection = ChkPlan.IsChecked == true;
            
            // An offset that fails to parse, or is zero or negative, is ignored, and OffsetMm
            // keeps its previous value, which starts at 500.
            if (double.TryParse(TxtOffset.Text, out double val) && val > 0)
            {
                OffsetMm = val;
            }

            // Setting DialogResult on a window shown with ShowDialog closes it, so no separate
            // Close call is made here.
            DialogResult = true;
        }

        /// <summary>
        /// Handles Btn_Cancel Click event.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false closes a modal window. The public properties are not
            // updated, so callers should check the dialog result before reading them.
            DialogResult = false;
        }
    }
}
