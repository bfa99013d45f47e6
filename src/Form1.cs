/*
 * Keeps the chosen Intel hex file in the settings and, on Program, builds a fresh AVR, starts its
 * boot loader and reads the hex file on the UI thread, then runs ProgramAndVerify on a
 * BackgroundWorker. The worker's progress reports move the bar, and on completion the buttons are
 * re-enabled and e.Result picks the message: 0 is success, 1 to 4 index a failure text shown with
 * avr.ErrorAnswer. The click handler and the worker handlers share the avr field, so it is set
 * before RunWorkerAsync.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Boot_Loader.Properties;

namespace Boot_Loader
{
    public partial class Form1 : Form
    {
        AVR avr;

        public Form1()
        {
            InitializeComponent();
            labelFile.Text = Settings.Default.LastHexFilename;
        }

        private void buttonOpen_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // Saving makes the chosen path the one the label shows at the next start.
                labelFile.Text = Settings.Default.LastHexFilename = openFileDialog1.FileName;
                Settings.Default.Save();
            }
        }

        private void buttonProgram_Click(object sender, EventArgs e)
        {
            avr = new AVR();
            // The && means the hex file is read only after the boot loader has started, and the
            // worker runs only if both succeed.
            if (avr.StartBootLoader() && avr.ReadHexFile())
            {
                // Both buttons stay disabled until the completion handler, because RunWorkerAsync
                // throws if the worker is still busy.
                buttonOpen.Enabled = buttonProgram.Enabled = false;
                progressBar1.Value = 0;
                backgroundWorker1.RunWorkerAsync();
            }
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread and so must not touch controls; the completion handler reads
            // the outcome from e.Result.
            avr.ProgramAndVerify((BackgroundWorker)sender, e);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // BackgroundWorker raises ProgressChanged on the UI thread, so the bar can be set
            // directly here.
            progressBar1.Value = e.ProgressPercentage;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Index 0 is empty because a result of 0 means success and never reaches the error
            // message.
            string[] Failed = { "", "Programming failed at a line", "Programming failed at EOF", "Verify failed at a line", "Verify failed at EOF" };

            buttonOpen.Enabled = buttonProgram.Enabled = true;
            if ((int)e.Result == 0)
            {
                // On success the bar is filled whatever the last reported percentage was.
                progressBar1.Value = progressBar1.Maximum;
                MessageBox.Show("Programming and verify successful.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // For example, a result of 3 gives "Error: Verify failed at a line!" followed by
                // the error answer on the next line.
                MessageBox.Show("Error: " + Failed[(int)e.Result] + "!\n" + avr.ErrorAnswer, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
