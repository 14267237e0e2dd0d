using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GardeVel.Silhouette2027CN.Installer.Tests
{
    public class InstallTests
    {
        public InstallTests()
        {
            // xUnit builds a new instance per test, so every test here starts from a cleared
            // TestRegistry.
            TestRegistry.Clear();
        }

        [Fact]
        public void InstallWritesThePayloadIntoTheTargetWithProgress()
        {
            // The "new" subfolder does not exist yet, so Install must create the target itself.
            var target = Path.Combine(TestRegistry.NewFolder(), "new");
            var progress = new List<int>();
            PayloadInstaller.Install(target, progress.Add);
            Assert.Contains("本地化", File.ReadAllText(Path.Combine(target, "resources", "zh-CN", "README.txt")));
            Assert.Equal(0, progress.First());
            Assert.Equal(100, progress.Last());
        }

        private static IEnumerable<Control> Visible(Control parent)
        {
            // A control inside a hidden section reports Visible as false, so text in collapsed
            // sections is not counted.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Visible(child))).Where(control => control.Visible);
        }

        [Fact]
        public void SetPreviewExpandedShowsBothSectionsWithTheMachineCode()
        {
            var code = MachineIdentity.GetMachineCode();
            using (var form = new InstallerForm())
            {
                form.Show();
                Assert.DoesNotContain(Visible(form), control => control.Text.Contains(code));
                form.SetPreviewExpanded(true, true);
                // Two matches: the caption in the device section and the read-only box in the
                // offline section.
                Assert.Equal(2, Visible(form).Count(control => control.Text.Contains(code)));
            }
        }

        [Fact]
        public void PreviewStartSavesAPictureOfTheForm()
        {
            var file = Path.Combine(TestRegistry.NewFolder(), "preview.png");
            // Switches with and without a leading slash are mixed on purpose; the picture must
            // match a fresh form's size.
            typeof(InstallerForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/preview=" + file, "previewdevice=1", "previewoffline=1", "previewscroll=120" } });
            using (var form = new InstallerForm())
            using (var image = Image.FromFile(file))
            {
                Assert.Equal(form.Size, image.Size);
            }
        }
    }
}
