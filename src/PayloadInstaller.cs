using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GardeVel.Silhouette2027CN.Installer
{
    internal static class PayloadInstaller
    {
        private const string Prefix = "Payload/";

        /// <summary>
        /// Writes each embedded file under Payload/ into the target folder at the same relative
        /// path, making folders as needed, and reports 0 to 100 by files done.
        /// </summary>
        public static void Install(string targetPath, Action<int> progress)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var names = assembly.GetManifestResourceNames().Where(name => name.Replace('\\', '/').StartsWith(Prefix, StringComparison.Ordinal)).ToArray();
            progress(0);
            for (var index = 0; index < names.Length; index++)
            {
                var relative = names[index].Replace('\\', '/').Substring(Prefix.Length).Split('/');
                var path = Path.Combine(targetPath, Path.Combine(relative));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var source = assembly.GetManifestResourceStream(names[index]))
                using (var target = File.Create(path))
                {
                    source.CopyTo(target);
                }
                progress((index + 1) * 100 / names.Length);
            }
            progress(100);
        }
    }
}
