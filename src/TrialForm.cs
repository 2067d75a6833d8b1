/*
 * A fixed-size dialog showing the software name and the days left, with an OK button that closes
 * it with DialogResult.OK. ISTRIAL is a process-wide switch set by the caller, and ShowTrialForm
 * only reports it.
 */
using System.Windows.Forms;

namespace LicenseNS
{
    /// <summary>
    /// Zeigt in der Testversion, wie viele Tage noch bleiben.
    /// </summary>
    public class TrialForm : Form
    {
        /// <summary>
        /// wird vom aufrufenden Programm gesetzt
        /// </summary>
        public static bool ISTRIAL = false;

        public static bool ShowTrialForm()
        {
            return ISTRIAL;
        }

        public TrialForm(string softwareName)
        {
            Text = softwareName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(300, 100);

            // License.Instance must be set before the form is built, since the label text calls
            // getDaysLeft on it.
            var label = new Label
            {
                Text = softwareName + ": " + License.Instance.getDaysLeft() + " days left",
                AutoSize = true,
                Location = new System.Drawing.Point(12, 20)
            };
            var ok = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new System.Drawing.Point(112, 60)
            };
            Controls.Add(label);
            Controls.Add(ok);
            // AcceptButton lets Enter close the dialog as well.
            AcceptButton = ok;
        }
    }
}
