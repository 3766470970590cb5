using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

// Needs the update service stand-in running: bash stubs/update-server/start
public class UpdateTests {
  /// <summary>
  /// The path climbs five folders from the test output folder to the repository root; only the
  /// version and sha256 fields are used.
  /// </summary>
  static readonly Dictionary<string, object> Latest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(
    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/update-server/out/www/updates/windows-latest.json")));

  /// <summary>
  /// Returns once the status text for a found release appears in what the window posted to the
  /// page.
  /// </summary>
  static TaskWindow StartAndCheck() {
    var window = Harness.Start();
    Harness.Send(window, "{command:'updateCheck'}");
    Harness.Until(() => Harness.Sent.Contains("发现新版"));
    return window;
  }

  /// <summary>
  /// For version 0.3.0 this gives Updates\GARRORO-Tasks-0.3.0-Setup.exe under the app folder.
  /// </summary>
  static string Installer(string folder) {
    return Path.Combine(folder, "Updates", "GARRORO-Tasks-" + Latest["version"] + "-Setup.exe");
  }

  [Fact]
  public void ACheckFindsTheServedRelease() {
    Harness.OnUi(() => {
      Harness.NewAppData();
      var window = StartAndCheck();
      Harness.Quit(window);
      Assert.Contains("\"available\":\"" + Latest["version"] + "\",\"status\":\"发现新版 " + Latest["version"] + "\"", Harness.Sent);
    });
  }

  [Fact]
  public void ADownloadKeepsOnlyAnInstallerWhoseHashMatches() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      var window = StartAndCheck();
      try {
        // The release record is the window's own dictionary, so replacing its expected hash here
        // makes the next download fail its check; afterwards the Updates folder must hold no file.
        var release = (Dictionary<string, object>)Harness.Field(window, "release");
        release["sha256"] = new string('0', 64);
        Harness.Send(window, "{command:'updateDownload'}");
        Harness.Until(() => Harness.Sent.Contains("下载未完成或校验失败，可以重试"));
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "Updates")));

        // With the served hash restored, a retry must leave exactly one file, the installer, and
        // its bytes must hash to that value.
        release["sha256"] = Latest["sha256"];
        Harness.Send(window, "{command:'updateDownload'}");
        Harness.Until(() => Harness.Sent.Contains("\"ready\":true"));
        Assert.Equal(new[] { Installer(folder) }, Directory.GetFiles(Path.Combine(folder, "Updates")));
        using (var file = File.OpenRead(Installer(folder)))
          Assert.Equal(Latest["sha256"], string.Concat(SHA256.Create().ComputeHash(file).Select(b => b.ToString("x2"))));
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void AnInstallWaitsForThePageThenStartsTheInstallerAndQuits() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      var window = StartAndCheck();
      Harness.Send(window, "{command:'updateDownload'}");
      Harness.Until(() => Harness.Sent.Contains("\"ready\":true"));
      // While prepareUpdate returns false, the install is refused with a message and the window
      // stays open.
      Harness.Page(window, "window.GARROROTasks = { prepareUpdate: function () { return false; } }");
      Harness.Send(window, "{command:'updateInstall'}");
      Harness.Until(() => Harness.Sent.Contains("请先保存或关闭正在编辑的项目，再安装"));
      Assert.False(window.IsDisposed);

      Harness.Page(window, "window.GARROROTasks = { prepareUpdate: function () { return true; } }");
      Harness.Send(window, "{command:'updateInstall'}");
      Harness.Until(() => window.IsDisposed && File.Exists(Installer(folder) + ".args"));
      Assert.Equal("--update --restart", File.ReadAllText(Installer(folder) + ".args"));
    });
  }

  [Fact]
  public void OnlyThisVersionsInstallerOnTheOriginIsAValidRelease() {
    MethodInfo validate = typeof(TaskWindow).GetMethod("ValidateRelease", BindingFlags.NonPublic | BindingFlags.Static);
    // Builds a release record with versionCode 300; ValidateRelease rejects by throwing
    // IOException, which reflection wraps, and any other exception makes the test fail.
    Func<string, string, int, bool> valid = (version, url, size) => {
      string text = "{\"versionCode\":300,\"version\":\"" + version + "\",\"sha256\":\"" + new string('a', 64) + "\",\"url\":\"" + url + "\",\"size\":" + size + "}";
      try { validate.Invoke(null, new object[] { text, new JavaScriptSerializer() }); return true; }
      catch (TargetInvocationException e) when (e.InnerException is IOException) { return false; }
    };
    // Accepted: this version's installer under /updates on the service host, 2048 bytes.
    Assert.True(valid("0.3.0", "https://garroro.example/updates/GARRORO-Tasks-0.3.0-Setup.exe", 2048));
    // Rejected in turn: another host, a file name with another version, and a query string after
    // the name.
    Assert.False(valid("0.3.0", "https://elsewhere.example/updates/GARRORO-Tasks-0.3.0-Setup.exe", 2048));
    Assert.False(valid("0.3.0", "https://garroro.example/updates/GARRORO-Tasks-0.2.0-Setup.exe", 2048));
    Assert.False(valid("0.3.0", "https://garroro.example/updates/GARRORO-Tasks-0.3.0-Setup.exe?from=mirror", 2048));
    // A size of 1023 bytes is rejected while 2048 passes.
    Assert.False(valid("0.3.0", "https://garroro.example/updates/GARRORO-Tasks-0.3.0-Setup.exe", 1023));
    // Version 1.3.0 is rejected even though its url names the same version.
    Assert.False(valid("1.3.0", "https://garroro.example/updates/GARRORO-Tasks-1.3.0-Setup.exe", 2048));
  }
}
