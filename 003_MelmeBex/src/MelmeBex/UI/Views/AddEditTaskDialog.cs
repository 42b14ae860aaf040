/*
 * Builds a new schedule task or edits one passed in, taking its name, type and start and end
 * dates. The constructor fills the fields from the existing task, or sets defaults of today and
 * five days later. On OK the values are checked and adjusted, then written to Result, which is the
 * passed-in task itself when editing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Models.Planning4D;

namespace MelmeBex.UI.Views
{
    public partial class AddEditTaskDialog : Window
    {
        public Activity4D Result { get; private set; }
        private readonly Activity4D _existing;

        public AddEditTaskDialog(Activity4D existing = null)
        {
            InitializeComponent();
            _existing = existing;

            if (existing != null)
            {
                TxtDialogTitle.Text = MelmeBex.Localization.Lang.Get("Tarea_Editar");
                TbName.Text = existing.Name;
                DpStartDate.SelectedDate = existing.PlannedStart;
                DpEndDate.SelectedDate = existing.PlannedEnd;
                // Select matching type
                for (int i = 0; i < CbType.Items.Count; i++)
                {
                    // The type is matched by comparing each item's text with the enum name; if
                    // none matches, the selection set in the markup stays.
                    if (CbType.Items[i] is ComboBoxItem item && item.Content?.ToString() == existing.Type.ToString())
                    { CbType.SelectedIndex = i; break; }
                }
            }
            else
            {
                TxtDialogTitle.Text = MelmeBex.Localization.Lang.Get("Tarea_Agregar");
                DpStartDate.SelectedDate = DateTime.Today;
                DpEndDate.SelectedDate = DateTime.Today.AddDays(5);
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TbName.Text))
            { Diagnostics2.Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("Tarea_SinNombre"), MelmeBex.Localization.Lang.Get("Validacion")); return; }

            var start = DpStartDate.SelectedDate ?? DateTime.Today;
            var end = DpEndDate.SelectedDate ?? start.AddDays(5);
            // Missing dates fall back to today and five days on; an end on or before the start
            // becomes start plus one day, so the task always spans at least one day.
            if (end <= start) end = start.AddDays(1);

            var typeStr = (CbType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Construction";
            // Item text that is not a valid ActivityType name falls back to Construction.
            var type = Enum.TryParse<ActivityType>(typeStr, out var t) ? t : ActivityType.Construction;

            // When editing, the caller's own task object is changed in place; cancelling leaves it
            // untouched and Result null.
            Result = _existing ?? new Activity4D();
            Result.Name = TbName.Text.Trim();
            Result.Type = type;
            Result.PlannedStart = start;
            Result.PlannedEnd = end;
            // Whole days only, truncated: a start at day 0 and an end at day 5 give 5.
            Result.PlannedDurationDays = (int)(end - start).TotalDays;

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
