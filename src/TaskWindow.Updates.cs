/*
 * Checks for, downloads and launches desktop updates, reporting each step to the page through
 * UpdateMessage. CheckUpdate fetches a release manifest and vets it with ValidateRelease before
 * storing it in release. DownloadUpdate streams the installer named there into a .part file,
 * checks its length and SHA-256, then moves it into place and records downloadedSetup.
 * InstallUpdate rechecks that file's hash and starts it. The checkingUpdate, downloadingUpdate and
 * installingUpdate flags keep these steps from overlapping, and each step clears its own flag when
 * it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class TaskWindow {
  /// <summary>
  /// Does nothing in preview. Otherwise a check runs on every updateTimer tick and once six seconds
  /// after the window is first shown; the IsDisposed test covers a window closed during that delay.
  /// </summary>
  void InitializeUpdates() {
    if (preview) return;
    updateTimer.Tick+=async(s,e)=>await CheckUpdate(false);
    updateTimer.Start();
    Shown+=async(s,e)=>{await Task.Delay(6000);if(!IsDisposed)await CheckUpdate(false);};
    FormClosed+=(s,e)=>updateTimer.Dispose();
  }
  /// <summary>
  /// Sends the whole update state in one message. ready is true only while a verified installer
  /// path is held, and busy covers all three phases, so the page can gate its buttons on one flag.
  /// </summary>
  void UpdateMessage(){Notify(new{type="desktopUpdate",current=DesktopVersion,available=release==null?"":Convert.ToString(release["version"]),
    status=updateStatus,progress=updateProgress,ready=!string.IsNullOrEmpty(downloadedSetup),busy=checkingUpdate||downloadingUpdate||installingUpdate});}
  /// <summary>
  /// Throws unless every field passes: a version code of at least 1, a version shaped 0.x.y, a
  /// lowercase 64-hex hash, and a size from 1024 bytes to 150 MiB. The URL must be https on the
  /// fixed host and port 443, with a path exactly matching the installer name built from that
  /// version, and no query, fragment or user info. A missing key throws from the dictionary lookup.
  /// </summary>
  static Dictionary<string,object> ValidateRelease(string text,JavaScriptSerializer parser){
    var d=parser.Deserialize<Dictionary<string,object>>(text);if(d==null)throw new IOException("更新信息无效");
    int code=Convert.ToInt32(d["versionCode"]);string version=Convert.ToString(d["version"]);string sha=Convert.ToString(d["sha256"]);
    string url=Convert.ToString(d["url"]);long size=Convert.ToInt64(d["size"]);Uri u;
    if(code<1||!Regex.IsMatch(version??"",@"^0\.\d{1,3}\.\d{1,3}$")||!Regex.IsMatch(sha??"",@"^[a-f0-9]{64}$")||
      size<1024||size>157286400||!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||u.Host!="garroro.example"||u.Port!=443||
      u.AbsolutePath!="/updates/GARRORO-Tasks-"+version+"-Setup.exe"||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment)||!string.IsNullOrEmpty(u.UserInfo))
      throw new IOException("更新信息校验失败");
    return d;
  }
  /// <summary>
  /// With redirects off, a 3xx reply fails EnsureSuccessStatusCode instead of being followed. The
  /// eight-minute timeout bounds the whole installer download.
  /// </summary>
  static HttpClient UpdateClient(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    var handler=new HttpClientHandler{AllowAutoRedirect=false};var client=new HttpClient(handler);client.Timeout=TimeSpan.FromMinutes(8);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("GARRORO/"+DesktopVersion);return client;}
  /// <summary>
  /// manual only decides the tray balloon: automatic checks announce a newly found release. Any
  /// failure, including a manifest rejected by ValidateRelease, leaves release unchanged and only
  /// sets the status; the early return still runs finally.
  /// </summary>
  async Task CheckUpdate(bool manual){
    if(checkingUpdate||downloadingUpdate||installingUpdate)return;
    checkingUpdate=true;updateStatus="正在检查更新…";UpdateMessage();
    try{using(var client=UpdateClient()){
      string text=await(await client.GetAsync("https://garroro.example/updates/windows-latest.json")).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
      var d=ValidateRelease(text,json);
      if(Convert.ToInt32(d["versionCode"])<=DesktopCode){release=null;updateStatus="当前已是最新版本 "+DesktopVersion;return;}
      // A different hash means a different installer, so an earlier download is dropped. Finding
      // the same release again keeps a finished download ready.
      bool changed=release==null||Convert.ToString(release["sha256"])!=Convert.ToString(d["sha256"]);
      if(changed)downloadedSetup="";release=d;updateStatus="发现新版 "+Convert.ToString(d["version"]);
      if(changed&&!manual)tray.ShowBalloonTip(10000,"GARRORO 有新版本","打开窗口，在设置中下载更新。",ToolTipIcon.Info);
    }}catch{updateStatus="检查未完成，请检查网络后重试";}
    finally{checkingUpdate=false;UpdateMessage();}
  }
  async Task DownloadUpdate(){
    if(release==null||downloadingUpdate||checkingUpdate||installingUpdate)return;
    downloadingUpdate=true;updateProgress=0;updateStatus="正在下载…";UpdateMessage();string tempPath="";
    try{var d=new Dictionary<string,object>(release);
      string updates=Path.Combine(folder,"Updates");Directory.CreateDirectory(updates);
      string path=Path.Combine(updates,"GARRORO-Tasks-"+Convert.ToString(d["version"])+"-Setup.exe");tempPath=path+".part";
      long total=Convert.ToInt64(d["size"]),received=0;
      using(var client=UpdateClient()){
        var response=await client.GetAsync(Convert.ToString(d["url"]),HttpCompletionOption.ResponseHeadersRead);
        using(response){response.EnsureSuccessStatusCode();
        // A declared Content-Length must equal the manifest size. The loop also stops once more
        // bytes arrive than expected, and the check after the stream catches a short body.
        if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=total)throw new IOException();
        using(var input=await response.Content.ReadAsStreamAsync())using(var output=new FileStream(tempPath,FileMode.Create,FileAccess.Write,FileShare.None,65536,true)){
          var data=new byte[65536];int read;int last=-1;
          while((read=await input.ReadAsync(data,0,data.Length))>0){received+=read;if(received>total)throw new IOException();
            // Progress is sent only when the whole percent changes. For example, total 2,000,000
            // and received 1,000,000 give 50, so the loop sends at most 101 messages.
            await output.WriteAsync(data,0,read);int percent=(int)(received*100/total);
            if(percent!=last){last=percent;updateProgress=percent;UpdateMessage();}}
        }}
        if(received!=total)throw new IOException();}
      using(var file=File.OpenRead(tempPath))using(var sha=SHA256.Create()){
        string actual=string.Concat(sha.ComputeHash(file).Select(b=>b.ToString("x2")));
        if(actual!=Convert.ToString(d["sha256"]))throw new IOException();}
      // Only a fully verified file gets the final name, replacing any older file of that name.
      if(File.Exists(path))File.Delete(path);File.Move(tempPath,path);downloadedSetup=path;
      updateStatus="下载及校验完成，点击安装并重启";
    }catch{updateStatus="下载未完成或校验失败，可以重试";downloadedSetup="";
      // On any failure the partial file is removed, and errors from that delete are ignored.
      if(!string.IsNullOrEmpty(tempPath)&&File.Exists(tempPath)){try{File.Delete(tempPath);}catch{}}}
    finally{downloadingUpdate=false;UpdateMessage();}
  }
  /// <summary>
  /// The page must answer true to prepareUpdate; any other reply stops the install but keeps the
  /// download. The hash is checked again because the file may have changed since the download. The
  /// check is skipped if WebView2 never started. quitting=true makes Close really exit instead of
  /// hiding to the tray.
  /// </summary>
  async Task InstallUpdate(){
    if(string.IsNullOrEmpty(downloadedSetup)||release==null||installingUpdate)return;
    installingUpdate=true;UpdateMessage();
    try{
      if(web.CoreWebView2!=null){string state=await web.CoreWebView2.ExecuteScriptAsync("window.GARROROTasks && window.GARROROTasks.prepareUpdate()");
        if(state!="true"){updateStatus="请先保存或关闭正在编辑的项目，再安装";installingUpdate=false;UpdateMessage();return;}}
      using(var file=File.OpenRead(downloadedSetup))using(var sha=SHA256.Create()){
        string actual=string.Concat(sha.ComputeHash(file).Select(b=>b.ToString("x2")));
        if(actual!=Convert.ToString(release["sha256"]))throw new IOException();}
      SaveSettings();
      var info=new ProcessStartInfo(downloadedSetup,"--update --restart");info.UseShellExecute=true;Process.Start(info);
      quitting=true;Close();
    }catch{installingUpdate=false;downloadedSetup="";updateStatus="安装未启动，请重新下载后重试";UpdateMessage();}
  }
}
