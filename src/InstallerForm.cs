using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GardeVel.Silhouette2027CN.Installer
{
    internal sealed class InstallerForm : Form
    {
        /// <summary>
        /// Read once per form so the shown code, the code sent for online activation and the code
        /// licences are verified against are always the same string.
        /// </summary>
        private readonly string _machineCode = MachineIdentity.GetMachineCode();
        private readonly TextBox _pathBox = new TextBox { Width = 380 };
        private readonly TextBox _keyBox = new TextBox { Width = 380 };
        private readonly TextBox _licenseBox = new TextBox { Width = 480, Height = 60, Multiline = true };
        private readonly Button _activateButton = new Button { Text = "在线激活", AutoSize = true };
        private readonly Button _installButton = new Button { Text = "开始安装", AutoSize = true };
        private readonly SmoothProgressBar _progressBar = new SmoothProgressBar { Width = 480 };
        /// <summary>
        /// Width is capped at 480 and height left free, so long error messages wrap instead of
        /// widening the form.
        /// </summary>
        private readonly Label _statusLabel = new Label { AutoSize = true, MaximumSize = new Size(480, 0) };
        private readonly FlowLayoutPanel _deviceSection = Column();
        private readonly FlowLayoutPanel _offlineSection = Column();

        public InstallerForm()
        {
            Text = "中文本地化安装程序";
            ClientSize = new Size(560, 400);
            // The content scrolls when opened sections make it taller than the window.
            AutoScroll = true;
            _pathBox.Text = SilhouetteTarget.FindDefaultPath();
            var browseButton = new Button { Text = "浏览…", AutoSize = true };
            browseButton.Click += BrowseClicked;
            _activateButton.Click += ActivateClicked;
            _installButton.Click += InstallClicked;

            // The six readings that GetMachineCode hashes, in its order.
            var readings = new[,]
            {
                { "处理器 ID", "Win32_Processor", "ProcessorId" },
                { "主板序列号", "Win32_BaseBoard", "SerialNumber" },
                { "主板型号", "Win32_BaseBoard", "Product" },
                { "主板制造商", "Win32_BaseBoard", "Manufacturer" },
                { "BIOS 序列号", "Win32_BIOS", "SerialNumber" },
                { "SMBIOS UUID", "Win32_ComputerSystemProduct", "UUID" }
            };
            for (var index = 0; index < readings.GetLength(0); index++)
                _deviceSection.Controls.Add(Caption(readings[index, 0] + "：" + MachineIdentity.DisplayHardwareValue(readings[index, 1], readings[index, 2])));
            _deviceSection.Controls.Add(Caption("机器码：" + _machineCode));
            _offlineSection.Controls.Add(Caption("机器码（复制后发送给发卡方）："));
            // Read-only but selectable, so the code can be copied and not edited.
            _offlineSection.Controls.Add(new TextBox { Text = _machineCode, ReadOnly = true, Width = 480 });
            _offlineSection.Controls.Add(Caption("授权码："));
            _offlineSection.Controls.Add(_licenseBox);
            // Both sections start hidden, so the machine code is not on screen until a toggle link
            // is clicked.
            _deviceSection.Visible = false;
            _offlineSection.Visible = false;

            var content = Column();
            content.Padding = new Padding(12);
            content.Controls.Add(Caption("目标程序安装目录："));
            content.Controls.Add(Row(_pathBox, browseButton));
            content.Controls.Add(Toggle("显示设备信息", _deviceSection));
            content.Controls.Add(_deviceSection);
            content.Controls.Add(Caption("激活码："));
            content.Controls.Add(Row(_keyBox, _activateButton));
            content.Controls.Add(Toggle("离线激活", _offlineSection));
            content.Controls.Add(_offlineSection);
            content.Controls.Add(_installButton);
            content.Controls.Add(_progressBar);
            content.Controls.Add(_statusLabel);
            Controls.Add(content);
        }

        /// <summary>
        /// Opens the sections as a click on their links would, for the preview picture.
        /// </summary>
        public void SetPreviewExpanded(bool device, bool offline)
        {
            _deviceSection.Visible = device;
            _offlineSection.Visible = offline;
        }

        public void SetPreviewScroll(int y)
        {
            // A positive y scrolls the content down by that many pixels; reading
            // AutoScrollPosition back gives the negative value.
            AutoScrollPosition = new Point(0, y);
        }

        private void BrowseClicked(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = _pathBox.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) _pathBox.Text = dialog.SelectedPath;
            }
        }

        private async void ActivateClicked(object sender, EventArgs e)
        {
            // The key is read here on the UI thread because the pool thread must not touch the
            // controls.
            var key = _keyBox.Text.Trim();
            _activateButton.Enabled = false;
            _progressBar.Marquee = true;
            try
            {
                // The blocking upload runs on a pool thread; the await resumes on the UI thread,
                // so the text boxes are written from there.
                _licenseBox.Text = await Task.Run(() => RequestSignature(key, _machineCode));
                _statusLabel.Text = "在线激活成功，授权码已填入。";
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "在线激活失败：" + ex.Message;
            }
            // Every exception is caught above, so the button and marquee are restored after both
            // outcomes.
            _progressBar.Marquee = false;
            _activateButton.Enabled = true;
        }

        /// <summary>
        /// Posts the key and machine code to the activation server named by the ActivationUrl
        /// setting and returns the licence code from its checked reply.
        /// </summary>
        private static string RequestSignature(string key, string machine)
        {
            var request = new Dictionary<string, object>
            {
                { "product", OnlineActivationReceipt.Product },
                { "license_id", key },
                { "machine", machine }
            };
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // A missing ActivationUrl or a failed request throws, and ActivateClicked shows
                // that as the activation failure.
                var reply = client.UploadString(ConfigurationManager.AppSettings["ActivationUrl"], new JavaScriptSerializer().Serialize(request));
                return OnlineActivationReceipt.ReadSignature(reply, key, machine);
            }
        }

        private async void InstallClicked(object sender, EventArgs e)
        {
            string message;
            // The path is checked first and the licence only when the path passes; message holds
            // the text of whichever check failed.
            if (!SilhouetteTarget.TryValidate(_pathBox.Text, out message) || !LicenseVerifier.Verify(_licenseBox.Text, _machineCode, out message))
            {
                _statusLabel.Text = message;
                return;
            }
            // The path is copied before installing, so edits to the box while the install runs
            // cannot change the target.
            var target = _pathBox.Text;
            // Created on the UI thread, so each report is posted back there. It is typed as
            // IProgress because Report is reached through that interface.
            IProgress<int> progress = new Progress<int>(value => _progressBar.Value = value);
            // Disabled while installing so a second click cannot start a parallel install.
            _installButton.Enabled = false;
            _statusLabel.Text = "正在安装……";
            try
            {
                await Task.Run(() => PayloadInstaller.Install(target, progress.Report));
                _statusLabel.Text = "安装完成。";
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "安装失败：" + ex.Message;
            }
            _installButton.Enabled = true;
        }

        private static FlowLayoutPanel Column()
        {
            // Not wrapping keeps one column. GrowAndShrink lets the column shrink again when a
            // section is hidden, so AutoScroll follows the real height.
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            row.Controls.AddRange(controls);
            return row;
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true };
        }

        private static LinkLabel Toggle(string text, Control section)
        {
            var link = new LinkLabel { Text = text, AutoSize = true };
            link.LinkClicked += delegate { section.Visible = !section.Visible; };
            return link;
        }
    }
}
