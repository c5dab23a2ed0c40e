/*
 * Runs a two-step repair from a class that the application's startup never calls, since
 * `OnStartup` only defers to the base class. Step 1 starts an uninstaller at a fixed SysWOW64 path
 * through a hidden, elevated `cmd.exe`. Step 2 first copies an OCX file, in this unelevated
 * process, from the first candidate location that exists to the root of C:. It then registers that
 * file with the 32-bit `regsvr32` through another elevated shell. Neither step waits for its
 * process or reads an exit code, so the caller decides the order.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace FlashFixToolWpf
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }
    }

    internal static class FlashFixRunner
    {
        private const string FlashUninstaller = "C:\\Windows\\SysWOW64\\Macromed\\Flash\\FlashUtil_ActiveX.exe";
        private const string RegSvr = "C:\\Windows\\SysWOW64\\regsvr32.exe";
        /// <summary>
        /// The copy overwrites any file already at this path, and registration always targets this
        /// same path.
        /// </summary>
        private const string DestinationOcx = "C:\\FlashFixGARDENIA.ocx";

        internal static void RunStep1()
        {
            RunElevatedCommand(FlashUninstaller);
        }

        internal static void RunStep2()
        {
            // The copy runs before anything is elevated, so a missing source file throws here and
            // `regsvr32` never starts.
            CopyFlashFixOcx();
            RunElevatedCommand($"{RegSvr} \"{DestinationOcx}\"");
        }

        private static void CopyFlashFixOcx()
        {
            var exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            string launcherInstallAssetsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "GARDENIA Neuroscience",
                "resources",
                "backend",
                "Copier",
                "Assets");
            // Candidates are checked in order and the first one present wins. The order is the
            // installed Assets folder under Program Files (x86), then the exe folder, its Assets,
            // backend\Copier\Assets, five folders up, and finally the current directory.
            string sourceFile = new[]
            {
                Path.Combine(launcherInstallAssetsDir, "FlashFixGARDENIA.ocx"),
                Path.Combine(exeFolder, "FlashFixGARDENIA.ocx"),
                Path.Combine(exeFolder, "Assets", "FlashFixGARDENIA.ocx"),
                Path.Combine(exeFolder, "backend", "Copier", "Assets", "FlashFixGARDENIA.ocx"),
                Path.Combine(exeFolder, "..", "..", "..", "..", "..", "backend", "Copier", "Assets", "FlashFixGARDENIA.ocx"),
                Path.Combine(Directory.GetCurrentDirectory(), "backend", "Copier", "Assets", "FlashFixGARDENIA.ocx")
            }
            .FirstOrDefault(File.Exists);

            if (sourceFile is null)
            {
                throw new FileNotFoundException("FlashFixGARDENIA.ocx not found. Checked exe folder, Assets, and backend\\Copier\\Assets.");
            }

            File.Copy(sourceFile, DestinationOcx, overwrite: true);
        }

        private static void RunElevatedCommand(string command)
        {
            // `Verb = "runas"` only takes effect with `UseShellExecute` true. If the elevation
            // prompt is declined, `Start` throws a `Win32Exception` to the caller.
            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = "C:\\Windows\\System32",
                FileName = "C:\\Windows\\System32\\cmd.exe",
                Verb = "runas",
                Arguments = $"/c {command}",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            var process = new Process { StartInfo = startInfo };
            // `Start` returns as soon as the shell launches; the elevated command keeps running on
            // its own.
            process.Start();
        }
    }
}
