/*
 * Covers how the window answers page commands and Windows messages: size, opacity, pin, theme and
 * pet commands, the side snap and its fold countdown, the global hotkey, closing to the tray,
 * saved settings fitted back to the screen, and which origins may navigate the view or send
 * commands. Page commands go through the web view's script, Windows messages through the form's
 * WndProc, and private fields are read by reflection through the harness.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
  /// <summary>
  /// Reads the settings file the window writes into its app folder.
  /// </summary>
  static Dictionary<string, object> Settings(string folder) {
    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "desktop-settings.json")));
  }

  [Fact]
  public void PageCommandsResizeHideAndStyleTheWindow() {
    Harness.OnUi(() => {
      Harness.NewAppData();
      var window = Harness.Start();
      try {
        Rectangle area = Screen.FromControl(window).WorkingArea;
        Harness.Send(window, "{command:'expand'}");
        // Expanded size is the work area less 20 pixels each way, capped at 1100 by 800; a 1920 by
        // 1040 area gives 1100 by 800, and a 1024 by 728 area gives 1004 by 708.
        Assert.Equal(new Size(Math.Min(area.Width - 20, 1100), Math.Min(area.Height - 20, 800)), window.Size);
        Assert.True(area.Contains(window.Bounds));
        Assert.Contains("{\"type\":\"expand\"}", Harness.Sent);
        Harness.Send(window, "{command:'compact'}");
        // Compact mode always returns to 390 by 600.
        Assert.Equal(new Size(390, 600), window.Size);
        Assert.Contains("{\"type\":\"compact\"}", Harness.Sent);
        // A page value of 40 is expected to come out as 0.65, while 80 later gives 0.8.
        Harness.Send(window, "{command:'opacity',value:40}");
        Assert.Equal(0.65, window.Opacity, 2);
        Harness.Send(window, "{command:'pin',active:true}");
        Assert.True(window.TopMost);
        Harness.Send(window, "{command:'theme',background:'#123456'}");
        // A background that is not a #rrggbb value is ignored, so the colour stays #123456.
        Harness.Send(window, "{command:'theme',background:'red'}");
        Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), window.BackColor.ToArgb());
        Harness.Send(window, "{command:'pet',breed:'ginger'}");
        // An unknown breed is ignored and the earlier one is kept.
        Harness.Send(window, "{command:'pet',breed:'lion'}");
        Assert.Equal("ginger", Harness.Field(window, "breed"));
        Harness.Send(window, "{command:'hide'}");
        Assert.False(window.Visible);
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void EditingStopsTheFoldCountdownThatASideSnapStarts() {
    Harness.OnUi(() => {
      Harness.NewAppData();
      var window = Harness.Start();
      try {
        Rectangle area = Screen.FromControl(window).WorkingArea;
        var countdown = (Timer)Harness.Field(window, "foldTimer");
        Harness.Send(window, "{command:'tasks',userId:'someone',tasks:[]}");
        // The window is set 10 pixels short of the right edge of the work area.
        window.Left = area.Right - window.Width - 10;
        // WM_EXITSIZEMOVE, as sent when a drag ends, must snap the window flush to the edge and
        // start the fold countdown.
        Harness.WndProc(window, 0x0232, 0);
        Assert.Equal(area.Right - window.Width, window.Left);
        Assert.True(countdown.Enabled);
        // Editing must stop the countdown while the window stays snapped.
        Harness.Send(window, "{command:'editing',active:true}");
        Assert.False(countdown.Enabled);
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void SettingsAreSavedAndReadBackFittedToTheScreen() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      var window = Harness.Start();
      Harness.Send(window, "{command:'expand'}");
      Harness.Send(window, "{command:'opacity',value:80}");
      Harness.Send(window, "{command:'pin',active:true}");
      // The expanded size is taken before quitting, since quitting writes the settings that are
      // compared next.
      Size size = window.Size;
      Harness.Quit(window);
      var saved = Settings(folder);
      Assert.Equal(size.Width, saved["width"]);
      Assert.Equal(0.8m, Convert.ToDecimal(saved["opacity"]));
      Assert.Equal(true, saved["pin"]);

      window = Harness.Start();
      try {
        Assert.Equal(size, window.Size);
        Assert.Equal(0.8, window.Opacity, 2);
        Assert.True(window.TopMost);
        // A saved expanded size makes the restarted window tell the page it is expanded.
        Assert.Contains("{\"type\":\"expand\"", Harness.Sent);
      } finally { Harness.Quit(window); }

      // Out-of-range settings: off-screen position, oversized window, opacity 0.1, and a hotkey
      // the page is not given.
      File.WriteAllText(Path.Combine(folder, "desktop-settings.json"), "{\"left\":-500,\"top\":9000,\"width\":9000,\"height\":9000,\"opacity\":0.1,\"hotkey\":66}");
      window = Harness.Start();
      try {
        Rectangle area = Screen.FromControl(window).WorkingArea;
        // A 9000 by 9000 size shrinks to the work area less 20 pixels each way, and the window is
        // moved fully inside it.
        Assert.Equal(new Size(area.Width - 20, area.Height - 20), window.Size);
        Assert.True(area.Contains(window.Bounds));
        // Opacity 0.1 is raised to 0.65.
        Assert.Equal(0.65, window.Opacity, 2);
        // The unaccepted hotkey 66 is replaced by 65 in the layout message.
        Assert.Contains("\"hotkey\":65}", Harness.Sent);
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void HotkeyIsChosenByThePageAndTogglesTheWindow() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      var window = Harness.Start();
      try {
        // An accepted key is echoed to the page and saved; 66 is refused, and the saved value
        // stays 87.
        Harness.Send(window, "{command:'hotkey',key:87}");
        Assert.Contains("{\"hotkey\":87}", Harness.Sent);
        Harness.Send(window, "{command:'hotkey',key:66}");
        Assert.DoesNotContain("{\"hotkey\":66}", Harness.Sent);
        Assert.Equal(87, Settings(folder)["hotkey"]);
        // WM_HOTKEY with id 191 toggles the window: the first hides it and the second shows it
        // again.
        Harness.WndProc(window, 0x0312, 191);
        Assert.False(window.Visible);
        Harness.WndProc(window, 0x0312, 191);
        Assert.True(window.Visible);
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void ClosingHidesToTheTrayUntilItsMenuQuits() {
    Harness.OnUi(() => {
      Harness.NewAppData();
      var window = Harness.Start();
      // Closing from the window only hides it; the form survives.
      window.Close();
      Harness.Pump();
      Assert.False(window.Visible);
      Assert.False(window.IsDisposed);
      // Tray item 0 shows the window again and item 2 quits, which disposes it.
      Harness.TrayItem(window, 0).PerformClick();
      Assert.True(window.Visible);
      Harness.TrayItem(window, 2).PerformClick();
      Harness.Pump();
      Assert.True(window.IsDisposed);
      // A Windows shutdown or sign-out is not vetoed.
      window = Harness.Start();
      // OnFormClosing is called directly so the reason can be a Windows shutdown; Cancel must stay
      // false.
      var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
      typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { shutdown });
      Assert.False(shutdown.Cancel);
      window.Dispose();
    });
  }

  [Fact]
  public void NavigationStaysOnTheOriginAndAttachmentsOpenInTheViewer() {
    Harness.OnUi(() => {
      Harness.NewAppData();
      var window = Harness.Start();
      try {
        // A navigation to another origin is cancelled, so the page's address is unchanged.
        Harness.Page(window, "location.assign('http://elsewhere.example/')");
        Assert.Equal("\"https://garroro.example/tasks?native=1\"", Harness.Page(window, "location.href"));

        // An attachment url opened from the page must open a viewer form on that url instead of
        // navigating.
        Harness.Page(window, "window.open('https://garroro.example/widget-api/attachment?id=7')");
        Harness.Pump();
        var viewer = Application.OpenForms.Cast<Form>().Single(f => f.Text == "GARRORO · 截图附件");
        Assert.Equal("\"https://garroro.example/widget-api/attachment?id=7\"", Harness.Page(viewer, "location.href"));
        // A cookie set through the main view must be visible to the viewer, since both views share
        // one cookie store.
        var cookies = Harness.Web(window).CoreWebView2.CookieManager;
        cookies.AddOrUpdateCookie(cookies.CreateCookie("seen", "1", "garroro.example", "/"));
        Assert.Contains(Harness.Web(viewer).CoreWebView2.CookieManager.GetCookiesAsync("https://garroro.example/").Result, c => c.Name == "seen");
        viewer.Close();

        // A command whose source is another origin is ignored, so the width stays the compact 390.
        Harness.Receive(window, "https://elsewhere.example/", "{\"command\":\"expand\"}");
        Assert.Equal(390, window.Width);
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void PreviewTrustsOnlyTheLocalServerAndKeepsNoSettings() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      // In preview mode the page comes from the local server, so its data goes to a separate
      // PreviewWebView2 folder.
      var window = Harness.Start("http://127.0.0.1:4191/x");
      try {
        Assert.True(Directory.Exists(Path.Combine(folder, "PreviewWebView2")));
        // A message from the production origin is ignored in preview, while one from the preview
        // page itself is obeyed.
        Harness.Receive(window, "https://garroro.example/tasks?native=1", "{\"command\":\"expand\"}");
        Assert.Equal(390, window.Width);
        Harness.Send(window, "{command:'expand'}");
        Assert.NotEqual(390, window.Width);
      } finally { Harness.Quit(window); }
      // After preview quits, no settings file may exist.
      Assert.False(File.Exists(Path.Combine(folder, "desktop-settings.json")));
    });
  }
}
