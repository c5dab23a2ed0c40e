/*
 * Covers the screen with a dimming layer and a vignette with a cut-out focus, and turns down a
 * chosen audio device, all from one level between 0 and 1. On load it creates the
 * DimmerInputWindow, which calls back through the Listener methods. The settings handlers store a
 * value and usually redraw. OnSignalReceive reads ApiReceiver's condition and moves the level by
 * dimmingSpeed. Render is the one place that turns the stored settings into visibility, opacity,
 * clip geometry and volume. On close it stops the input window's input receiving and puts back the
 * device's saved volume.
 */
using Advance_Dimmer.Server;
using AudioSwitcher.AudioApi.CoreAudio;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Advance_Dimmer
{
    /// <summary>
    /// The dimmer: a click-through window over the whole screen that DimmerInputWindow drives.
    /// The level (0 to 1) is how far the feedback has dimmed.
    /// </summary>
    public partial class DimmerWindow : Window, DimmerInputWindow.Listener
    {
        /// <summary>
        /// GWL_EXSTYLE selects the extended-style word in Get/SetWindowLong. With WS_EX_TRANSPARENT
        /// set there, mouse input goes to the windows beneath. WM_ACTIVATE is the message WndProc
        /// watches.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WM_ACTIVATE = 0x0006;

        /// <summary>
        /// These declarations read and write the style word as a 32-bit int.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// Null until Window_Loaded creates it, so WndProc and Window_Closed check it first.
        /// </summary>
        private DimmerInputWindow? inputWindow;
        /// <summary>
        /// Only OnSignalReceive changes it, clamped to 0..1; at a speed of 0.01, going from clear
        /// to fully dimmed takes 100 signals.
        /// </summary>
        private double level;
        private float dimmingSpeed = 0.01f;
        /// <summary>
        /// Scales dimmerCover's opacity: at level 0.5 and maxDimmed 0.8 the cover is 0.4 opaque. It
        /// stays 0 until OnChangeMaxDimmed.
        /// </summary>
        private float maxDimmed;
        /// <summary>
        /// screenMode 0 hides dimmerCover and 1 hides vignetteCover. focusShape 0 is a rectangle, 1
        /// an ellipse and any other value a star. vignetteMode 0 shows only the background image
        /// and 1 only the overlay.
        /// </summary>
        private int screenMode;
        private int focusShape;
        private int vignetteMode;
        /// <summary>
        /// A percentage of the screen. The default 0 lets the focus shrink to nothing at level 1.
        /// </summary>
        private int minimumFocusSize;
        private double backgroundOpacity = 1;
        private bool inverseFeedback;
        /// <summary>
        /// audioVolume is the device's volume (0 to 100) at the moment it was chosen; Render scales
        /// it and RestoreVolume puts it back.
        /// </summary>
        private CoreAudioDevice? audioDevice;
        private double audioVolume;

        public DimmerWindow()
        {
            InitializeComponent();
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            // OR-ing the flag into the current extended style keeps the other style bits.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT);
            // The hook lets WndProc see WM_ACTIVATE for this window.
            HwndSource.FromHwnd(hwnd).AddHook(WndProc);
        }

        // Activated from elsewhere (its taskbar button), the dimmer shows the input window again
        // after X hid it; not when it is activated because the input window itself hid or closed.
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The low word of wParam is the activation state, where 0 means deactivated. When the
            // window is being activated, lParam is the window that lost activation, which lets the
            // code tell the input window apart.
            if (msg == WM_ACTIVATE && (wParam.ToInt64() & 0xFFFF) != 0 && inputWindow != null
                && lParam != new WindowInteropHelper(inputWindow).Handle)
            {
                // Show is queued on the dispatcher and runs after the hook returns.
                Dispatcher.BeginInvoke(new Action(inputWindow.Show));
            }
            // Returning zero with handled left false lets normal message handling go on.
            return IntPtr.Zero;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Passing this makes the dimmer the listener. As Owner, the dimmer keeps the input
            // window above itself.
            inputWindow = new DimmerInputWindow(this) { Owner = this };
            inputWindow.Show();
            // Hands the input window the starting opacity of 1, as OnOpacityChanged does later.
            inputWindow.UpdateOpacity(backgroundOpacity);
            // The first draw happens after loading, when vignetteCover's ActualWidth and
            // ActualHeight are known.
            Render();
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            inputWindow?.StopInputReceiving();
            inputWindow?.RemoveRenderListener();
            RestoreVolume();
        }

        private void Render()
        {
            dimmerCover.Visibility = screenMode != 0 ? Visibility.Visible : Visibility.Collapsed;
            dimmerCover.Opacity = level * maxDimmed;

            vignetteCover.Visibility = screenMode != 1 ? Visibility.Visible : Visibility.Collapsed;
            // In overlay-only mode the vignette is fully opaque; otherwise it uses
            // backgroundOpacity.
            vignetteCover.Opacity = vignetteMode == 1 ? 1 : backgroundOpacity;
            vignetteBackground.Visibility = vignetteMode != 1 ? Visibility.Visible : Visibility.Collapsed;
            vignetteOverlay.Visibility = vignetteMode != 0 ? Visibility.Visible : Visibility.Collapsed;

            // The focus fills the screen at level 0 and shrinks to the minimum focus size at level 1.
            double scale = 1 - level * (1 - minimumFocusSize / 100.0);
            var screen = new Rect(0, 0, vignetteCover.ActualWidth, vignetteCover.ActualHeight);
            // For example, with minimumFocusSize 20 and level 0.5, scale is 1 − 0.5 × 0.8 = 0.6,
            // so on 1920×1080 the focus is 1152×648 at (384, 216), centred.
            var focus = new Rect(screen.Width * (1 - scale) / 2, screen.Height * (1 - scale) / 2, screen.Width * scale, screen.Height * scale);
            // Exclude cuts the focus out of the whole-screen rectangle, so the vignette shows only
            // around it.
            vignetteCover.Clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(screen), FocusGeometry(focus));

            if (audioDevice != null)
            {
                // Volume falls linearly with the level: a saved 60 gives 45 at level 0.25 and 0 at
                // level 1.
                audioDevice.Volume = audioVolume * (1 - level);
            }
        }

        private Geometry FocusGeometry(Rect focus)
        {
            if (focusShape == 0)
            {
                return new RectangleGeometry(focus);
            }
            if (focusShape == 1)
            {
                return new EllipseGeometry(focus);
            }

            // A five-pointed star: outer and inner points by turns, the first at the top.
            var points = Enumerable.Range(0, 10).Select(i =>
            {
                // i = 0 gives −90°, the top (y grows downward), and each step adds 36°. Inner
                // points sit at 0.382 of the half-size. Points are scaled to the focus box, so the
                // star stretches to its aspect.
                double angle = Math.PI * (i / 5.0 - 0.5);
                double radius = i % 2 == 0 ? 1 : 0.382;
                return new Point(focus.X + focus.Width / 2 * (1 + radius * Math.Cos(angle)),
                                 focus.Y + focus.Height / 2 * (1 + radius * Math.Sin(angle)));
            }).ToList();
            // The segments are unstroked and the figure is closed; only its filled area matters
            // for the clip.
            var segments = points.Skip(1).Select(point => (PathSegment)new LineSegment(point, false));
            return new PathGeometry(new[] { new PathFigure(points[0], segments, true) });
        }

        private void RestoreVolume()
        {
            if (audioDevice != null)
            {
                audioDevice.Volume = audioVolume;
            }
        }

        public void OnSignalReceive()
        {
            // Comparing with inverseFeedback flips the condition when inverse feedback is on.
            bool feedback = ApiReceiver.GetInstance().IsConditionMet != inverseFeedback;
            // A met condition lowers the level and otherwise raises it. For example, 0.995 + 0.01
            // is clamped to 1.
            double next = Math.Clamp(level + (feedback ? -dimmingSpeed : dimmingSpeed), 0, 1);
            // At a bound the clamp leaves the level unchanged, so no redraw or volume write
            // happens.
            if (next != level)
            {
                level = next;
                Render();
            }
        }

        public void OnInputControlClosed()
        {
            Application.Current.Shutdown();
        }

        public void OnChangeFps(int fps)
        {
            // DimmerInputWindow already paces OnSignalReceive at this rate.
        }

        public void OnChangeDimmingSpeed(float dimmingSpeed)
        {
            // Takes effect from the next signal. No redraw is needed because the level hasn't
            // changed.
            this.dimmingSpeed = dimmingSpeed;
        }

        public void OnChangeMaxDimmed(float maxDimmed)
        {
            this.maxDimmed = maxDimmed;
            Render();
        }

        public void OnAudioSourceChanged(string label, CoreAudioDevice? audioSource)
        {
            // The old device gets its volume back before it is replaced. The new device's current
            // volume becomes the baseline, and a null source ends volume control.
            RestoreVolume();
            audioDevice = audioSource;
            audioVolume = audioSource?.Volume ?? 0;
            Render();
        }

        public void OnScreenModeChanged(string mode, int index)
        {
            screenMode = index;
            Render();
        }

        public void OnFocusShapeChanged(string shape, int index)
        {
            focusShape = index;
            Render();
        }

        public void OnVignetteModeChanged(string mode, int index)
        {
            vignetteMode = index;
            Render();
        }

        public void OnColorChanged(Color color)
        {
            // Both layers share one brush. This doesn't redraw, because Render never sets fills.
            var brush = new SolidColorBrush(color);
            dimmerCover.Fill = brush;
            vignetteColor.Fill = brush;
        }

        public void OnOpacityChanged(double opacity)
        {
            backgroundOpacity = opacity;
            inputWindow?.UpdateOpacity(opacity);
            Render();
        }

        public void OnBackgroundImageSelect(string filepath)
        {
            // new Uri needs an absolute path; a relative one throws UriFormatException.
            vignetteBackground.Source = new BitmapImage(new Uri(filepath));
        }

        public void OnOverlayImageSelect(string filepath)
        {
            vignetteOverlay.Source = new BitmapImage(new Uri(filepath));
        }

        public void OnChangeMinimumFocusSize(int percentage)
        {
            // 100 keeps the focus full screen at every level, so the vignette never shows.
            minimumFocusSize = percentage;
            Render();
        }

        public void OnChangeInverseFeedback(bool isChecked)
        {
            // Like the speed, this takes effect from the next signal without a redraw.
            inverseFeedback = isChecked;
        }
    }
}
