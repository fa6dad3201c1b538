/*
 * Hosts a local web UI in WebView2 inside a tray-resident WinForms window and relays the page's
 * JSON messages to broker, update, reminder and diagnostic calls. Main first handles
 * single-argument command-line modes: a WebView2 check, reminders, and status, disconnect or
 * connect read from stdin. Otherwise it keeps one instance per session with a named mutex, and a
 * second launch only signals the first to show itself through a registered window message.
 * Initialize locks the page to a virtual host, blocks requests that leave it and sends each
 * message through Dispatch, which serializes tunnel commands with a semaphore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Desktop : Form {
 /// <summary>
 /// Virtual host mapped to the ui folder; Local accepts only https URLs on this host with the
 /// default port and no user info.
 /// </summary>
 const string Host="ui.pelneria.invalid";
 static readonly string appdata=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"pelneRia");
 /// <summary>
 /// Shared client for fetching connect URLs, with redirects and cookies off, a 5 second timeout and
 /// response bodies capped at 1 MiB (1048576 bytes).
 /// </summary>
 static readonly System.Net.Http.HttpClient http=new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(5),MaxResponseContentBufferSize=1048576};
 readonly Microsoft.Web.WebView2.WinForms.WebView2 view=new Microsoft.Web.WebView2.WinForms.WebView2();
 readonly DesktopUpdates updates=new DesktopUpdates();
 NotifyIcon tray;
 ToolStripItem disconnectItem;ToolStripItem exitItem;
 bool quitting,closing,russian;
 /// <summary>
 /// One slot, so status, disconnect and connect broker calls from the page never overlap; connect
 /// holds it across its own disconnect-then-connect sequence.
 /// </summary>
 readonly SemaphoreSlim tunnelCommands=new SemaphoreSlim(1,1);
 Desktop(){
  Broker.Journal=new DiagnosticJournal(DiagnosticJournal.UiPath);
  Broker.Journal.Add("desktop started version="+DiagnosticJournal.Version);
  FormClosed+=delegate{Broker.Journal.Dispose();};
  Text="pelneRia";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Size=new Size(550,800);MinimumSize=new Size(440,560);StartPosition=FormStartPosition.CenterScreen;
  BackColor=Color.FromArgb(12,14,22);Controls.Add(view);view.Dock=DockStyle.Fill;view.DefaultBackgroundColor=BackColor;
  var menu=new ContextMenuStrip();menu.Items.Add("pelneRia",null,delegate{Show();WindowState=FormWindowState.Normal;Activate();});
  // These menu items start with empty text; SetLanguage fills them, so it must run after both
  // exist.
  disconnectItem=menu.Items.Add(string.Empty,null,async delegate{await DisconnectFromTray(false);});
  exitItem=menu.Items.Add(string.Empty,null,async delegate{await DisconnectFromTray(true);});
  SetLanguage("system");
  tray=new NotifyIcon{Icon=Icon,Text="pelneRia",ContextMenuStrip=menu,Visible=true};tray.DoubleClick+=delegate{Show();WindowState=FormWindowState.Normal;Activate();};
  // quitting is set before Close so FormClosing lets this close through instead of turning it into
  // a disconnect.
  Shown+=async delegate{try{await Initialize();}catch(Exception e){MessageBox.Show("Для запуска нужен Microsoft Edge WebView2 Runtime.\n"+e.GetType().Name,"pelneRia");quitting=true;Close();}};
  // Minimizing hides the window to the tray; the tray menu, a double-click or a second launch
  // restores it.
  Resize+=delegate{if(WindowState==FormWindowState.Minimized)Hide();};
  // A user close is cancelled and replaced by a disconnect followed by exit; closing keeps
  // repeated clicks from queuing more than one. When DisconnectFromTray sets quitting and closes
  // again, the else branch removes the tray icon.
  FormClosing+=delegate(object s,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing&&!quitting){e.Cancel=true;if(!closing){closing=true;BeginInvoke((Action)async delegate{await DisconnectFromTray(true);});}}else{tray.Visible=false;tray.Dispose();}};}
 /// <summary>
 /// "system" resolves to the current UI culture's two-letter code; any result other than "ru" gives
 /// English labels.
 /// </summary>
 void SetLanguage(string code){russian=(code=="system"?System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName:code)=="ru";disconnectItem.Text=russian?"Отключить":"Disconnect";exitItem.Text=russian?"Выход":"Exit";}
 async Task DisconnectFromTray(bool exit){
  // Runs on the thread pool so the broker call does not block the UI thread.
  await Task.Run(()=>Broker.Call("disconnect",null,null,false,null));
  if(exit){quitting=true;Close();}
 }
 /// <summary>
 /// Only a timestamp, exception type names and HResult are written, not messages; IO failures are
 /// ignored.
 /// </summary>
 static void RecordError(Exception ex){try{File.WriteAllText(Path.Combine(appdata,"last-error.txt"),DateTime.UtcNow.ToString("O")+" "+ex.GetType().Name+" "+(ex.InnerException==null?"":ex.InnerException.GetType().Name)+" "+ex.HResult);}catch(IOException){}}
 static bool Local(string url){Uri u;return Uri.TryCreate(url,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.Host==Host&&u.IsDefaultPort&&u.UserInfo=="";}
 /// <summary>
 /// Allowlist for opening links outside the app: two hosts, plus one exact t.me path, each over
 /// https with the default port and no user info.
 /// </summary>
 static bool External(Uri u){return u.Scheme=="https"&&u.UserInfo=="" && u.IsDefaultPort && (u.Host=="service.example" || u.Host=="lookup.example" || (u.Host=="t.me" && u.AbsolutePath=="/example_channel"));}
 static void OpenExternal(string url){Uri u;if(Uri.TryCreate(url,UriKind.Absolute,out u)&&External(u))Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true});}
 async Task Initialize(){
  Directory.CreateDirectory(appdata);
  var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(appdata,"webview"));
  await view.EnsureCoreWebView2Async(env);
  var core=view.CoreWebView2;core.Settings.AreDevToolsEnabled=false;core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.AreBrowserAcceleratorKeysEnabled=false;core.Settings.AreHostObjectsAllowed=false;
  core.SetVirtualHostNameToFolderMapping(Host,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ui"),CoreWebView2HostResourceAccessKind.Deny);
  // Navigation off the virtual host is cancelled; only user-initiated attempts reach OpenExternal,
  // which still drops anything not allowlisted.
  core.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs e){if(!Local(e.Uri)){e.Cancel=true;if(e.IsUserInitiated)OpenExternal(e.Uri);}};
  core.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;if(e.IsUserInitiated)OpenExternal(e.Uri);};
  core.DownloadStarting+=delegate(object s,CoreWebView2DownloadStartingEventArgs e){e.Cancel=true;};
  // Only camera requests from local pages keep the default handling; every other permission is
  // denied.
  core.PermissionRequested+=delegate(object s,CoreWebView2PermissionRequestedEventArgs e){if(!Local(e.Uri)||e.PermissionKind!=CoreWebView2PermissionKind.Camera)e.State=CoreWebView2PermissionState.Deny;};
  core.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All);
  // Besides local URLs, only data: URLs and blobs from the local origin load; everything else gets
  // an empty 403 response.
  core.WebResourceRequested+=delegate(object s,CoreWebView2WebResourceRequestedEventArgs e){string u=e.Request.Uri;if(!Local(u)&&!u.StartsWith("data:")&&!u.StartsWith("blob:https://"+Host+"/"))e.Response=env.CreateWebResourceResponse(new MemoryStream(),403,"Blocked",string.Empty);};
  core.WebMessageReceived+=async delegate(object s,CoreWebView2WebMessageReceivedEventArgs e){
   // Messages from other origins are dropped without any reply.
   if(!Local(e.Source))return;
   // Stays 0 in the error reply when the message fails before its id is read.
   int id=0;
   try
   {
    string json=e.WebMessageAsJson;
    // Oversized messages are rejected before decoding and end in the ok=false reply.
    if(json.Length>40000)throw new InvalidDataException();
    var request=Wire.Decode(json);
    id=Convert.ToInt32(request["id"]);
    var args=(Dictionary<string,object>)request["args"];
    object result=await Dispatch((string)request["command"],args);
    // The window may have closed while Dispatch was awaited.
    if(!IsDisposed)core.PostWebMessageAsJson(Wire.Encode(new{id=id,ok=true,result=result}));
   }
   catch(Exception ex)
   {
    RecordError(ex);
    // The reply carries no detail; the cause is only in last-error.txt.
    if(!IsDisposed)core.PostWebMessageAsJson(Wire.Encode(new{id=id,ok=false}));
   }
  };
  // Registered before navigation so the bridge script is present in every document created.
  await core.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"bridge.js")));
  core.Navigate("https://"+Host+"/index.html");}
 async Task<object> Dispatch(string op,Dictionary<string,object> args){
  if(op=="initial-state")return Broker.Call(op,null,null,false,null);
  if(op=="status" || op=="disconnect")
  {
   await tunnelCommands.WaitAsync();
   try
   {
    bool disconnected;
    // A status request after an unanswered connect is turned into a disconnect.
    if(op=="status" && Broker.WasUnanswered("connect",out disconnected))op="disconnect";
    return await Task.Run(()=>Broker.Call(op,null,null,false,null));
   }
   finally{tunnelCommands.Release();}
  }
  if(op=="connect"){
   System.Net.Http.HttpResponseMessage response;
   // Any fetch failure, including the timeout, surfaces as https-connection-failed.
   try{response=await http.GetAsync((string)args["url"]);}
   catch(Exception){throw new ApplicationException("https-connection-failed");}
   using(response)
    try
    {
     // Without a Content-Length header the comparison with null is false, so size is then limited
     // only by the client's 1 MiB buffer; a declared 200000 bytes exceeds 131072 and returns
     // invalid.
     if(!response.IsSuccessStatusCode || response.Content.Headers.ContentLength>131072)return new {invalid=true};
     if(!Broker.SupportPayloadOnly(await response.Content.ReadAsStringAsync()))return new {invalid=true};
    }
    catch(Exception){throw new ApplicationException("https-connection-failed");}
   string digest=Broker.Digest(new Uri((string)args["url"]).Segments[2]);
   await tunnelCommands.WaitAsync();
   try
   {
    bool disconnected;
    // A stale unanswered connect is disconnected first, while the semaphore is held.
    if(Broker.WasUnanswered("connect",out disconnected))Broker.Call("disconnect",null,null,false,null);
    // Missing optional keys are passed to the broker as null.
    object paths=args.ContainsKey("config-paths")?args["config-paths"]:null;
    object ips=args.ContainsKey("ips")?args["ips"]:null;
    return await Task.Run(()=>Broker.Call("connect",digest,paths,true,ips));
   }
   finally{tunnelCommands.Release();}
  }
  // Dispatch starts on the UI thread, which Main marks STA as Clipboard requires.
  if(op=="copy"){Clipboard.SetText((string)args["value"]);return true;}
  if(op=="clear-appconfigs"){
   return await Task.Run(()=>Broker.Call("clear-appconfigs",null,null,false,null));}
  if(op=="set-language"){
   SetLanguage((string)args["value"]);
   return true;
  }
  if(op=="check-update")return await updates.Check();
  if(op=="install-update")return await updates.Install(Convert.ToInt32(args["build"]));
  if(op=="update-progress")return updates.Progress;
  if(op=="set-reminders"){Reminders.Configure(args);return true;}
  if(op=="forget-reminders"){Reminders.Forget();return true;}
  if(op=="diagnostics")return await Task.Run(()=>DiagnosticJournal.Report());
  if(op=="split-profile")return Broker.SplitProfile();
  // Unknown commands throw, so the page receives ok=false.
  throw new ApplicationException("invalid unrestricted dispatch");}
 /// <summary>
 /// The message registered in NativeUi, posted by a second launch, restores this window.
 /// </summary>
 protected override void WndProc(ref Message m){ if(m.Msg==NativeUi.ShowMessage){Show();WindowState=FormWindowState.Normal;Activate();}base.WndProc(ref m);}
 [STAThread] public static int Main(string[] args){
#pragma warning disable 618
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
#pragma warning restore 618
  // Exit code 0 when a WebView2 runtime version is found, 1 when none is found or the query
  // throws.
  if(args.Length==1 && args[0]=="--check-webview"){try{return String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())?1:0;}catch{return 1;}}
  if(args.Length==1 && (args[0]=="--reminder-1" || args[0]=="--reminder-3")){Reminders.Show(args[0]=="--reminder-1"?1:3);return 0;}
  if(args.Length==1 && (args[0]=="--status" || args[0]=="--disconnect" || args[0]=="--connect-stdin")){
   try{string operation=args[0].Substring(2);string digest=null;if(operation=="connect-stdin"){var url=Console.ReadLine();Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||!External(u)||u.Host=="t.me"||!Regex.IsMatch(u.AbsolutePath,"\\A/(sub|client)/[A-Za-z0-9_-]{8,8192}\\z"))return 2;digest=Broker.Digest(u.Segments[2]);operation="connect";}
    Console.WriteLine(Wire.Encode(Broker.Call(operation,digest,null,false,null)));return 0;}
   catch(Exception e){Console.Error.WriteLine(e.GetType().Name+": "+e.Message);return 1;}
  }
  bool created;
  // The Local\ prefix scopes the mutex to the current session; a second instance broadcasts the
  // show message and exits 0.
  using(var single=new Mutex(true,@"Local\pelneRia.desktop",out created)){
   if(!created){NativeUi.Broadcast();return 0;}
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Desktop());
  }
  return 0;
 }
}

static class NativeUi {
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int RegisterWindowMessage(string message);
 [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window,int msg,IntPtr w,IntPtr l);
 /// <summary>
 /// RegisterWindowMessage returns the same id for the same string in every process, so both
 /// instances agree on it.
 /// </summary>
 internal static readonly int ShowMessage=RegisterWindowMessage("pelneRia.desktop.show.v1");
 /// <summary>
 /// 0xffff is HWND_BROADCAST, posting to all top-level windows; only windows comparing against
 /// ShowMessage react.
 /// </summary>
 internal static void Broadcast(){PostMessage((IntPtr)0xffff,ShowMessage,IntPtr.Zero,IntPtr.Zero);}
}
