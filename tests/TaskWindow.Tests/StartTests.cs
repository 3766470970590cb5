/*
 * Starts the window in a fresh app data folder and checks its first placement at the top right of
 * the primary work area, the WebView2 folder it creates, its start page, and the layout message it
 * posts to the page.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class StartTests {
  [Fact]
  public void StartShowsTheWindowTopRightAndTellsThePageItsLayout() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      var window = Harness.Start();
      try {
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // The expected corner is 24 pixels in from the right edge and 30 down from the top of the
        // work area.
        Assert.Equal(new Point(area.Right - window.Width - 24, area.Top + 30), window.Location);
        Assert.True(Directory.Exists(Path.Combine(folder, "WebView2")));
        Assert.Equal("\"https://garroro.example/tasks?native=1\"", Harness.Page(window, "location.href"));
        Assert.Contains("{\"type\":\"compact\",\"opacity\":100,\"pin\":false,\"hotkey\":65}", Harness.Sent);
      } finally { Harness.Quit(window); }
    });
  }
}
