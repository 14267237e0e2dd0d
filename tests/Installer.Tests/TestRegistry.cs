using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share one file registry and one window system, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardeVel.Silhouette2027CN.Installer.Tests
{
    internal static class TestRegistry
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        static TestRegistry()
        {
            // Mono reads the folder of its file registry once, when the first key is opened.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        /// <summary>Leaves no uninstall record.</summary>
        public static void Clear()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
        }

        /// <summary>
        /// Makes a folder holding the three files that TryValidate looks for and, unless version
        /// is null, an uninstall record for it with that version.
        /// </summary>
        public static string Target(string version)
        {
            var folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "resources", "python"));
            foreach (var file in new[] { "Silhouette.exe", Path.Combine("resources", "nodes.yaml"), Path.Combine("resources", "python", "python.exe") })
                File.WriteAllText(Path.Combine(folder, file), "");
            if (version == null) return folder;
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + @"\Silhouette " + Path.GetFileName(folder)))
            {
                key.SetValue("InstallLocation", folder + "/");
                key.SetValue("DisplayVersion", version);
            }
            return folder;
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
