/*
 * Collects one server name and its store paths for a caller that shows the dialog modally and then
 * reads ServerName and StorePaths. Passing a name switches the title to editing and pre-fills both
 * boxes. The OK button has no DialogResult of its own. Its click handler sets OK only when the
 * trimmed name is not empty; otherwise it shows a message in the footer and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Localization;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>
    /// Adds or edits one server: its name and its store paths, one per line. OK is refused while
    /// the name is blank, since a blank name cannot be measured.
    /// </summary>
    public sealed class AddServerDialog : Form
    {
        private readonly TextBox _name = new TextBox { Dock = DockStyle.Top };
        /// <summary>
        /// AcceptsReturn lets Enter start a new path line here instead of pressing the accept
        /// button.
        /// </summary>
        private readonly TextBox _stores = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        private readonly Label _error = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Bad, TextAlign = ContentAlignment.MiddleLeft };

        /// <summary>
        /// The name is trimmed here, so a name of only spaces gives an empty string and fails the
        /// OK check.
        /// </summary>
        public string ServerName => _name.Text.Trim();

        /// <summary>The store paths, trimmed, without blank lines.</summary>
        public List<string> StorePaths =>
            _stores.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        public AddServerDialog() : this(null, null) { }

        public AddServerDialog(string name, IEnumerable<string> storePaths)
        {
            // The edit title depends only on name being non-null, so even an empty string passed
            // in opens the dialog as an edit.
            Text = L.Get(name == null ? "Add_Title" : "Add_EditTitle");
            BackColor = Theme.Frame;
            Font = Theme.Ui;
            Icon = AppIcon.Get();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(460, 320);

            Theme.Style(_name);
            Theme.Style(_stores);
            _name.Text = name ?? "";
            _stores.Text = string.Join(Environment.NewLine, storePaths ?? new string[0]);

            // Docking runs from the last added control to the first. The name label lands at the
            // top, then the name box, then the stores label, and the stores box fills the rest.
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 0) };
            body.Controls.Add(_stores);
            body.Controls.Add(new Label { Text = L.Get("Add_Stores"), Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.BottomLeft, ForeColor = Theme.Ink2 });
            body.Controls.Add(_name);
            body.Controls.Add(new Label { Text = L.Get("Add_Name"), Dock = DockStyle.Top, Height = 22, ForeColor = Theme.Ink2 });

            var ok = new Button { Text = L.Get("Dlg_Ok"), Size = new Size(100, 30), Dock = DockStyle.Right };
            var cancel = new Button { Text = L.Get("Dlg_Cancel"), Size = new Size(100, 30), Dock = DockStyle.Right, DialogResult = DialogResult.Cancel };
            Theme.Style(ok, true);
            Theme.Style(cancel, false);
            // Because ok has no DialogResult, a click does not close the form by itself; only the
            // assignment below does, after the check.
            ok.Click += (s, e) =>
            {
                if (ServerName.Length == 0)
                {
                    _error.Text = L.Get("Add_NameRequired");
                    _name.Focus();
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            // In the footer, Cancel (added last) takes the right edge, then the 8-pixel spacer,
            // then OK, while the error label fills the space to their left.
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(16, 8, 16, 8) };
            footer.Controls.Add(_error);
            footer.Controls.Add(ok);
            footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
            footer.Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(body);
            Controls.Add(footer);
        }
    }
}
