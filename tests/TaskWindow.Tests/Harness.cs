using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Drives TaskWindow as Main makes it, on one STA thread with a WindowsFormsSynchronizationContext,
// pumping with Application.DoEvents. The page is played through the web view's scripts, and what the
// window posts to the page is read from standard output, where the web view writes it.
static class Harness {
  static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
  static StringWriter output = new StringWriter();

  static Harness() {
    var thread = new Thread(() => {
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      foreach (var body in work.GetConsumingEnumerable()) body();
    });
    thread.SetApartmentState(ApartmentState.STA);
    thread.IsBackground = true;
    thread.Start();
  }

  // A body stuck on the UI thread (the modal error box of a failed start) ends the run at once.
  public static void OnUi(Action body) {
    Exception error = null;
    var done = new ManualResetEventSlim();
    work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
    if (!done.Wait(60000)) Environment.FailFast("the UI thread is stuck");
    if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
  }

  public static void Until(Func<bool> condition, int milliseconds = 10000) {
    var clock = Stopwatch.StartNew();
    while (!condition()) {
      if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException();
      Application.DoEvents();
      Thread.Sleep(10);
    }
  }

  public static void Pump() {
    for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(10); }
  }

  // A new LocalApplicationData (Mono reads XDG_DATA_HOME); answers the app folder in it.
  public static string NewAppData() {
    string data = Path.Combine(Path.GetTempPath(), "taskwindow-" + Guid.NewGuid().ToString("N"));
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    string folder = Path.Combine(data, "GARRORO", "TaskWindow");
    Directory.CreateDirectory(folder);
    return folder;
  }

  public static TaskWindow Start(string preview = null) {
    Console.SetOut(output = new StringWriter());
    var window = new TaskWindow(preview);
    window.Show();
    Until(() => Sent.Contains("\"pin\":"));
    return window;
  }

  public static string Sent { get { return output.ToString(); } }

  public static WebView2 Web(Form form) { return form.Controls.OfType<WebView2>().First(); }

  public static string Page(Form form, string script) { return Web(form).CoreWebView2.ExecuteScriptAsync(script).Result; }

  public static void Send(TaskWindow window, string message) {
    Page(window, "chrome.webview.postMessage(" + message + ")");
    Pump();
  }

  // A message as WebView2 hands it over from a page at another source.
  public static void Receive(TaskWindow window, string source, string json) {
    var message = new CoreWebView2WebMessageReceivedEventArgs();
    typeof(CoreWebView2WebMessageReceivedEventArgs).GetProperty("Source").SetValue(message, source);
    typeof(CoreWebView2WebMessageReceivedEventArgs).GetProperty("WebMessageAsJson").SetValue(message, json);
    typeof(TaskWindow).GetMethod("Message", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { null, message });
    Pump();
  }

  public static void WndProc(TaskWindow window, int message, int wparam) {
    var args = new object[] { Message.Create(window.Handle, message, new IntPtr(wparam), IntPtr.Zero) };
    typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, args);
    Pump();
  }

  public static void Tick(TaskWindow window, string timer) {
    typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field(window, timer), new object[] { EventArgs.Empty });
    Pump();
  }

  public static object Field(TaskWindow window, string name) {
    return typeof(TaskWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
  }

  public static ToolStripItem TrayItem(TaskWindow window, int index) {
    return ((NotifyIcon)Field(window, "tray")).ContextMenuStrip.Items[index];
  }

  // 退出 in the tray menu, so the tray icon is released.
  public static void Quit(TaskWindow window) {
    if (!window.IsDisposed) TrayItem(window, 2).PerformClick();
    Pump();
  }
}
