/*
 * Asks for deletion confirmation in two modal dialogs shown one after the other, and returns true
 * only when both are accepted. Each step is a fresh form built by ShowStep with the same text. The
 * final step swaps the button positions so that the confirm button does not sit where it did
 * before. Cancel gets focus on opening, Enter is swallowed, and Escape or Cancel closes with a
 * negative result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W343DeletionSafety
    {
        /// <summary>
        /// Declining the first step means the final step is never shown.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string itemText, string dependentText)
        {
            if (!ShowStep(owner, title, itemText, dependentText, false)) return false;
            return ShowStep(owner, title, itemText, dependentText, true);
        }

        private static bool ShowStep(IWin32Window owner, string title, string itemText, string dependentText, bool finalStep)
        {
            using (Form form = new Form())
            {
                form.Text = finalStep ? "Zweite Löschbestätigung" : "Erste Löschbestätigung";
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                // With ControlBox off there is no title-bar close button. The only ways out are
                // the two buttons and Escape.
                form.MaximizeBox = false; form.MinimizeBox = false; form.ShowInTaskbar = false; form.ControlBox = false;
                form.ClientSize = new Size(760, 330);
                // KeyPreview lets the form's KeyDown handler see keys before the focused control,
                // which the Enter and Escape handling below depends on.
                form.KeyPreview = true;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(22) };
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
                Label heading = new Label { Dock = DockStyle.Fill, AutoSize = true, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.FromArgb(153, 27, 27), Text = finalStep ? "Endgültige Löschung nochmals bestätigen" : "Löschung prüfen" };
                // AutoSize is off so that long item or dependency text wraps inside the stretching
                // middle row instead of widening the dialog.
                Label message = new Label { Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 10), Text = title + "\r\n\r\n" + itemText + "\r\n\r\n" + dependentText + "\r\n\r\nDieser Vorgang kann nicht rückgängig gemacht werden.", Padding = new Padding(0, 14, 0, 8) };
                TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
                Button cancel = new Button { Text = "Abbrechen", Dock = DockStyle.Fill, Margin = new Padding(4, 8, 4, 4), DialogResult = DialogResult.Cancel, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
                // TabStop false keeps the delete button out of the tab order, so Tab from Cancel
                // does not move onto it.
                Button delete = new Button { Text = finalStep ? "Jetzt endgültig löschen" : "Löschung weiter prüfen", Dock = DockStyle.Fill, Margin = new Padding(4, 8, 4, 4), BackColor = Color.FromArgb(153, 27, 27), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), TabStop = false };
                delete.Click += (sender, e) => { form.DialogResult = DialogResult.Yes; form.Close(); };
                cancel.Click += (sender, e) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
                // On the first step delete sits on the right; on the final step it sits on the
                // left. A user who clicks the same spot twice therefore hits Cancel the second
                // time.
                if (finalStep)
                {
                    buttons.Controls.Add(delete, 0, 0); buttons.Controls.Add(cancel, 2, 0);
                }
                else
                {
                    buttons.Controls.Add(cancel, 0, 0); buttons.Controls.Add(delete, 2, 0);
                }
                root.Controls.Add(heading, 0, 0); root.Controls.Add(message, 0, 1); root.Controls.Add(buttons, 0, 2);
                form.Controls.Add(root); form.CancelButton = cancel;
                form.Shown += (sender, e) => { form.ActiveControl = cancel; cancel.Focus(); };
                form.KeyDown += (sender, e) =>
                {
                    // Enter is swallowed in every case, so Enter can never trigger deletion.
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; e.Handled = true; }
                    if (e.KeyCode == Keys.Escape) { form.DialogResult = DialogResult.Cancel; form.Close(); }
                };
                // Only DialogResult.Yes, which is set solely by the delete button, counts as
                // acceptance. Every other way of closing returns false.
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.Yes;
            }
        }
    }
}
