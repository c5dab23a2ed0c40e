/*
 * Flips the window background between white and black on a dispatcher timer, starting with white
 * at the first tick.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorviRex
{
    public partial class FlickerWindow : Window
    {
        // How often per second the background flips between black and white.
        private const double FlipsPerSecond = 10;

        private readonly DispatcherTimer timer;
        private bool white;

        public FlickerWindow()
        {
            InitializeComponent();
            // 1 / 10 gives a 100 ms interval, so a full white-and-black cycle takes 200 ms.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1 / FlipsPerSecond) };
            timer.Tick += OnTick;
            timer.Start();
        }

        /// <summary>
        /// Ticks run on the UI thread, so Background can be set directly.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            white = !white;
            Background = white ? Brushes.White : Brushes.Black;
        }
    }
}
