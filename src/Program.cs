using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace GardeVel.Silhouette2027CN.Installer {
  static class Program {
    [STAThread]
    static void Main(string[] args) {
      InstallerOptions options = InstallerOptions.Parse(args);
      // A preview path takes precedence over silent mode: the screenshot is saved and nothing is
      // installed.
      if (!string.IsNullOrWhiteSpace(options.PreviewPath)) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var form = new InstallerForm()) {
          form.Show();
          Application.DoEvents();
          // Each layout change is followed by DoEvents so the form repaints before DrawToBitmap
          // captures it.
          if (options.PreviewDeviceExpanded || options.PreviewOfflineExpanded) {
            form.SetPreviewExpanded(options.PreviewDeviceExpanded, options.PreviewOfflineExpanded);
            Application.DoEvents();
          }
          // Zero or negative scroll values leave the form at its initial position.
          if (options.PreviewScroll > 0) {
            form.SetPreviewScroll(options.PreviewScroll);
            Application.DoEvents();
          }
          using (var bitmap = new System.Drawing.Bitmap(form.Width, form.Height)) {
            form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
            bitmap.Save(options.PreviewPath);
          }
          form.Close();
        }
        return;
      }

      if (options.Silent) {
        // The process exit code is whatever SilentInstaller.Run returns, letting scripts check the
        // outcome.
        Environment.Exit(SilentInstaller.Run(options));
        return;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new InstallerForm());
    }
  }

  static class SilhouetteTarget {
    const int ExpectedYear = 2027;

    public static bool TryValidate(string path, out string message) {
      message = "";
      if (string.IsNullOrWhiteSpace(path)) {
        message = "请选择 Silhouette 安装目录。";
        return false;
      }
      string fullPath;
      try {
        // GetFullPath throws on malformed input such as illegal characters, which is reported as
        // an invalid path instead of crashing.
        fullPath = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
      } catch {
        message = "安装路径无效。";
        return false;
      }
      string exe = System.IO.Path.Combine(fullPath, "Silhouette.exe");
      string config = System.IO.Path.Combine(fullPath, "resources", "nodes.yaml");
      string python = System.IO.Path.Combine(fullPath, "resources", "python", "python.exe");
      if (!System.IO.File.Exists(exe) || !System.IO.File.Exists(config) || !System.IO.File.Exists(python)) {
        message = "所选目录缺少 Silhouette 程序或必要资源。";
        return false;
      }

      // Both the native and the 32-bit view of the uninstall records are searched, since either
      // may hold the entry depending on the installer's bitness.
      string[] roots = new string[] {
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
      };
      foreach (string root in roots) {
        using (Microsoft.Win32.RegistryKey parent = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root)) {
          if (parent == null) continue;
          foreach (string child in parent.GetSubKeyNames()) {
            if (child.IndexOf("Silhouette", StringComparison.OrdinalIgnoreCase) < 0) continue;
            using (Microsoft.Win32.RegistryKey key = parent.OpenSubKey(child)) {
              if (key == null) continue;
              string registeredPath = Convert.ToString(key.GetValue("InstallLocation"));
              if (string.IsNullOrWhiteSpace(registeredPath)) continue;
              string registeredFullPath;
              try {
                registeredFullPath = System.IO.Path.GetFullPath(registeredPath).TrimEnd('\\', '/');
              } catch {
                continue;
              }
              // Both sides are full paths with trailing separators trimmed, so "C:\X\" and "C:\x"
              // compare equal; only an entry whose location matches the chosen folder decides the
              // result.
              if (!string.Equals(registeredFullPath, fullPath, StringComparison.OrdinalIgnoreCase)) continue;
              string version = Convert.ToString(key.GetValue("DisplayVersion"));
              // Accepts "2027" alone or "2027." followed by anything, so "2027.1.0" passes while
              // "20270" or "2026.5" fail; a null DisplayVersion is matched as empty and fails.
              if (System.Text.RegularExpressions.Regex.IsMatch(version ?? "", "^" + ExpectedYear + "(?:\\.|$)")) return true;
              // The first matching entry with the wrong year ends the search, even if a later
              // entry for the same folder carries the right year.
              message = "目标安装项版本为 " + version + "，此授权仅用于 Silhouette " + ExpectedYear + "。";
              return false;
            }
          }
        }
      }
      message = "未找到与所选路径及 " + ExpectedYear + " 年度匹配的 Boris FX 安装记录。";
      return false;
    }

    public static string FindDefaultPath() {
      string[] roots = new string[] {
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
      };
      foreach (string root in roots) {
        using (Microsoft.Win32.RegistryKey parent = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root)) {
          if (parent == null) continue;
          foreach (string child in parent.GetSubKeyNames()) {
            if (child.IndexOf("Silhouette", StringComparison.OrdinalIgnoreCase) < 0) continue;
            using (Microsoft.Win32.RegistryKey key = parent.OpenSubKey(child)) {
              string path = key == null ? "" : Convert.ToString(key.GetValue("InstallLocation"));
              string ignored;
              // Returns the first registered location that passes full validation, including the
              // files on disk and the year check, so a stale record is skipped.
              if (TryValidate(path, out ignored)) return System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
            }
          }
        }
      }
      // Fallback when no record validates; the caller still has to validate it before use.
      return @"C:\Program Files\BorisFX\Silhouette 2027.0";
    }
  }

  sealed class InstallerOptions {
    public string SilhouettePath = @"C:\Program Files\BorisFX\Silhouette 2027.0";
    public string License = "";
    public bool Silent;
    public string PreviewPath = "";
    public int PreviewScroll;
    public bool PreviewDeviceExpanded;
    public bool PreviewOfflineExpanded;

    public static InstallerOptions Parse(string[] args) {
      InstallerOptions options = new InstallerOptions();
      foreach (string arg in args ?? new string[0]) {
        if (arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) || arg.Equals("-silent", StringComparison.OrdinalIgnoreCase)) {
          options.Silent = true;
          continue;
        }
        int split = arg.IndexOf('=');
        // Arguments with no "=" or starting with "=" are ignored, as are unknown keys.
        if (split <= 0) continue;
        string key = arg.Substring(0, split).TrimStart('/', '-').ToLowerInvariant();
        // Only the first "=" splits, so a value may itself contain "=".
        string value = arg.Substring(split + 1).Trim().Trim('"');
        if (key == "silhouette") options.SilhouettePath = value;
        else if (key == "license") options.License = value;
        else if (key == "preview") options.PreviewPath = value;
        else if (key == "previewscroll") {
          int scroll;
          if (int.TryParse(value, out scroll)) options.PreviewScroll = scroll;
        }
        else if (key == "previewdevice") options.PreviewDeviceExpanded = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        else if (key == "previewoffline") options.PreviewOfflineExpanded = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
      }
      return options;
    }
  }
}
