using System;

namespace GardeVel.Silhouette2027CN.Installer
{
    internal static class SilentInstaller
    {
        public const int Installed = 0;
        public const int BadTarget = 2;
        public const int LicenseRefused = 3;
        public const int InstallFailed = 4;

        /// <summary>
        /// Checks the target folder, then the licence, then installs; returns the exit code and
        /// writes the reason for any other outcome to standard error.
        /// </summary>
        public static int Run(InstallerOptions options)
        {
            string message;
            if (!SilhouetteTarget.TryValidate(options.SilhouettePath, out message))
            {
                Console.Error.WriteLine(message);
                return BadTarget;
            }
            if (!LicenseVerifier.Verify(options.License, MachineIdentity.GetMachineCode(), out message))
            {
                Console.Error.WriteLine(message);
                return LicenseRefused;
            }
            try
            {
                PayloadInstaller.Install(options.SilhouettePath, delegate { });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("安装失败：" + ex.Message);
                return InstallFailed;
            }
            Console.WriteLine("安装完成。");
            return Installed;
        }
    }
}
