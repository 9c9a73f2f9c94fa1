/*
 * Modal progress dialog that advances one step per second for sec seconds and then closes itself
 * with a true result; closing it earlier gives false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// Interaction logic for FindMeDialog.xaml
    /// </summary>
    public partial class FindMeDialog : Window
    {
        DispatcherTimer pgTimer = new System.Windows.Threading.DispatcherTimer();

        public FindMeDialog(int sec)
        {
            InitializeComponent();

            Prog_Bar.Minimum = 0;
            Prog_Bar.Maximum = sec;

            pgTimer.Tick += On_Progress_Timer;
            pgTimer.Interval = new TimeSpan(days:0,hours:0, minutes:0, seconds:1);
            pgTimer.Start();
        }

        /// <summary>
        /// With sec 3 the value reaches 3 on the third tick, and the fourth tick closes the dialog
        /// about four seconds in.
        /// </summary>
        void On_Progress_Timer(object sender, EventArgs e)
        {
            if (Prog_Bar.Value >= Prog_Bar.Maximum)
            {
                pgTimer.Stop();
                // Setting DialogResult closes the window and works only when it was opened with
                // ShowDialog.
                this.DialogResult = true;
            }

            Prog_Bar.Value += 1;
        }

        private void On_Window_Closing(object sender, CancelEventArgs e)
        {
            pgTimer.Stop();
            if (this.DialogResult != true)
                this.DialogResult = false;       //when windows closed by user
        }
    }
}
