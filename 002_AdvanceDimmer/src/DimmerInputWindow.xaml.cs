/*
 * Holds a settings window for a screen dimmer and vignette overlay, and forwards every control
 * change through the nested Listener interface to its owner. The constructor fills the combo box
 * lists from static arrays and server settings, restores saved values, and starts polling: by
 * default each WPF render frame calls ApiReceiver.Update and then listener.OnSignalReceive. When
 * Button_Click applies a positive rate, Update swaps that per-frame polling for a background loop
 * paced by fps. The fields IsDefault, fps and ts carry that state between the click, the render
 * handler and the loop.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Advance_Dimmer
{
    public partial class DimmerInputWindow : Window
    {

       /// <summary>
       /// Each ObservableCollection backs one combo box and each Selected property holds that box's
       /// current item; the window sets itself as DataContext so the XAML can bind to them.
       /// </summary>
       public ObservableCollection<ComboBoxItem> cbInputs { get; set; }
       public ComboBoxItem SelectedInput { get; set; } 
       public ObservableCollection<ComboBoxItem> cbConditions { get; set; }
       public ComboBoxItem SelectedCondition { get; set; } 
       public ObservableCollection<ComboBoxItem>cbAudioSources { get; set; }
       public ComboBoxItem SelectedAudioSource { get; set; }
       public ObservableCollection<ComboBoxItem>cbScreenModes { get; set; }
       public ComboBoxItem SelectedScreenMode { get; set; } 
       public ObservableCollection<ComboBoxItem>cbFocusShapes { get; set; }
       public ComboBoxItem SelectedFocusShape { get; set; } 
       public ObservableCollection<ComboBoxItem>cbVignetteModes { get; set; }
       public ComboBoxItem SelectedVignetteMode { get; set; }


        /// <summary>
        /// An item's position in these arrays is stored as its DataContext string and sent to the
        /// listener as the index, so reordering an array changes the indices the listener receives.
        /// </summary>
        public static string[] ScreenModes = {"Vignette", "Dimmer" , "Dimmer with Vignette"};
        public static string[] FocusShapes = { "Rectangle", "Ellipse", "Star" };
        public static string[] VignetteModes = { "Framed Focus", "Isolated Focus", "Dynamic Overlay" };
        
        /// <summary>
        /// Receives every change made in this window; it is assigned before InitializeComponent, so
        /// value-change events raised while the XAML loads already reach it.
        /// </summary>
        public Listener listener;
        /// <summary>
        /// A value of -1 means no custom rate has been applied.
        /// </summary>
        private int fps = -1;
        /// <summary>
        /// True while polling follows the render loop; false once a positive rate has been applied
        /// and the timed background loop takes over.
        /// </summary>
        private bool IsDefault = true;
        public DimmerInputWindow(Listener listener)
        {
            this.listener = listener;
            InitializeComponent();
            // Update runs while IsDefault is true and ts is null, so it returns at once and leaves
            // per-frame polling to the subscription below.
            this.DataContext = this;
            Update();
            CompositionTarget.Rendering += OnRenderUpdate;
            // Tells the listener at startup that no custom rate is set.
            listener.OnChangeFps(fps);
            cbConditions = new ObservableCollection<ComboBoxItem>();
            cbInputs = new ObservableCollection<ComboBoxItem>();
            cbAudioSources = new ObservableCollection<ComboBoxItem>();
            cbScreenModes = new ObservableCollection<ComboBoxItem>();
            cbFocusShapes = new ObservableCollection<ComboBoxItem>();
            cbVignetteModes = new ObservableCollection<ComboBoxItem>();


            foreach (string s in Server.SettingsVariables.conditions)
            {
                cbConditions.Add(new ComboBoxItem() { Content = s });
            }

            foreach(string s in Server.SettingsVariables.inputs)
            {
                cbInputs.Add(new ComboBoxItem() { Content = s });
            }

            for (int i = 0; i < ScreenModes.Length; i++)
            {
                cbScreenModes.Add(new ComboBoxItem()
                {
                    Content = ScreenModes[i],
                    DataContext = i.ToString()
                });
            }

            for (int i = 0; i < FocusShapes.Length; i++)
            {
                cbFocusShapes.Add(new ComboBoxItem()
                {
                    Content = FocusShapes[i],
                    DataContext = i.ToString()
                });
            }

            for (int i = 0; i < VignetteModes.Length; i++)
            {
                cbVignetteModes.Add(new ComboBoxItem()
                {
                    Content = VignetteModes[i],
                    DataContext = i.ToString()
                });
            }



            // Saved indices are used directly, so they must fall inside the lists built from the
            // server settings or the indexer throws.
            SelectedInput = cbInputs[Properties.Settings.Default.InputIndex];
            SelectedCondition = cbConditions[Properties.Settings.Default.ConditionIndex];
            textThresholdValue.Text = Properties.Settings.Default.ThresholdValue.ToString() ?? "";
            // The three mode boxes always start at their first entry rather than a saved value.
            SelectedScreenMode = cbScreenModes[0];
            SelectedFocusShape = cbFocusShapes[0];
            SelectedVignetteMode = cbVignetteModes[0];
            // Setting the slider raises sliderMinimumFocusSize_ValueChanged when the value
            // changes, which passes the saved percentage to the listener.
            sliderMinimumFocusSize.Value = Properties.Settings.Default.dimmerMinScalePercentage;



            loadAudioSources();
        }



        /// <summary>
        /// Rebuilds the audio source list each time it is called; the refresh button uses it too.
        /// </summary>
        public void loadAudioSources()
        {
            cbAudioSources.Clear();
            var controller = new CoreAudioController();
            var playbackDevices = controller.GetPlaybackDevices().ToList();
            
            foreach(CoreAudioDevice device in  playbackDevices)
            {
                // The label is the device state and full name joined by " - ", and the device
                // itself rides in DataContext so the selection handler can hand it to the
                // listener.
                cbAudioSources.Add(new ComboBoxItem() { Content = device.State+ " - "+device.FullName, DataContext = device });
            }

            // With no playback devices, SelectedAudioSource keeps whatever it held before the list
            // was cleared.
            if(cbAudioSources.Count > 0)
            {

                SelectedAudioSource=cbAudioSources[0];
            }

        }

        /// <summary>
        /// Needs SelectedAudioSource to be set, and yields null when its DataContext is not a
        /// CoreAudioDevice.
        /// </summary>
        public CoreAudioDevice ? getSelectedAudioDevice()
        {
            return (SelectedAudioSource.DataContext as CoreAudioDevice);
        }



        private int renderCount = 0;
        /// <summary>
        /// Runs once per rendered frame on the UI thread; once a custom rate is active it
        /// unsubscribes itself on the next frame, so the timed loop becomes the only poller.
        /// </summary>
        private void OnRenderUpdate(object? sender, EventArgs e)
        {

            if (!IsDefault)
            {
                CompositionTarget.Rendering -= OnRenderUpdate;
                return;
            }
            Dispatcher.Invoke(() =>
            {
                Server.ApiReceiver.GetInstance().Update();
                listener.OnSignalReceive();
            });
            renderCount++;

            
        }


        /// <summary>
        /// Owns the timed polling task; non-null means such a task has been started and not yet
        /// replaced by a return to the default rate.
        /// </summary>
        CancellationTokenSource ts;
        /// <summary>
        /// Chooses the polling mode from IsDefault, so Button_Click must set IsDefault and fps
        /// before this runs.
        /// </summary>
        private void Update()
        {

            if (IsDefault)
            {
                if (ts != null)
                {
                    // Back to the default rate: stop the timed task and poll on each frame again.
                    StopInputReceiving();
                    ts = null;
                    CompositionTarget.Rendering += OnRenderUpdate;
                }
                return;
            }

            int count = 0;
            // fps is positive here because Button_Click clears IsDefault only for a positive rate;
            // for example 30 fps gives 1000 / 30 = 33 ms, and any rate above 1000 gives 0 ms.
            int sleepMills = 1000 / fps;
            // Cancels any earlier loop before a new token source replaces it, so only one timed
            // loop keeps going.
            StopInputReceiving();
            ts = new CancellationTokenSource();
            CancellationToken ct = ts.Token;
            // Passing the token means the task is skipped if cancelled before it starts; once
            // running, the do-while completes at least one pass and checks cancellation only after
            // each pass.
            Task.Factory.StartNew(() => {
                
                do
                {
                    // The pause applies only while a custom rate is set; each pass then waits for
                    // the UI thread, so one cycle lasts the sleep plus the UI work.
                    if (!IsDefault)
                    {

                        System.Threading.Thread.Sleep(sleepMills);

                    }

                    
                    Dispatcher.Invoke(() =>
                    {
                        Server.ApiReceiver.GetInstance().Update();
                        listener.OnSignalReceive();
                    });

                    count++;

                } while (!ct.IsCancellationRequested);
                Console.WriteLine("task canceled");
            }, ct);
        }




        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }






        /// <summary>
        /// Applies the typed rate and threshold; parsing happens now, while the actual switch
        /// happens one second later on the UI thread.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            IsDefault =false;
            float threshold = 0;
            try
            {
                // int.Parse throws on empty text or a number too large for an int, and the catch
                // below then falls back to the default rate.
                fps = int.Parse(textBoxFps.Text);
                // A rate of zero keeps the default, as an empty field does.
                IsDefault = fps <= 0;
            }
            catch (Exception)
            {
                fps = -1;
                IsDefault = true;
            }

            try
            {
                threshold = float.Parse(textThresholdValue.Text);
            }
            catch
            {
                // An unparsable threshold falls back to the saved value, and the box is rewritten
                // to show the value actually used.
                threshold = Properties.Settings.Default.ThresholdValue;
                textThresholdValue.Text = threshold.ToString() ?? "";
            }

            textUpdating.Text = "Updating ...";
            // The continuation runs on a thread-pool thread, so all window and listener work is
            // marshalled back with Dispatcher.Invoke, using the fps and threshold captured above.
            Task.Delay(1000).ContinueWith(_ => {
                this.Dispatcher.Invoke(() =>
                {
                    // On the UI thread, so two quick applies can't both replace the token source.
                    Update();
                    // IndexOf returns -1 if the selected item is not in its list, for example when
                    // nothing is selected.
                    Server.ApiReceiver.GetInstance().UpdateValues(threshold, cbInputs.IndexOf(SelectedInput) , cbConditions.IndexOf(SelectedCondition));

                    // The listener hears of a new rate only when it is positive; returning to the
                    // default rate sends no call.
                    if (fps > 0)
                    {

                        this.textUpdating.Text = "Updated and Running at " + fps + " Hz";
                        listener.OnChangeFps(fps);
                    }
                    else
                    {
                        this.textUpdating.Text = "Updated!";
                    }
                });
            }
            );
        }




        /// <summary>
        /// Takes an opacity from 0 to 1 and shows it on the 0 to 255 slider; for example 0.5
        /// becomes 127.5 and the label reads "(127)". A changed slider value raises
        /// sliderOpacity_ValueChanged, which sends the value back to the listener.
        /// </summary>
        public void UpdateOpacity(double value)
        {
            double newValue = value * 255;
            sliderOpacity.Value = newValue;
            textOpacity.Text = "(" + (int)newValue + ")";
        }

        /// <summary>
        /// Only signals cancellation and leaves ts set; the loop ends after its current pass.
        /// </summary>
        public void StopInputReceiving()
        {
            if (ts != null)
            {
                ts.Cancel();
            }
        }

        /// <summary>
        /// Stops per-frame polling for a caller that owns this window, independent of IsDefault.
        /// </summary>
        public void RemoveRenderListener()
        {
            CompositionTarget.Rendering -= OnRenderUpdate;
        }


        /// <summary>
        /// Raised only when the window really closes, not when Button_Close hides it.
        /// </summary>
        private void On_Closed(object? sender, EventArgs e)
        {
            listener.OnInputControlClosed();
        }


        /// <summary>
        /// Hides instead of closing, so polling and the listener keep running and the window can be
        /// shown again.
        /// </summary>
        private void Button_Close(object sender, RoutedEventArgs e)
        {
            this.textUpdating.Text = "";
            this.Hide();

        }



        /// <summary>
        /// Marks any typed text with a non-digit as handled, which blocks it; only digits reach the
        /// rate box.
        /// </summary>
        private void IntegerValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);

        }
        /// <summary>
        /// Lets through digits, '.', '+' and '-' in any order, so text like "1-2" can still be
        /// typed; Button_Click then falls back to the saved threshold.
        /// </summary>
        private void FloatValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9.+-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Turns the percentage slider into a fraction for the listener; for example 40 becomes
        /// 0.4.
        /// </summary>
        private void sliderMaxDimmed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            if (listener != null)
            {
                float value = (float)e.NewValue;
                listener.OnChangeMaxDimmed(value / 100);
                textMaxDimmed.Text = "Max Dimmed (" + (int)value + "%)";
            }
        }

        private void sliderDimmingSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (listener != null)
            {
                int value = (int)e.NewValue;
                // Step 4 maps to 0.01; above it each step adds 0.01 (6 gives 0.03), below it each
                // step takes 0.003 (2 gives 0.004).
                listener.OnChangeDimmingSpeed(value >= 4 ? 0.01f + ((value - 4)) * 0.01f : 0.01f - ((4 - value)) * 0.003f);
                this.textDimmingSpeed.Text = "Speed (" + value + "x)";
            }
        }




        /// <summary>
        /// Sends the label and the device stored in the item's DataContext; marking the event
        /// handled stops it from bubbling to parent elements.
        /// </summary>
        private void cbAudioSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listener != null && SelectedAudioSource != null)
            {

                listener.OnAudioSourceChanged(SelectedAudioSource.Content.ToString(), SelectedAudioSource.DataContext as CoreAudioDevice);
            }
            e.Handled = true;
        }


        /// <summary>
        /// Refreshes which panels are visible before telling the listener, parsing the index back
        /// from the string stored in DataContext.
        /// </summary>
        private void cbScreenModes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listener != null && SelectedScreenMode != null)
            {
                UpdateControlsUi();
                listener.OnScreenModeChanged(SelectedScreenMode.Content.ToString(), int.Parse(SelectedScreenMode.DataContext.ToString()));
            }
            e.Handled = true;
        }
        private void cbVignetteModes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listener != null && SelectedVignetteMode != null)
            {
                UpdateControlsUi();
                listener.OnVignetteModeChanged(SelectedVignetteMode.Content.ToString(), int.Parse(SelectedVignetteMode.DataContext.ToString()));
            }
            e.Handled = true;
        }


        /// <summary>
        /// Needs both the vignette and screen mode selections to be set. Matching by substring
        /// means "Dimmer with Vignette" satisfies both checks and shows the dimmer and vignette
        /// panels together.
        /// </summary>
        void UpdateControlsUi()
        {
            string vignette_mode = SelectedVignetteMode.Content.ToString();
            string screen_mode = SelectedScreenMode.Content.ToString();

            if (screen_mode.Contains("Dimmer"))
            {

                this.stackpanelDimmerSettings.Visibility = Visibility.Visible;
            }
            else
            {
                this.stackpanelDimmerSettings.Visibility = Visibility.Collapsed;
            }


            // Background opacity starts visible on each call, and only Isolated Focus hides it
            // again below.
            this.stackpanelBackgroundOpacity.Visibility = Visibility.Visible;
            if (screen_mode.Contains("Vignette"))
            {

                this.stackpanelVignetteMode.Visibility = Visibility.Visible;
                this.stackpanelMinimumFocusSize.Visibility = Visibility.Visible;



                // Framed Focus shows the focus shape and background image panels and leaves the
                // overlay panels collapsed through the else branch further down.
                if (vignette_mode.Contains("Framed Focus"))
                {
                    this.stackpanelFocusShape.Visibility = Visibility.Visible;
                    this.stackpanelBgImageUpload.Visibility = Visibility.Visible;
                }
                else
                {
                    this.stackpanelFocusShape.Visibility = Visibility.Collapsed;
                }


               
                



                if (vignette_mode.Contains("Isolated Focus") || vignette_mode.Contains("Dynamic Overlay"))
                {

                    this.stackpanelOverlayImageUpload.Visibility = Visibility.Visible;
                    this.stackpanelOverlayGallery.Visibility = Visibility.Visible;

                    // Isolated Focus hides the background image and its opacity; Dynamic Overlay
                    // shows both next to the overlay panels.
                    if (vignette_mode.Contains("Isolated Focus"))
                    {

                        this.stackpanelBgImageUpload.Visibility = Visibility.Collapsed;
                        this.stackpanelBackgroundOpacity.Visibility = Visibility.Collapsed;
                    }
                    else
                    {

                        this.stackpanelBgImageUpload.Visibility = Visibility.Visible;
                        this.stackpanelBackgroundOpacity.Visibility = Visibility.Visible;
                    }
                }
                else
                {

                    this.stackpanelOverlayImageUpload.Visibility = Visibility.Collapsed;
                    this.stackpanelOverlayGallery.Visibility = Visibility.Collapsed;
                }

            }
            else
            {

                // Without a vignette, the background image panel keeps whatever visibility it had
                // before.
                this.stackpanelVignetteMode.Visibility = Visibility.Collapsed;
                this.stackpanelFocusShape.Visibility = Visibility.Collapsed;
                this.stackpanelMinimumFocusSize.Visibility = Visibility.Collapsed;
                this.stackpanelOverlayImageUpload.Visibility = Visibility.Collapsed;
                this.stackpanelOverlayGallery.Visibility = Visibility.Collapsed;
            }


        }


        /// <summary>
        /// The shape index is the item's position in FocusShapes, parsed back from its DataContext.
        /// </summary>
        private void cbFocusShapes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listener != null && SelectedFocusShape != null)
            {
                listener.OnFocusShapeChanged(SelectedFocusShape.Content.ToString(), int.Parse(SelectedFocusShape.DataContext.ToString()));
            }
            e.Handled = true;
        }



        /// <summary>
        /// Shared by both image buttons; the button's Name decides whether the file goes to the
        /// background or the overlay handler, and any other name does nothing.
        /// </summary>
        private void Button_BrowseImage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {

                var name = button.Name;

                // Open a file dialog to select an image file
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif";
                openFileDialog.Title = "Select an Image";

                string? FilePath = null;
                string? FileName = null;
                // Show the dialog and check if the user selected a file
                if (openFileDialog.ShowDialog() == true)
                {
                    FilePath = openFileDialog.FileName;
                    FileName = Path.GetFileName(FilePath);

                  
                }
                // Check if the file path is set
                if (FilePath is null)
                    return;

               

                // Cancelling the dialog returned earlier, so both targets get a real path; the
                // button then shows only the file name.
                if (name == "buttonChooseBackgroundImage")
                {
                    listener.OnBackgroundImageSelect(FilePath);
                    this.buttonChooseBackgroundImage.Content = FileName;
                }
                else if (name == "buttonChooseOverlayImage")
                {
                    listener.OnOverlayImageSelect(FilePath);
                    this.buttonChooseOverlayImage.Content = FileName;
                }


            }

        }
        private void Button_Refresh_AudioSources(object sender, RoutedEventArgs e)
        {
            loadAudioSources();

        }

        
        /// <summary>
        /// Turns the 0 to 255 slider back into a 0 to 1 opacity, the inverse of UpdateOpacity.
        /// </summary>
        private void sliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            if (listener != null)
            {
                double value = e.NewValue / 255;
                listener.OnOpacityChanged(value);

            }
        }

        /// <summary>
        /// The slider value is cut to a whole percentage before it is shown and sent.
        /// </summary>
        private void sliderMinimumFocusSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            if (listener != null)
            {
                int value = (int)e.NewValue;
                textMinimumFocusSize.Text = "Minimum Focus Size (" + value + "%)";
                listener.OnChangeMinimumFocusSize(value);

            }
        }

        
        /// <summary>
        /// The chosen path is used as both a preview and the overlay image; RelativeOrAbsolute
        /// accepts either form of path.
        /// </summary>
        private void PickImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Open the modal window for image selection
            var selectImageWindow = new SelectImageWindow();
            if (selectImageWindow.ShowDialog() == true)
            {
                // Get the selected image's path
                string imagePath = selectImageWindow.SelectedImagePath;

                // Set the image source to the selected image
                SelectedImage.Source = new BitmapImage(new Uri(imagePath, UriKind.RelativeOrAbsolute));
                listener.OnOverlayImageSelect(imagePath);
            }
        }

        private void CheckBox_Click_InverseFeedback(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                // A three-state box can report null, which is treated as unchecked.
                var isChecked = checkbox.IsChecked ?? false;    
                // Handle the checkbox state change here
                if (listener != null)
                {
                    listener.OnChangeInverseFeedback(isChecked);
                }
            }
        }


        /// <summary>
        /// The owner implements this to receive the window's polling ticks, settings and image
        /// choices; the window has no other way to report changes.
        /// </summary>
        public interface Listener
        {
            void OnInputControlClosed();
            void OnSignalReceive();
            void OnChangeFps(int fps);
            void OnChangeDimmingSpeed( float dimmingSpeed );
            void OnChangeMaxDimmed(float maxDimmed);
            void OnAudioSourceChanged( string label, CoreAudioDevice ? audioSource);
            void OnScreenModeChanged(string mode, int index);
            void OnFocusShapeChanged(string shape, int index);
            void OnVignetteModeChanged(string mode, int index);
            void OnColorChanged(Color color);
            void OnOpacityChanged(double opacity);

            void OnBackgroundImageSelect(string filepath);
            void OnOverlayImageSelect(string filepath);

            void OnChangeMinimumFocusSize(int percentage);
            void OnChangeInverseFeedback(bool isChecked);

        }
    }
}
