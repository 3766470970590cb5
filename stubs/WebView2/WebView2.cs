// Stand-in for WebView2 (the Edge runtime and its SDK) under Mono: only the members TaskWindow
// calls. It draws nothing; each page is a fresh Jint engine with the page-side API of WebView2
// (chrome.webview, window.open, location, console). The first web view of the process reads
// standard input from its first navigation on, one line of script per line, and what the window
// posts to the page is written to standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2EnvironmentOptions {
    public string AdditionalBrowserArguments { get; set; }
  }

  // One cookie jar, shared by every web view made on the environment and kept in its user data
  // folder.
  public class CoreWebView2Environment {
    internal readonly string CookieFile;
    internal readonly List<CoreWebView2Cookie> Cookies = new List<CoreWebView2Cookie>();

    CoreWebView2Environment(string userDataFolder) {
      Directory.CreateDirectory(userDataFolder);
      CookieFile = Path.Combine(userDataFolder, "cookies.txt");
      if (!File.Exists(CookieFile)) return;
      foreach (string line in File.ReadAllLines(CookieFile)) {
        string[] f = line.Split('\t');
        Cookies.Add(new CoreWebView2Cookie(f[0], f[1], f[2], f[3]) {
          Expires = new DateTime(long.Parse(f[4], CultureInfo.InvariantCulture)), IsSecure = f[5] == "1", IsHttpOnly = f[6] == "1",
          SameSite = (CoreWebView2CookieSameSiteKind)int.Parse(f[7], CultureInfo.InvariantCulture) });
      }
    }

    /// <summary>
    /// browserExecutableFolder and options are ignored here; WebView2 uses them to find the runtime
    /// and to pass extra browser arguments.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
      return Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }

    internal void Save() {
      File.WriteAllLines(CookieFile, Cookies.Select(c => string.Join("\t", c.Name, c.Value, c.Domain, c.Path, c.Expires.Ticks.ToString(CultureInfo.InvariantCulture),
        c.IsSecure ? "1" : "0", c.IsHttpOnly ? "1" : "0", ((int)c.SameSite).ToString(CultureInfo.InvariantCulture))));
    }
  }

  public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

  public class CoreWebView2Cookie {
    internal CoreWebView2Cookie(string name, string value, string domain, string path) { Name = name; Value = value; Domain = domain; Path = path; }
    public string Name { get; }
    public string Value { get; set; }
    public string Domain { get; }
    public string Path { get; }
    public DateTime Expires { get; set; } = DateTime.MaxValue;
    public bool IsSecure { get; set; }
    public bool IsHttpOnly { get; set; }
    public CoreWebView2CookieSameSiteKind SameSite { get; set; }
  }

  public class CoreWebView2CookieManager {
    readonly CoreWebView2Environment environment;
    internal CoreWebView2CookieManager(CoreWebView2Environment environment) { this.environment = environment; }

    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) {
      return new CoreWebView2Cookie(name, value, domain, path);
    }

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie) {
      environment.Cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
      environment.Cookies.Add(cookie);
      environment.Save();
    }

    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
      var u = new Uri(uri);
      return Task.FromResult(environment.Cookies.Where(c => c.Expires > DateTime.Now && (u.Host == c.Domain || u.Host.EndsWith("." + c.Domain))
        && u.AbsolutePath.StartsWith(c.Path) && (!c.IsSecure || u.Scheme == "https")).ToList());
    }
  }

  /// <summary>
  /// These settings change nothing in this stub and both start false, while in WebView2 both start
  /// true.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2 {
    const string PageScript = @"var window = this, __listeners = [];
      var chrome = { webview: {
        postMessage: function (value) { __post(JSON.stringify(value)); },
        addEventListener: function (type, f) { if (type === 'message') __listeners.push(f); } } };
      var location = { href: __href, assign: function (url) { __navigate(url); } };
      var console = { log: function () { __log(Array.prototype.join.call(arguments, ' ')); } };
      window.open = function (url) { __open(url); };
      function __receive(json) { var data = JSON.parse(json); __listeners.forEach(function (f) { f({ data: data }); }); }";
    static bool first = true;
    bool readsInput = first;
    readonly SynchronizationContext ui = SynchronizationContext.Current;
    Engine page;

    internal CoreWebView2(CoreWebView2Environment environment) {
      first = false;
      CookieManager = new CoreWebView2CookieManager(environment);
      Open("about:blank");
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public CoreWebView2CookieManager CookieManager { get; }
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

    void Open(string uri) {
      page = new Engine();
      page.SetValue("__href", uri);
      page.SetValue("__post", new Action<string>(json => ui.Post(_ =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = uri, WebMessageAsJson = json }), null)));
      page.SetValue("__navigate", new Action<string>(Navigate));
      // Handled is never read, so an unhandled request opens nothing here, whereas WebView2 opens
      // its own popup window.
      page.SetValue("__open", new Action<string>(url => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = url })));
      page.SetValue("__log", new Action<string>(Console.WriteLine));
      page.Execute(PageScript);
    }

    /// <summary>
    /// Both navigation events are raised here before Navigate returns, while WebView2 raises them
    /// later, asynchronously.
    /// </summary>
    public void Navigate(string uri) {
      var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, starting);
      if (starting.Cancel) return;
      Open(uri);
      if (readsInput) {
        readsInput = false;
        new Thread(ReadInput) { IsBackground = true }.Start();
      }
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
    }

    // Each line of standard input runs as script in the page that is current when it arrives.
    void ReadInput() {
      string line;
      while ((line = Console.In.ReadLine()) != null) {
        string script = line;
        ui.Post(_ => { try { ExecuteScriptAsync(script); } catch (Exception e) { Console.Error.WriteLine(e.Message); } }, null);
      }
    }

    /// <summary>
    /// The script runs at once on the calling thread and the task is already complete when
    /// returned, while WebView2 completes it later.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string script) {
      var value = page.Evaluate(script);
      return Task.FromResult(value.IsUndefined() ? "null" : new JsonSerializer(page).Serialize(value).ToString());
    }

    public void PostWebMessageAsJson(string json) {
      Console.WriteLine(json);
      page.Invoke("__receive", json);
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;

  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment);
      return Task.CompletedTask;
    }
  }
}
