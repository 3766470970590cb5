/*
 * Exercises how the window handles task lists sent by the page and files left in its app folder:
 * due-task reminders driven by the reminders timer, refreshing the page while hidden, a one-time
 * offer of a legacy pending queue, and turning a legacy session file into the login cookie. Each
 * test runs on the harness UI thread in a fresh app data folder and quits through the tray menu,
 * so the next test starts with no window.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class TaskTests {
  /// <summary>
  /// Builds a page-side object literal due today at the current minute, with a reminder zero
  /// minutes ahead; fields in more come last, and since a later duplicate key wins in a JavaScript
  /// literal, ",date:'someday'" replaces the date.
  /// </summary>
  static string Task(string id, string name, string more) {
    return "{id:'" + id + "',name:'" + name + "',date:'" + DateTime.Now.ToString("yyyy-MM-dd") + "',time:'" + DateTime.Now.ToString("HH:mm") + "',reminder:true,remindMinutes:0" + more + "}";
  }

  [Fact]
  public void ADueTaskAlertsOncePerUser() {
    Harness.OnUi(() => {
      Harness.NewAppData();
      var window = Harness.Start();
      try {
        int shown = 0;
        ((NotifyIcon)Harness.Field(window, "tray")).BalloonTipShown += (s, e) => shown++;
        // Only "Due now" is expected to alert; each of the other five differs from it in one
        // field.
        string tasks = "[" + string.Join(",", Task("1", "Due now", ""), Task("2", "Done", ",done:true"), Task("3", "Deleted", ",deletedAt:5"),
          Task("4", "Quiet", ",reminder:false"), Task("5", "Undated", ",date:'someday'"), Task("6", "Later", ",remindMinutes:-10")) + "]";
        Harness.Send(window, "{command:'tasks',userId:'first',tasks:" + tasks + "}");
        // Two ticks still give one balloon, so a task already alerted for this user is not shown
        // again.
        Harness.Tick(window, "reminders");
        Harness.Tick(window, "reminders");
        Assert.Equal(1, shown);
        Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "BalloonWindow" && f.Text == "Due now");
        // The same list under a second user id alerts once more, taking the count from 1 to 2.
        Harness.Send(window, "{command:'tasks',userId:'second',tasks:" + tasks + "}");
        Harness.Tick(window, "reminders");
        Assert.Equal(2, shown);
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void TheHiddenPageIsRefreshedOnEverySecondTick() {
    Harness.OnUi(() => {
      Harness.NewAppData();
      var window = Harness.Start();
      try {
        // The page script binds window to the global object, so window.refreshes is later read
        // back as plain refreshes.
        Harness.Page(window, "window.refreshes = 0; window.GARROROTasks = { refresh: function () { window.refreshes++; } }");
        Harness.Tick(window, "reminders");
        Harness.Tick(window, "reminders");
        Assert.Equal("0", Harness.Page(window, "refreshes"));
        Harness.Send(window, "{command:'hide'}");
        // Once hidden, the first tick leaves the count at 0 and the second raises it to 1.
        Harness.Tick(window, "reminders");
        Assert.Equal("0", Harness.Page(window, "refreshes"));
        Harness.Tick(window, "reminders");
        Assert.Equal("1", Harness.Page(window, "refreshes"));
      } finally { Harness.Quit(window); }
    });
  }

  [Fact]
  public void ALegacyQueueIsOfferedOncePerRun() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      string id = Guid.NewGuid().ToString();
      // Two queue files are written: one named by a GUID user id and one named someone; the test
      // expects only the GUID user's queue to be offered.
      File.WriteAllText(Path.Combine(folder, id + ".json"), "{\"pending\":[{\"op\":\"add\"}]}");
      File.WriteAllText(Path.Combine(folder, "someone.json"), "{\"pending\":[1]}");
      var window = Harness.Start();
      try {
        Harness.Send(window, "{command:'tasks',userId:'" + id + "',tasks:[]}");
        Harness.Send(window, "{command:'tasks',userId:'someone',tasks:[]}");
        // Sending the GUID user again must not offer the queue a second time, so the output holds
        // exactly one legacyQueue message.
        Harness.Send(window, "{command:'tasks',userId:'" + id + "',tasks:[]}");
        Assert.Contains("{\"type\":\"legacyQueue\",\"userId\":\"" + id + "\",\"pending\":[{\"op\":\"add\"}]}", Harness.Sent);
        Assert.Single(Regex.Matches(Harness.Sent, "legacyQueue").Cast<Match>());
      } finally { Harness.Quit(window); }
    });
  }

  static void WriteSession(string folder, string token) {
    // The token is UTF-16 encoded, sealed with DPAPI for the current user without extra entropy,
    // and stored as lowercase hex inside CliXml-style elements.
    byte[] sealedToken = ProtectedData.Protect(Encoding.Unicode.GetBytes(token), null, DataProtectionScope.CurrentUser);
    File.WriteAllText(Path.Combine(folder, "session.xml"),
      "<Objs><Obj><MS><SS N=\"Token\">" + string.Concat(sealedToken.Select(b => b.ToString("x2"))) + "</SS></MS></Obj></Objs>");
  }

  static CoreWebView2Cookie SessionCookie(TaskWindow window) {
    var cookies = Harness.Web(window).CoreWebView2.CookieManager.GetCookiesAsync("https://garroro.example/").Result;
    return cookies.SingleOrDefault(c => c.Name == "__Host-setbox-desk");
  }

  [Fact]
  public void ALegacySessionBecomesTheLoginCookieUnlessOneExists() {
    Harness.OnUi(() => {
      string folder = Harness.NewAppData();
      // A token that does not look valid yields no cookie.
      WriteSession(folder, "not-a-token");
      var window = Harness.Start();
      Assert.Null(SessionCookie(window));
      Harness.Quit(window);

      // A 64-character token becomes a secure, HttpOnly, SameSite Strict cookie holding the token
      // as its value.
      string token = new string('a', 64);
      WriteSession(folder, token);
      window = Harness.Start();
      var cookie = SessionCookie(window);
      Harness.Quit(window);
      Assert.Equal(token, cookie.Value);
      Assert.True(cookie.IsSecure && cookie.IsHttpOnly);
      Assert.Equal(CoreWebView2CookieSameSiteKind.Strict, cookie.SameSite);

      // A newer session file does not replace the cookie already stored, which still holds the
      // first token.
      WriteSession(folder, new string('b', 64));
      window = Harness.Start();
      Assert.Equal(token, SessionCookie(window).Value);
      Harness.Quit(window);
    });
  }
}
