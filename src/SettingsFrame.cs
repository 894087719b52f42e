/*
 * Builds a settings page with one label and one check box tied to the
 * LockWorkstationOnSessionDisconnect config value. The constructor only lays out the controls. The
 * stored value is read in the Load handler, which then hooks CheckedChanged, so each later toggle
 * by the user is written straight back through Config.Instance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Valrolio.Properties;

namespace Valrolio
{
    /// <summary>
    /// Settings page: whether the workstation is locked when a session disconnects.
    /// </summary>
    public class SettingsFrame : UserControl
    {
        private Label lockWorkstationLabel;
        private CheckBox lockWorkstationCheckBox;

        public SettingsFrame()
        {
            lockWorkstationLabel = new Label();
            lockWorkstationLabel.AutoSize = true;
            lockWorkstationLabel.Location = new Point(7, 10);
            lockWorkstationLabel.Text = Resources.SettingsLockWorkstationLabel;

            lockWorkstationCheckBox = new CheckBox();
            lockWorkstationCheckBox.AutoSize = true;
            lockWorkstationCheckBox.Location = new Point(10, 32);
            lockWorkstationCheckBox.Text = Resources.SettingsLockWorkstationOnDisconnectCheckBox;

            Controls.Add(lockWorkstationLabel);
            Controls.Add(lockWorkstationCheckBox);
            Load += new EventHandler(SettingsFrame_Load);
        }

        /// <summary>
        /// Runs when the control is first shown, so the box reflects the config at display time
        /// rather than at construction.
        /// </summary>
        private void SettingsFrame_Load(object sender, EventArgs e)
        {
            // Subscribed after the stored value is shown, so only the user's changes are written.
            lockWorkstationCheckBox.Checked = Config.Instance.GetValue<bool>(ConfigKey.LockWorkstationOnSessionDisconnect);
            lockWorkstationCheckBox.CheckedChanged += new EventHandler(lockWorkstationCheckBox_CheckedChanged);
        }

        private void lockWorkstationCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Each toggle is written at once, and nothing on this page saves the value again.
            Config.Instance.SetValue<bool>(ConfigKey.LockWorkstationOnSessionDisconnect, lockWorkstationCheckBox.Checked);
        }
    }
}
