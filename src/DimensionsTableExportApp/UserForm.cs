/*
 * Builds a fixed-size dialog in code. It has an export type list filled from
 * Library.MasterExportTypes, text boxes for the MTD, options and save-to files, each with a "..."
 * browse button except the type, and Export and Close buttons. The options box starts with the
 * last options file kept in the user settings, and browsing for options updates those settings.
 * Export checks that an MTD is given, resets the Log, runs Program.DoExport on a thread-pool task
 * and then shows the outcome in StatusLabel. The controls are internal so that the tests can drive
 * the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using DimensionsTableExport.Common;

namespace DimensionsTableExportApp
{
    /// <summary>
    /// The WinForm that DTE opens when started without arguments.
    /// </summary>
    class UserForm : Form
    {
        /// <summary>
        /// DisplayMember shows each ExportType's Description, while SelectedItem stays the
        /// ExportType object that export casts back.
        /// </summary>
        internal readonly ComboBox ExportTypeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Description" };
        internal readonly TextBox MtdBox = new TextBox();
        internal readonly TextBox OptionsBox = new TextBox();
        internal readonly TextBox SaveToBox = new TextBox();
        internal readonly Button ExportButton = new Button { Text = "Export", Bounds = new Rectangle(370, 140, 85, 25) };
        internal readonly Label StatusLabel = new Label { Bounds = new Rectangle(10, 175, 540, 40) };

        public UserForm()
        {
            Text = Program.MSGBOX_TITLE;
            ClientSize = new Size(560, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            ExportTypeBox.Items.AddRange(Library.MasterExportTypes().ToArray());
            // The first export type in the master list, XLP, is selected at start.
            ExportTypeBox.SelectedIndex = 0;

            string lastOptionsFile = Properties.Settings.Default.LastExportOptionsKey;
            if (!string.IsNullOrEmpty(lastOptionsFile))
            {
                // The path is rebuilt from the remembered folder and file name. Nothing checks
                // that the file still exists.
                OptionsBox.Text = Path.Combine(Properties.Settings.Default.UsersPredefinedOptionsDirectory, lastOptionsFile);
            }

            addRow(0, "Export type:", ExportTypeBox, null);
            // Cancelling the dialog returns null, so ?? keeps the text that was already there.
            addRow(1, "MTD file:", MtdBox, () => MtdBox.Text = chooseFile(new OpenFileDialog { Filter = "Table documents (*.mtd)|*.mtd" }) ?? MtdBox.Text);
            addRow(2, "Options file:", OptionsBox, browseOptions);
            // The save dialog has no filter. When the box is left empty the export goes beside the
            // MTD, as the form test shows.
            addRow(3, "Save to file:", SaveToBox, () => SaveToBox.Text = chooseFile(new SaveFileDialog()) ?? SaveToBox.Text);

            var closeButton = new Button { Text = "Close", Bounds = new Rectangle(465, 140, 85, 25) };
            closeButton.Click += (sender, e) => Close();
            ExportButton.Click += (sender, e) => export();
            Controls.AddRange(new Control[] { ExportButton, closeButton, StatusLabel });
            // Enter clicks Export and Esc clicks Close.
            AcceptButton = ExportButton;
            CancelButton = closeButton;
        }

        private void addRow(int row, string label, Control field, Action browse)
        {
            // Rows are 32 pixels apart, starting at 12; row 3, for example, has top 108, and its
            // label sits 3 pixels lower.
            int top = 12 + row * 32;
            Controls.Add(new Label { Text = label, Bounds = new Rectangle(10, top + 3, 95, 20) });
            field.Bounds = new Rectangle(110, top, 370, 23);
            Controls.Add(field);

            if (browse != null)
            {
                var browseButton = new Button { Text = "...", Bounds = new Rectangle(490, top, 60, 23) };
                browseButton.Click += (sender, e) => browse();
                Controls.Add(browseButton);
            }
        }

        private string chooseFile(FileDialog dialog)
        {
            // Returns null when the dialog is cancelled.
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }

        /// <summary>
        /// Choose the options file, starting in the user's options folder, and remember the choice.
        /// </summary>
        private void browseOptions()
        {
            string optionsFile = chooseFile(new OpenFileDialog
            {
                Filter = "Excel options files (*.xlsx)|*.xlsx",
                InitialDirectory = Properties.Settings.Default.UsersPredefinedOptionsDirectory
            });

            if (optionsFile != null)
            {
                OptionsBox.Text = optionsFile;
                // Folder and name are stored separately and saved at once, so the constructor can
                // rebuild the path at the next start.
                Properties.Settings.Default.UsersPredefinedOptionsDirectory = Path.GetDirectoryName(optionsFile);
                Properties.Settings.Default.LastExportOptionsKey = Path.GetFileName(optionsFile);
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Export off the form's thread, so that the check for a newer version can complete meanwhile.
        /// </summary>
        private async void export()
        {
            // Only the MTD box is required; empty options and save-to boxes are passed on as empty
            // strings.
            if (MtdBox.Text.Trim() == "")
            {
                StatusLabel.Text = "Please choose the MTD file to export.";
                return;
            }

            var exportType = (Library.ExportType)ExportTypeBox.SelectedItem;
            // The box values are read on the form's thread before Task.Run, because WinForms
            // controls must not be touched from the task.
            string mtdFile = MtdBox.Text.Trim(), optionsFile = OptionsBox.Text.Trim(), saveToFile = SaveToBox.Text.Trim();
            // Disabling Export blocks a second export while one runs. The form test waits for it
            // to be enabled again to know the export has finished.
            ExportButton.Enabled = false;
            StatusLabel.Text = "Exporting...";

            // The log is cleared here because the outcome below is judged by the error count of
            // this export only.
            Log.CreateNew();
            await Task.Run(() => Program.DoExport(exportType, mtdFile, optionsFile, saveToFile));

            // After the await this code runs on the form's thread again, so StatusLabel can be
            // set. Program.SaveToLocation is read after DoExport has returned.
            StatusLabel.Text = Log.NumErrorsLogged() == 0
                ? string.Format("Exported to {0}", Program.SaveToLocation)
                : string.Format("The export failed: see the log file {0}", Log.FullFileName);
            ExportButton.Enabled = true;
        }
    }
}
