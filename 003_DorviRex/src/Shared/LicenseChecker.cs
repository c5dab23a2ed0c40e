/*
 * Decides whether a game is licensed by asking a launcher process that listens on the local
 * machine over HTTP, with a JSON license file in the user's application data folder as a fallback.
 * IsLicensed first probes a health endpoint, and if that fails the answer is false. Otherwise it
 * queries the check endpoint with the game id and reads IsLicensed from the JSON reply. The file
 * route maps game ids to GameLicenseData and returns IsPurchased. Errors are logged to the
 * console, some are shown in message boxes, and the result is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Shared
{
    /// <summary>
    /// One game's entry in the license file, stored under its game id in the surrounding JSON
    /// object. The code here reads only IsPurchased.
    /// </summary>
    public class GameLicenseData
    {
        public bool IsPurchased { get; set; }
        public string Email { get; set; }
        public int TrialRemains { get; set; }
        public string LastTrialDate { get; set; }
    }

    /// <summary>
    /// Shape of the launcher's check reply. Property names match case-insensitively, so camelCase
    /// JSON keys bind. Only IsLicensed decides the result.
    /// </summary>
    public class LicenseApiResponse
    {
        public bool Success { get; set; }
        public bool IsLicensed { get; set; }
        public string Message { get; set; }
    }

    public class LicenseChecker
    {
        private const string LICENSE_FILE = "license-data.json";
        private const string LAUNCHER_API_URL = "http://localhost:3000/api/check-license";

        /// <summary>
        /// Any non-success status, timeout or connection error yields false, so an absent launcher
        /// reads as not running instead of throwing.
        /// </summary>
        private static async Task<bool> IsLauncherRunning()
        {
            try
            {
                using var client = new HttpClient();
                // The two-second limit bounds how long startup can block while the caller waits on
                // this task.
                client.Timeout = TimeSpan.FromSeconds(2);
                var response = await client.GetAsync("http://localhost:3000/health");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A non-success status, an unparsable body, a missing IsLicensed field or a JSON null body
        /// all give false.
        /// </summary>
        private static async Task<bool> CheckLicenseViaApi(string gameId)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(3);
                
                var response = await client.GetAsync($"{LAUNCHER_API_URL}?gameId={gameId}");
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
                
                var json = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = JsonSerializer.Deserialize<LicenseApiResponse>(json, options);
                
                // A body of literal null deserializes to null, and the null-conditional turns that
                // into false.
                return result?.IsLicensed ?? false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking license via API: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Returns the first candidate path that exists. When none exists it still returns a
        /// candidate, so callers have a location to report.
        /// </summary>
        private static string GetLicenseFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            
            // Check multiple possible locations
            string[] possiblePaths = {
                Path.Combine(appData, "neuroscience-launcher-electron", LICENSE_FILE),
                Path.Combine(appData, "neuroscience-launcher-electron", LICENSE_FILE),
                Path.Combine(appData, "neuroscience-launcher", LICENSE_FILE)
            };
            
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    Console.WriteLine($"Found license file at: {path}");
                    return path;
                }
            }
            
            Console.WriteLine($"License file not found in any location. Using default path.");
            return possiblePaths[1]; // Return the electron version as default
        }

        /// <summary>
        /// Blocks the calling thread on the async checks. Returns true only when the launcher is
        /// reachable and its API reports the game as licensed, or when the file fallback finds
        /// IsPurchased set.
        /// </summary>
        public static bool IsLicensed(string gameId)
        {
            try
            {
                // Task.Run moves the async work off the caller's synchronization context, so
                // blocking on Result from the WPF UI thread does not wait on a continuation that
                // needs that same thread.
                var isRunning = Task.Run(async () => await IsLauncherRunning()).Result;
                if (!isRunning)
                {
                    Console.WriteLine("Neuroscience Launcher is not running");
                    return false;
                }

                try
                {
                    // Result wraps a faulted task's exception in an AggregateException, which is
                    // caught below.
                    var result = Task.Run(async () => await CheckLicenseViaApi(gameId)).Result;
                    Console.WriteLine($"License check via API for {gameId}: {result}");
                    return result;
                }
                catch (Exception apiEx)
                {
                    // Critical: API failed but launcher is running - show clear error
                    Console.WriteLine($"API check failed: {apiEx.Message}");
                    MessageBox.Show(
                        $"Failed to verify license through Launcher API.\n\nError: {apiEx.Message}\n\nPlease make sure Neuroscience Launcher is running properly.",
                        "License Check Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    
                    // Fallback: Try reading local file as last resort
                    Console.WriteLine("Attempting fallback to local file check...");
                    // MessageBox.Show blocks, so the file fallback starts only after the user
                    // dismisses the dialog above.
                    return CheckLicenseFromFile(gameId);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Critical error in license check: {ex.Message}");
                MessageBox.Show(
                    $"An unexpected error occurred while checking license.\n\nError: {ex.Message}\n\nPlease contact support if this issue persists.",
                    "License Check Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return false;
            }
        }

        /// <summary>
        /// Expects a JSON object keyed by game id. For example, {"dorvirex": {"isPurchased": true}}
        /// yields true for "dorvirex", and a game id absent from the object yields false.
        /// </summary>
        private static bool CheckLicenseFromFile(string gameId)
        {
            try
            {
                string licensePath = GetLicenseFilePath();
                
                // GetLicenseFilePath can return a path that does not exist, so existence is
                // checked again before reading.
                if (!File.Exists(licensePath))
                {
                    Console.WriteLine($"License file not found: {licensePath}");
                    MessageBox.Show(
                        $"License file not found.\n\nExpected location: {licensePath}\n\nPlease activate a license through the Neuroscience Launcher.",
                        "License File Missing",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return false;
                }

                string jsonContent = File.ReadAllText(licensePath);
                
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var licenseData = JsonSerializer.Deserialize<Dictionary<string, GameLicenseData>>(jsonContent, options);

                // A document holding only JSON null deserializes to a null dictionary, which this
                // check covers.
                if (licenseData != null && licenseData.ContainsKey(gameId))
                {
                    var gameLicense = licenseData[gameId];
                    Console.WriteLine($"License check for {gameId}: isPurchased = {gameLicense.IsPurchased}");
                    return gameLicense.IsPurchased;
                }

                Console.WriteLine($"No license data found for game: {gameId}");
                return false;
            }
            catch (JsonException jex)
            {
                // Malformed JSON, or JSON whose shape does not map to the dictionary, is reported
                // here before the general catch.
                Console.WriteLine($"Invalid license file format: {jex.Message}");
                MessageBox.Show(
                    $"License file is corrupted or invalid.\n\nError: {jex.Message}\n\nPlease reinstall or reactivate your license through the Neuroscience Launcher.",
                    "Invalid License File",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading license file: {ex.Message}");
                MessageBox.Show(
                    $"Failed to read license file.\n\nError: {ex.Message}\n\nPlease contact support if this issue persists.",
                    "License File Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return false;
            }
        }

        /// <summary>
        /// Re-probes the launcher to choose the message, which tells a closed launcher apart from a
        /// missing license. This costs another health request of up to two seconds.
        /// </summary>
        public static void ShowLicenseError(string appName)
        {
            var isRunning = Task.Run(async () => await IsLauncherRunning()).Result;
            if (!isRunning)
            {
                MessageBox.Show(
                    $"{appName} requires Neuroscience Launcher to be running.\n\nPlease open Neuroscience Launcher first and try again.",
                    "Launcher Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            MessageBox.Show(
                $"No valid license found for {appName}.\n\nPlease purchase or activate a license through the Neuroscience Launcher.",
                "License Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
        }
    }
}
