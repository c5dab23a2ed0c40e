using System;
using System.IO;
using System.Linq;

namespace ZentaRio.Copier
{
    public class FlashFixCopy
    {
        private readonly string sourceDir;
        private readonly string destinationDir;
        private readonly string fileName = "FlashFixGARDENIA.ocx";

        /// <summary>
        /// Null arguments fall back to the app base directory and the root of C:, so new
        /// FlashFixCopy() targets C:\FlashFixGARDENIA.ocx.
        /// </summary>
        public FlashFixCopy(string sourceDir = null, string destinationDir = null)
        {
            this.sourceDir = sourceDir ?? AppDomain.CurrentDomain.BaseDirectory;
            this.destinationDir = destinationDir ?? @"C:\";
        }

        public void Copy()
        {
            string launcherInstallAssetsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "GARDENIA Neuroscience",
                "resources",
                "backend",
                "Copier",
                "Assets");

            // Order matters: the first existing path wins, so the launcher's installed Assets copy
            // takes precedence over any next to this exe.
            var candidates = new[]
            {
                Path.Combine(launcherInstallAssetsDir, fileName),

                // If source dir itself is Assets.
                Path.Combine(sourceDir, fileName),

                // Typical build layout: <app>\Assets\FlashFixGARDENIA.ocx.
                Path.Combine(sourceDir, "Assets", fileName),

                // Typical publish/deploy layout: <app>\backend\Copier\Assets\FlashFixGARDENIA.ocx.
                Path.Combine(sourceDir, "backend", "Copier", "Assets", fileName),

                // When running from production/build output folders, walk up to repo root.
                Path.Combine(sourceDir, "..", "..", "..", "..", "..", "backend", "Copier", "Assets", fileName),

                // Runtime fallback if launched from repo root.
                Path.Combine(Directory.GetCurrentDirectory(), "backend", "Copier", "Assets", fileName)
            };

            // FirstOrDefault yields null when no candidate exists.
            string sourcePath = candidates.FirstOrDefault(File.Exists);

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new FileNotFoundException("FlashFixGARDENIA.ocx not found.", fileName);
            }

            string destinationPath = Path.Combine(destinationDir, fileName);
            // Overwrite is on; the destination root usually needs administrator rights, otherwise
            // this throws UnauthorizedAccessException.
            File.Copy(sourcePath, destinationPath, true);
        }

        public bool IsExists()
        {
            string destinationPath = Path.Combine(destinationDir, fileName);
            return File.Exists(destinationPath);
        }

        public string GetDestinationPath()
        {
            return Path.Combine(destinationDir, fileName);
        }
    }
}
