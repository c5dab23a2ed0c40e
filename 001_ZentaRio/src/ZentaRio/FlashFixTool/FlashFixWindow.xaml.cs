/*
 * Window with two buttons that drive the OCX repair. Step 1 shows a notice and starts the
 * uninstaller elevated; when that shell exits, step 2 starts by itself. Step 2 copies the OCX
 * through `FlashFixCopy` only if the file is not yet at C:\, then waits for an elevated
 * `regsvr32`. The step 2 button adds a success box, calls the response callback, and then hands
 * off to a hidden shell that kills and restarts the launcher before this process kills itself. A
 * static field holds the most recently built window, and the close handlers act on it.
 */
using ZentaRio.Copier;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ZentaRio.FlashFixTool
{
    public partial class FlashFixWindow : Window
    {
        /// <summary>
        /// `Open` supplies this callback, while the parameterless constructor passes one that
        /// ignores its argument.
        /// </summary>
        Action<string> onResponse;
        FlashFixCopy flashFixCopy;
        static FlashFixWindow _dialog;

        private FlashFixWindow(Action<string> onResponse)
        {
            InitializeComponent();
            this.onResponse = onResponse;
            // Defaults give a source of the app base directory and a destination of
            // C:\FlashFixGARDENIA.ocx.
            flashFixCopy = new FlashFixCopy();
            _dialog = this;
        }

        public static void Open(Action<string> onResponse)
        {
            _dialog = new FlashFixWindow(onResponse);
            // `ShowDialog` blocks the caller until the window closes.
            _dialog.ShowDialog();
        }

        public FlashFixWindow() : this(
            onResponse: (s) =>
            {
            })
        {

        }
        private void OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            // Cases match the buttons' `Name` values from the XAML; any other sender does nothing.
            switch (button.Name)
            {
                case "btnFixFlashStep1":
                    if (MessageBox.Show(
                            "Click OK.\n" +
                            "It will popup flash player uninstaller.\n" +
                            "Must click on uninstall.\n" +
                            "Then, click Done and run Step-2.",
                            "Note - Must Read",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information) == MessageBoxResult.OK)
                    {
                        try
                        {
                            FlashFixStep1();
                        }
                        catch (Win32Exception)
                        {
                            // The elevation prompt was declined, so nothing was started.
                        }
                    }
                    break;

                case "btnFixFlashStep2":
                    // On failure `TryFlashFixStep2` has already shown the error, so no success box
                    // or restart follows.
                    if (!TryFlashFixStep2()) break;
                    // FlashFixStep2 returns once the elevated regsvr32 call has exited, so the
                    // success box follows the registration.
                    if (MessageBox.Show("Please restart GARDENIA Neuroscience Launcher.", "Success", MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK)
                    {
                        // The callback must run now, because this branch ends by killing the
                        // process.
                        onResponse("closewindow");

                        var launcherExePath = ResolveLauncherExePath();
                        if (string.IsNullOrWhiteSpace(launcherExePath))
                        {
                            MessageBox.Show("Launcher executable not found. Please restart GARDENIA Neuroscience Launcher manually.", "Restart Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                            Close();
                            return;
                        }

                        // Each `&` runs the next command whatever the last one returned. Both
                        // launcher file names are killed with output discarded, `choice /T 1 /D Y`
                        // acts as a one-second pause, and the empty `""` stops START from taking
                        // the quoted path as a window title.
                        Process.Start(new ProcessStartInfo()
                        {
                            Arguments = "/C taskkill /F /IM \"GARDENIA Neuroscience Launcher.exe\" >nul 2>&1 & " +
                                        "taskkill /F /IM \"gardenia-neuroscience-launcher.exe\" >nul 2>&1 & " +
                                        "choice /C Y /N /D Y /T 1 >nul & " +
                                        "START \"\" \"" + launcherExePath + "\"",
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = true,
                            FileName = "cmd.exe"
                        });
                        // `Kill` ends the process at once, so no closing handlers or later code
                        // run.
                        Process.GetCurrentProcess().Kill();
                    }
                break;
            }
        }

        private void FlashFixStep1()
        {
            var process = new Process();
            string cmdFlashUninstaller = "C:\\Windows\\SysWOW64\\Macromed\\Flash\\FlashUtil_ActiveX.exe";

            process.StartInfo.UseShellExecute = true;
            process.StartInfo.WorkingDirectory = "C:\\Windows\\System32";
            process.StartInfo.FileName = "C:\\Windows\\System32\\cmd.exe";
            process.StartInfo.Verb = "runas";
            process.StartInfo.Arguments = "/c " + cmdFlashUninstaller;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Without this, `Exited` is never raised and step 2 would not follow the uninstaller.
            process.EnableRaisingEvents = true;
            process.Exited += OnFlashUninstallerExited;
            process.Start();
        }

        private void OnFlashUninstallerExited(object sender, EventArgs e)
        {
            // Continue with Step 2 after the uninstaller closes.
            TryFlashFixStep2();
        }

        /// <summary>
        /// Runs Step 2 and shows why it failed rather than letting the exception end the app: the
        /// elevation prompt was declined, or the OCX could not be written without administrator rights.
        /// </summary>
        private bool TryFlashFixStep2()
        {
            // Only `Win32Exception` and `UnauthorizedAccessException` are caught. A
            // `FileNotFoundException` from a missing source OCX reaches the caller.
            try
            {
                FlashFixStep2();
                return true;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(ex.Message, "Step-2 failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void FlashFixStep2()
        {
            // Copying runs unelevated, so writing to C:\ can throw `UnauthorizedAccessException`.
            CopyFlashFixOcx();

            var processInfo = new ProcessStartInfo();
            string destinationOcxPath = flashFixCopy.GetDestinationPath();
            string cmdRegisterOcx = "C:\\Windows\\SysWOW64\\regsvr32.exe \"" + destinationOcxPath + "\"";

            processInfo.UseShellExecute = true;
            processInfo.WorkingDirectory = "C:\\Windows\\System32";
            processInfo.FileName = "C:\\Windows\\System32\\cmd.exe";
            processInfo.Verb = "runas";
            processInfo.Arguments = "/c " + cmdRegisterOcx;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // `Start` can return null when no new process was started, and then there is nothing
            // to wait for. Otherwise the calling thread blocks until the elevated registration
            // exits.
            Process.Start(processInfo)?.WaitForExit();
        }

        private void CopyFlashFixOcx()
        {
            // An existing destination file is kept as is, even if it differs from the source.
            if (flashFixCopy.IsExists() == false)
            {
                flashFixCopy.Copy();
            }
        }

        private void CloseMe()
        {
            _dialog?.Close();
        }

        private void BtnCloseDialog(object sender, RoutedEventArgs e)
        {
            // This closes the window held in the static field, which is the last one built.
            if (_dialog != null)
                _dialog.Close();
        }

        private string ResolveLauncherExePath()
        {
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "GARDENIA Neuroscience");
            var candidates = new[]
            {
                Path.Combine(installDir, "GARDENIA Neuroscience Launcher.exe"),
                Path.Combine(installDir, "gardenia-neuroscience-launcher.exe")
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // An empty string, not null, means neither file exists; the caller tests with
            // `IsNullOrWhiteSpace`.
            return string.Empty;
        }
    }
}
