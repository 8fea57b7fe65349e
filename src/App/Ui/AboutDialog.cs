/*
 * Builds a fixed-size modal about box from localized strings: a title line, a version line filled
 * with the version passed in, the disclaimer in the middle, and a footer with one OK button.
 */
using System.Drawing;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Localization;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>The program's title, its version and the disclaimer.</summary>
    public sealed class AboutDialog : Form
    {
        public AboutDialog(string version)
        {
            Text = L.Get("About_Title");
            BackColor = Theme.Frame;
            Font = Theme.Ui;
            Icon = AppIcon.Get();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(420, 220);

            var ok = new Button { Text = L.Get("Dlg_Ok"), Size = new Size(100, 30), Dock = DockStyle.Right, DialogResult = DialogResult.OK };
            Theme.Style(ok, true);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(16, 8, 16, 8) };
            footer.Controls.Add(ok);
            // OK is both the accept and the cancel button, so Enter, Esc and a click all close the
            // dialog with DialogResult.OK.
            AcceptButton = ok;
            CancelButton = ok;

            // Docked controls are laid out from the last added to the first. So the title, added
            // last, sits at the very top, with the version under it and the footer at the bottom,
            // and this Fill label, added first, takes what is left.
            Controls.Add(new Label
            {
                Text = L.Get("Disclaimer"), Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 0), ForeColor = Theme.Ink2,
            });
            Controls.Add(footer);
            Controls.Add(new Label { Text = L.Get("About_Version", version), Dock = DockStyle.Top, Height = 24, Padding = new Padding(16, 0, 16, 0), ForeColor = Theme.Ink3 });
            Controls.Add(new Label { Text = L.Get("App_Title"), Dock = DockStyle.Top, Height = 40, Padding = new Padding(16, 12, 16, 0), Font = Theme.UiTitle, ForeColor = Theme.Ink });
        }
    }
}
