/*
 * Hosts the task web page in a borderless WebView2 window that lives in the tray. The constructor
 * sets up the window, reads saved settings, and wires the tray menu and timers. On first show it
 * creates the WebView2 environment, hooks the page's messages and navigation, and loads origin.
 * Message turns page commands into window actions, update steps and stored state, and Notify sends
 * JSON back. Task lists from the page are kept in tasks and scanned for reminders. The window can
 * fold into a PetWindow and be restored, and its layout is saved to a settings file.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

partial class TaskWindow : Form {
  private const string DesktopVersion="0.2.3";
  /// <summary>
  /// CheckUpdate compares a manifest's versionCode with this; a code of 203 or less means no
  /// update.
  /// </summary>
  private const int DesktopCode=203;
  /// <summary>
  /// hotkey holds a Keys value limited to A, W or Space. hotkeyOk records whether the last
  /// registration succeeded.
  /// </summary>
  int hotkey=(int)Keys.A;bool hotkeyOk;
  readonly WebView2 web=new WebView2();
  /// <summary>
  /// The 8388608-character limit also caps the legacy queue file size in ImportLegacyQueue.
  /// </summary>
  readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=8388608};
  readonly string folder,origin;
  readonly bool preview;
  readonly NotifyIcon tray=new NotifyIcon();
  readonly System.Windows.Forms.Timer reminders=new System.Windows.Forms.Timer{Interval=15000};
  readonly System.Windows.Forms.Timer foldTimer=new System.Windows.Forms.Timer{Interval=1600};
  /// <summary>
  /// Reminder keys already shown; emptied when the user changes.
  /// </summary>
  readonly HashSet<string> alerted=new HashSet<string>();
  /// <summary>
  /// User ids whose legacy queue has been tried this run, so each is imported at most once.
  /// </summary>
  readonly HashSet<string> migrated=new HashSet<string>();
  CoreWebView2Environment environment;
  object[] tasks=new object[0];
  /// <summary>
  /// owner is the user id from the last tasks message; while it is empty, reminders and auto-fold
  /// are off. backgroundTicks counts refresh-eligible reminder ticks.
  /// </summary>
  string owner="";bool quitting,editing,folded,expanded,refreshing;int backgroundTicks;
  /// <summary>
  /// Bounds saved by Fold, moved along with the pet, and put back by Restore.
  /// </summary>
  Rectangle restoreBounds;
  PetWindow petWindow;
  string breed="tuxedo";
  Color surface=ColorTranslator.FromHtml("#171d1d");
  [DllImport("user32.dll")]static extern bool ReleaseCapture();
  [DllImport("user32.dll")]static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr wp,IntPtr lp);
  [DllImport("user32.dll")]static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll")]static extern bool RegisterHotKey(IntPtr h,int id,uint modifiers,uint key);
  [DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr h,int id);
  string settingsFile;
  /// <summary>
  /// Two hours between automatic update checks.
  /// </summary>
  readonly System.Windows.Forms.Timer updateTimer=new System.Windows.Forms.Timer{Interval=7200000};
  Dictionary<string,object> release;
  bool checkingUpdate,downloadingUpdate,installingUpdate;
  /// <summary>
  /// An empty downloadedSetup means no verified installer is held.
  /// </summary>
  string downloadedSetup="",updateStatus="尚未检查";
  int updateProgress;

  /// <summary>
  /// A non-empty previewUrl switches to preview: the page comes from that URL and the window sits
  /// off screen. Settings are neither read nor saved, updates, tray icon and hotkey are off, and
  /// closing really closes.
  /// </summary>
  public TaskWindow(string previewUrl) {
    preview=!string.IsNullOrEmpty(previewUrl);
    origin=preview?previewUrl:"https://garroro.example/tasks?native=1";
    InitializeUpdates();
    Text="GARRORO · 工作日历";
    FormBorderStyle=FormBorderStyle.None;
    AutoScaleMode=AutoScaleMode.Dpi;
    MinimumSize=new Size(320,340);Size=new Size(390,600);StartPosition=FormStartPosition.Manual;
    BackColor=surface;Padding=new Padding(5);
    Rectangle a=Screen.PrimaryScreen.WorkingArea;Location=new Point(a.Right-Width-24,a.Top+30);
    Icon=new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"icon.ico"));
    folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GARRORO","TaskWindow");
    settingsFile=Path.Combine(folder,"desktop-settings.json");
    // The folder must exist before the settings file and the WebView2 data folder are used.
    Directory.CreateDirectory(folder);
    if(!preview) ReadSettings(); else Location=new Point(-3000,-3000);
    web.Dock=DockStyle.Fill;web.DefaultBackgroundColor=surface;Controls.Add(web);

    var m=new ContextMenuStrip();
    m.Items.Add("打开工作日历",null,(s,e)=>Restore());
    m.Items.Add("打开项目管理桌",null,(s,e)=>OpenBrowser("https://garroro.example/workspace"));
    m.Items.Add("退出",null,(s,e)=>{quitting=true;Close();});
    tray.Icon=Icon;
    tray.Text="GARRORO · 工作安排与记事";
    tray.ContextMenuStrip=m;
    tray.Visible=!preview;
    tray.DoubleClick+=(s,e)=>Restore();
    tray.BalloonTipClicked+=(s,e)=>Restore();
    // Each 15-second tick checks reminders. While folded or hidden, every second eligible tick
    // (about every 30 s) asks the page to refresh. The ++ sits last in the condition, so it only
    // counts ticks where a refresh could run, and refreshing prevents overlapping calls.
    reminders.Tick+=async(s,e)=>{CheckReminders();if(!((folded||!Visible)&&web.CoreWebView2!=null&&!refreshing&&++backgroundTicks%2==0))return;refreshing=true;
      try{await web.CoreWebView2.ExecuteScriptAsync("window.GARROROTasks && window.GARROROTasks.refresh()");}catch{}finally{refreshing=false;}
    };
    reminders.Start();
    // Fires once, 1.6 s after Snap docks the window to a side, and folds only if nothing is being
    // edited, a user is known and the window isn't already folded.
    foldTimer.Tick+=(s,e)=>{foldTimer.Stop();if(!editing&&!string.IsNullOrEmpty(owner)&&!folded)Fold();};
    FormClosing+=(s,e)=>{
      // The pet window is closed on every close attempt, including one that only hides.
      if(petWindow!=null){petWindow.Close();petWindow=null;}
      // Closing without quitting only hides to the tray; the hotkey and timers are released only
      // on a real quit, a Windows shutdown or sign-out, or in preview.
      if(!quitting&&!preview&&e.CloseReason!=CloseReason.WindowsShutDown){e.Cancel=true;SaveSettings();Hide();}
      else{SaveSettings();if(!preview)UnregisterHotKey(Handle,191);tray.Dispose();reminders.Stop();foldTimer.Stop();}};

    // On first show this binds the hotkey, uses a separate data folder for preview and hooks
    // events. It then imports any legacy session cookie before the first navigation. Any failure
    // shows the exception type and exits.
    Shown+=async(s,e)=>{
      try{
        if(!preview)BindHotkey();
        string root=Path.Combine(folder,preview?"PreviewWebView2":"WebView2");
        var options=new CoreWebView2EnvironmentOptions();
        if(preview)options.AdditionalBrowserArguments="--remote-debugging-port=9230";
        environment=await CoreWebView2Environment.CreateAsync(null,root,options);
        await web.EnsureCoreWebView2Async(environment);
        web.CoreWebView2.Settings.AreDevToolsEnabled=preview;
        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
        web.CoreWebView2.WebMessageReceived+=Message;
        // After each navigation the page gets the current layout, opacity percent, pin state and
        // hotkey.
        web.CoreWebView2.NavigationCompleted+=(sender,args)=>Notify(new{type=expanded?"expand":"compact",opacity=(int)(Opacity*100),pin=TopMost,hotkey});
        // Navigations that Trusted rejects are cancelled; https ones open in the system browser
        // instead, and others are dropped.
        web.CoreWebView2.NavigationStarting+=(sender,args)=>{Uri u;
          if(!Uri.TryCreate(args.Uri,UriKind.Absolute,out u)||!Trusted(u)){args.Cancel=true;if(u!=null&&u.Scheme=="https")OpenBrowser(args.Uri);}};
        // Handled is always set, so WebView2 never opens its own window. Attachment paths on an
        // accepted host open in a viewer form reusing this environment; other https links go to
        // the browser.
        web.CoreWebView2.NewWindowRequested+=async(sender,args)=>{args.Handled=true;Uri requested;
          if(Uri.TryCreate(args.Uri,UriKind.Absolute,out requested)){
            if(Trusted(requested)&&(requested.AbsolutePath=="/widget-api/attachment"||Regex.IsMatch(requested.AbsolutePath,@"^/desk-api/[a-f0-9-]{36}/file$"))){
              var viewer=new Form{Text="GARRORO · 截图附件",Size=new Size(760,660),StartPosition=FormStartPosition.CenterParent,BackColor=surface,Icon=Icon};
              var viewerWeb=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=surface};viewer.Controls.Add(viewerWeb);viewer.Show(this);
              await viewerWeb.EnsureCoreWebView2Async(environment);viewerWeb.CoreWebView2.Navigate(args.Uri);
            }else if(requested.Scheme=="https")OpenBrowser(args.Uri);}};
        if(!preview)await ImportLegacySession();
        web.CoreWebView2.Navigate(origin);
      }catch(Exception err){MessageBox.Show(this,"无法启动工作窗口。请安装或更新 Microsoft Edge WebView2 Runtime 后重试。\n"+err.GetType().Name,"GARRORO");quitting=true;Close();}};
  }
  bool Trusted(Uri u){return preview?u.Host=="127.0.0.1"&&u.Port==4191:u.Scheme=="https"&&u.Host=="garroro.example";}
  static void OpenBrowser(string uri){try{Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});}catch{}}
  /// <summary>
  /// Messages sent before WebView2 is ready are dropped.
  /// </summary>
  void Notify(object message){if(web.CoreWebView2!=null)web.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));}
  /// <summary>
  /// Messages whose source fails Trusted are ignored. Any exception from a command, such as a
  /// missing key or a failed conversion, is reported to the page as one generic error.
  /// </summary>
  async void Message(object sender,CoreWebView2WebMessageReceivedEventArgs e){
    Uri source;if(!Uri.TryCreate(e.Source,UriKind.Absolute,out source)||!Trusted(source))return;
    try{
      var payload=json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);if(payload==null||!payload.ContainsKey("command"))return;
      string command=Convert.ToString(payload["command"]);
      switch(command){
        case "updateState":UpdateMessage();break;
        case "updateDownload":await DownloadUpdate();break;
        case "updateInstall":await InstallUpdate();break;
        case "updateCheck":await CheckUpdate(true);break;
      case "drag":case "catDrag":
        foldTimer.Stop();
        // Releasing mouse capture and sending a caption button-down message lets Windows drag the
        // borderless window.
        ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);break;
      case "compact":
        expanded=false;folded=false;
        // Fit keeps the size within the working area less 20 px, and Clamp pulls the window back
        // on screen.
        TransparencyKey=Color.Empty;BackColor=surface;MinimumSize=new Size(320,340);Size=Fit(new Size(390,600));Clamp();Notify(new{type="compact"});SaveSettings();break;
      case "expand":
        expanded=true;folded=false;
        TransparencyKey=Color.Empty;BackColor=surface;MinimumSize=new Size(560,400);Size=Fit(new Size(1100,800));Clamp();Notify(new{type="expand"});SaveSettings();break;
      case "hide":foldTimer.Stop();Hide();SaveSettings();break;
      case "fold":Fold();break;
      case "restore":Restore();break;
      // While editing is true, folding is blocked, and any pending auto-fold is cancelled.
      case "editing":editing=payload.ContainsKey("active")&&Convert.ToBoolean(payload["active"]);if(editing)foldTimer.Stop();break;
      case "hotkey":
        int requested=Convert.ToInt32(payload["key"]);
        // If the new key can't be registered, the previous key is rebound and the page is told.
        // Either way the page gets the key now in effect.
        if(new[]{(int)Keys.A,(int)Keys.W,(int)Keys.Space}.Contains(requested)){
          int previous=hotkey;
          hotkey=requested;BindHotkey();
          if(!hotkeyOk){hotkey=previous;BindHotkey();Notify(new{error="快捷键已被其它程序占用，请选择另一组"});}
          SaveSettings();Notify(new{hotkey});}break;
      // value is a percent clamped to 65–100: 40 gives 0.65, 80 gives 0.8.
      case "opacity":Opacity=Math.Max(.65,Math.Min(1,Convert.ToDouble(payload["value"])/100));SaveSettings();break;
      case "pin":TopMost=Convert.ToBoolean(payload["active"]);SaveSettings();break;
      case "theme":string color=Convert.ToString(payload["background"]);
        // Only #rrggbb strings are accepted. The colour is stored in every case but applied only
        // while not folded.
        if(Regex.IsMatch(color??"",@"^#[a-fA-F0-9]{6}$")){surface=ColorTranslator.FromHtml(color);if(!folded){BackColor=surface;web.DefaultBackgroundColor=surface;}}break;
      case "pet":string selected=Convert.ToString(payload["breed"]);
        if(new[]{"tuxedo","blue","ginger","ragdoll","siamese"}.Contains(selected))breed=selected;break;
      case "tasks":
        string user=Convert.ToString(payload["userId"]);
        if(owner!=user){owner=user;alerted.Clear();}
        // A missing or non-list tasks value gives an empty array.
        tasks=payload.ContainsKey("tasks")&&payload["tasks"] is System.Collections.IEnumerable?((System.Collections.IEnumerable)payload["tasks"]).Cast<object>().ToArray():new object[0];
        if(!preview)ImportLegacyQueue(user);
        break;
      }
    }catch{Notify(new{error="窗口设置未完成，请重试"});}
  }
  /// <summary>
  /// Example: working area 1366×728 and request 1100×800 give 1100×708.
  /// </summary>
  Size Fit(Size requested){Rectangle area=Screen.FromControl(this).WorkingArea;return new Size(Math.Min(area.Width-20,requested.Width),Math.Min(area.Height-20,requested.Height));}
  /// <summary>
  /// If the window is larger than the area, the left or top edge wins because Max is applied last.
  /// </summary>
  void Clamp(){Rectangle area=Screen.FromControl(this).WorkingArea;Left=Math.Max(area.Left,Math.Min(area.Right-Width,Left));Top=Math.Max(area.Top,Math.Min(area.Bottom-Height,Top));}
  /// <summary>
  /// Runs when a move or resize ends. Edges within 22 px of the working area snap to it, and
  /// touching a side starts the fold countdown.
  /// </summary>
  void Snap(){if(preview)return;
    Rectangle a=Screen.FromControl(this).WorkingArea;bool side=false;
    if(Math.Abs(Left-a.Left)<22){Left=a.Left;side=true;}else if(Math.Abs(Right-a.Right)<22){Left=a.Right-Width;side=true;}
    if(Math.Abs(Top-a.Top)<22)Top=a.Top;if(Math.Abs(Bottom-a.Bottom)<22)Top=a.Bottom-Height;
    SaveSettings();
    if(side&&!folded&&!editing&&!string.IsNullOrEmpty(owner)){foldTimer.Stop();foldTimer.Start();}}
  /// <summary>
  /// The pet goes on the side nearer the window's centre, at the window's top limited so 112 px
  /// fit. Settings aren't saved while folded, so the saved layout stays the unfolded one.
  /// </summary>
  void Fold(){
    if(folded||editing)return;
    restoreBounds=Bounds;folded=true;
    Rectangle screen=Screen.FromControl(this).WorkingArea;
    // Called when the pet is dragged to x,y. Example: on a screen 1920 wide, x=1000 gives 1044 ≥
    // 960, so the pet moves to 1832 and restoreBounds to the right edge, and its top follows the
    // pet.
    petWindow=new PetWindow(breed,()=>Restore(),(x,y)=>{
      Rectangle d=Screen.FromPoint(new Point((int)x,(int)y)).WorkingArea;
      petWindow.Left=x+44<d.Left+d.Width/2?d.Left:d.Right-88;
      petWindow.Top=Math.Max(d.Top,Math.Min(d.Bottom-112,y));
      restoreBounds.X=petWindow.Left+44<d.Left+d.Width/2?d.Left:d.Right-restoreBounds.Width;
      restoreBounds.Y=Math.Max(d.Top,Math.Min(d.Bottom-restoreBounds.Height,(int)petWindow.Top));});
    petWindow.Left=restoreBounds.Left+restoreBounds.Width/2<screen.Left+screen.Width/2?screen.Left:screen.Right-88;
    petWindow.Top=Math.Max(screen.Top,Math.Min(screen.Bottom-112,restoreBounds.Top));
    if(preview){petWindow.Left=-3000;petWindow.Top=-3000;}
    petWindow.Show();
    Hide();Notify(new{type="fold"});
  }
  void Restore(){
    if(petWindow!=null){petWindow.Close();petWindow=null;}
    // Saved bounds are clamped again because the pet may have moved them to another screen.
    if(folded){folded=false;Bounds=restoreBounds;Clamp();Notify(new{type="restore"});}
    Show();Activate();foldTimer.Stop();}
  /// <summary>
  /// Id 191 is shared by register, unregister and WndProc. Unregistering first lets the same id be
  /// bound to a new key.
  /// </summary>
  void BindHotkey(){UnregisterHotKey(Handle,191);hotkeyOk=RegisterHotKey(Handle,191,0x4003u,(uint)hotkey);}
  protected override void WndProc(ref Message m){
    // The hotkey hides a visible window and otherwise restores it. For hit tests that return
    // client area (1), points within 7 px of an edge get edge or corner codes so the borderless
    // window can be resized; the short casts keep negative screen coordinates.
    if(m.Msg==0x0312&&m.WParam.ToInt32()==191){if(Visible&&!folded){Hide();SaveSettings();}else Restore();}
    else if(m.Msg==0x0232){base.WndProc(ref m);Snap();}
    else if(m.Msg==0x84&&!folded){base.WndProc(ref m);if((int)m.Result==1){long lp=(long)m.LParam;Point p=PointToClient(new Point((short)(lp&0xffff),(short)((lp>>16)&0xffff)));
      bool left=p.X<7,right=p.X>ClientSize.Width-7,top=p.Y<7,bottom=p.Y>ClientSize.Height-7;
      int hit=top&&left?13:top&&right?14:bottom&&left?16:bottom&&right?17:left?10:right?11:top?12:bottom?15:1;m.Result=new IntPtr(hit);}
    }else base.WndProc(ref m);
  }
  /// <summary>
  /// A task is due at date and time minus remindMinutes, and fires on the first tick 0–75 s after
  /// that. Example: 09:30 with remindMinutes 10 is due at 09:20 and fires on a tick up to 09:21:15.
  /// The key includes date, time and minutes, so changing any of them re-arms it.
  /// </summary>
  void CheckReminders(){if(preview||string.IsNullOrEmpty(owner))return;
    foreach(object t in tasks){var d=t as Dictionary<string,object>;if(d==null||Bool(d,"done")||!Bool(d,"reminder")||Num(d,"deletedAt")>0)continue;
      string id=Str(d,"id"),date=Str(d,"date"),time=Str(d,"time");DateTime when;
      if(!DateTime.TryParseExact(date+" "+time,"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out when))continue;
      when=when.AddMinutes(-Num(d,"remindMinutes"));string key=owner+":"+id+":"+date+":"+time+":"+Num(d,"remindMinutes");
      double seconds=(DateTime.Now-when).TotalSeconds;
      if(seconds<0||seconds>75||alerted.Contains(key))continue;alerted.Add(key);
      tray.ShowBalloonTip(10000,"GARRORO · 工作提醒",Str(d,"name"),ToolTipIcon.Info);}}
  static string Str(Dictionary<string,object> d,string k){return d.ContainsKey(k)?Convert.ToString(d[k]):"";}
  /// <summary>
  /// Missing keys give "", false or 0; Bool needs a real bool, and Num turns failed conversions
  /// into 0.
  /// </summary>
  static bool Bool(Dictionary<string,object> d,string k){return d.ContainsKey(k)&&d[k] is bool&&(bool)d[k];}
  static double Num(Dictionary<string,object> d,string k){try{return d.ContainsKey(k)?Convert.ToDouble(d[k]):0;}catch{return 0;}}
  /// <summary>
  /// Any failure keeps the defaults. The size is fitted and clamped to the current screen, and
  /// expanded is inferred from a width of at least 560.
  /// </summary>
  void ReadSettings(){try{
    if(!File.Exists(settingsFile))return;
    var d=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(settingsFile));
    Size=new Size((int)Num(d,"width"),(int)Num(d,"height"));
    Location=new Point((int)Num(d,"left"),(int)Num(d,"top"));
    Opacity=Math.Max(.65,Math.Min(1,Num(d,"opacity")));TopMost=Bool(d,"pin");
    int saved=(int)Num(d,"hotkey");if(new[]{(int)Keys.A,(int)Keys.W,(int)Keys.Space}.Contains(saved))hotkey=saved;
    Size=Fit(Size);expanded=Width>=560;Clamp();
  }catch{}
  }
  /// <summary>
  /// The file is written to .tmp and then swapped in, so a failed write leaves the old file intact.
  /// </summary>
  void SaveSettings(){if(preview||folded)return;
    try{string temp=settingsFile+".tmp";
      var value=new{left=Left,top=Top,width=Width,height=Height,opacity=Opacity,pin=TopMost,hotkey};
      File.WriteAllText(temp,json.Serialize(value),System.Text.Encoding.UTF8);
      if(File.Exists(settingsFile))File.Replace(temp,settingsFile,null);else File.Move(temp,settingsFile);
    }catch{}}
  /// <summary>
  /// Runs only when session.xml exists and no cookie of that name is set. It decrypts a hex-encoded
  /// blob for the current user, accepts only a 64-hex token, and stores it as a secure, HttpOnly,
  /// strict cookie for 30 days. The hex is capped at 4096 characters, and plain bytes are cleared
  /// after decoding.
  /// </summary>
  async Task ImportLegacySession(){
    string sourcePath=Path.Combine(folder,"session.xml");if(!File.Exists(sourcePath))return;
    var cookies=await web.CoreWebView2.CookieManager.GetCookiesAsync("https://garroro.example");
    if(cookies.Any(c=>c.Name=="__Host-setbox-desk"))return;
    try{
    var doc=new XmlDocument{XmlResolver=null};doc.Load(sourcePath);
    var node=doc.SelectSingleNode(@"//*[local-name()='SS' and @N='Token']");if(node==null)return;
    string hex=node.InnerText;if(hex.Length%2!=0||hex.Length>4096)return;
    byte[] encrypted=Enumerable.Range(0,hex.Length/2).Select(i=>Convert.ToByte(hex.Substring(i*2,2),16)).ToArray();
    byte[] plain=ProtectedData.Unprotect(encrypted,null,DataProtectionScope.CurrentUser);
    string token=System.Text.Encoding.Unicode.GetString(plain);Array.Clear(plain,0,plain.Length);
    if(!Regex.IsMatch(token,"^[a-f0-9]{64}$"))return;
    var cookie=web.CoreWebView2.CookieManager.CreateCookie("__Host-setbox-desk",token,"garroro.example","/");
    cookie.IsSecure=true;cookie.IsHttpOnly=true;cookie.SameSite=CoreWebView2CookieSameSiteKind.Strict;
    cookie.Expires=DateTime.Now.AddDays(30);web.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
  }catch{}}
  void ImportLegacyQueue(string id){
    // An id counts as tried even if reading fails, so each user is attempted once per run.
    if(!Regex.IsMatch(id??"","^[a-f0-9-]{36}$")||migrated.Contains(id))return;migrated.Add(id);
    string path=Path.Combine(folder,id+".json");
    try{if(!File.Exists(path)||new FileInfo(path).Length>json.MaxJsonLength)return;
      var d=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
      // The pending value is passed to the page unchanged.
      if(d.ContainsKey("pending"))Notify(new{type="legacyQueue",userId=id,pending=d["pending"]});
    }catch{}}
  [STAThread]
  static void Main(string[] args){try{SetProcessDpiAwarenessContext(new IntPtr(-4));}catch{}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // Preview needs exactly two arguments, --preview and a URL on the local preview address;
    // anything else runs normally.
    string preview=args.Length==2&&args[0]=="--preview"&&args[1].StartsWith("http://127.0.0.1:4191/")?args[1]:null;
    Application.Run(new TaskWindow(preview));}
}
