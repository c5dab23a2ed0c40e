/*
 * Gates WPF startup on the "dorvirex" license check and shuts the application down when it fails.
 */
using Microsoft.Win32;
using System.Windows;
using Shared;

namespace DorviRex
{
    public partial class App : Application
    {
         protected override void OnStartup(StartupEventArgs e)
         {
             base.OnStartup(e); // <--- ensure WPF startup logic runs first

             if (!LicenseChecker.IsLicensed("dorvirex"))
             {
                 LicenseChecker.ShowLicenseError("DorviRex");
                 // Clearing StartupUri means no startup window is loaded after this method
                 // returns.
                 StartupUri = null;
                 Shutdown();
                 return;
             }
         }
    }
}
