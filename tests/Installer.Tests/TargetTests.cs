using System.IO;
using Xunit;

namespace GardeVel.Silhouette2027CN.Installer.Tests
{
    public class TargetTests
    {
        public TargetTests()
        {
            TestRegistry.Clear();
        }

        [Fact]
        public void ParseReadsSwitchesAndValues()
        {
            // Prefixes "-" and "/" are optional and switch names ignore case. Quotes around a
            // value are removed and only the first '=' splits, so "x.y=" keeps its '='. A
            // non-numeric scroll becomes 0, and "=z", "loose" and "other=1" are ignored.
            var options = InstallerOptions.Parse(new[] { "-SILENT", "/silhouette=\"D:\\a b\"", "license=x.y=", "previewscroll=abc", "previewdevice=TRUE", "previewoffline=0", "=z", "loose", "other=1" });
            Assert.True(options.Silent);
            Assert.Equal("D:\\a b", options.SilhouettePath);
            Assert.Equal("x.y=", options.License);
            Assert.Equal(0, options.PreviewScroll);
            Assert.True(options.PreviewDeviceExpanded);
            Assert.False(options.PreviewOfflineExpanded);
            Assert.Equal("", options.PreviewPath);
        }

        [Fact]
        public void TryValidateNeedsTheFilesAndThisFoldersRecordFor2027()
        {
            string message;
            Assert.False(SilhouetteTarget.TryValidate(" ", out message));
            // An empty folder fails on missing files before any registry lookup.
            Assert.False(SilhouetteTarget.TryValidate(TestRegistry.NewFolder(), out message));
            Assert.Contains("缺少", message);

            // The files are present but this folder has no install record.
            var unrecorded = TestRegistry.Target(null);
            Assert.False(SilhouetteTarget.TryValidate(unrecorded, out message));
            Assert.Contains("未找到", message);

            var older = TestRegistry.Target("2026.5");
            // An older recorded version is refused, and the message names it.
            Assert.False(SilhouetteTarget.TryValidate(older, out message));
            Assert.Contains("2026.5", message);

            // A trailing slash still matches the record. "20270" fails because 2027 must be the
            // whole first version component.
            Assert.True(SilhouetteTarget.TryValidate(TestRegistry.Target("2027.1.0") + "/", out message));
            Assert.False(SilhouetteTarget.TryValidate(TestRegistry.Target("20270"), out message));
        }

        [Fact]
        public void FindDefaultPathReturnsTheRecordedTargetElseTheFallback()
        {
            // With no record the default path is the InstallerOptions fallback; once recorded, it
            // is the full path of the record.
            Assert.Equal(new InstallerOptions().SilhouettePath, SilhouetteTarget.FindDefaultPath());
            var target = TestRegistry.Target("2027.0");
            Assert.Equal(Path.GetFullPath(target), SilhouetteTarget.FindDefaultPath());
        }

        [Fact]
        public void SilentRunRefusesABadTargetAndThenABadLicence()
        {
            var options = InstallerOptions.Parse(new[] { "/silent", "silhouette=" + TestRegistry.NewFolder() });
            // The target is checked before the licence, so a bad folder reports BadTarget whatever
            // the licence.
            Assert.Equal(SilentInstaller.BadTarget, SilentInstaller.Run(options));

            var target = TestRegistry.Target("2027.0");
            options = InstallerOptions.Parse(new[] { "/silent", "silhouette=" + target, "license=a.b" });
            Assert.Equal(SilentInstaller.LicenseRefused, SilentInstaller.Run(options));
            // A refused licence leaves no zh-CN entry under resources.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(target, "resources"), "zh-CN"));
        }
    }
}
