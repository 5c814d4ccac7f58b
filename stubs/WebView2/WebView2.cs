/*
 * Stand-in for the WebView2 control and its Edge runtime, which exist only on Windows. It is built
 * into the program off Windows instead of the Microsoft.Web.WebView2 package and holds only what
 * PulseForm uses. It runs Debian's headless Chromium and drives one page over the DevTools
 * protocol: mapped-host requests are answered from the folder, top-level loads raise
 * NavigationStarting, window.chrome.webview carries the messages, and the viewport follows the
 * control's size. The control shows the page's screencast frames and passes mouse and keys on.
 * Events reach the form on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldaVex;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
 public enum CoreWebView2HostResourceAccessKind{Deny,Allow,DenyCors}
 public enum CoreWebView2CapturePreviewImageFormat{Png,Jpeg}
 public sealed class CoreWebView2Environment {
  internal string Folder;
  public static Task<CoreWebView2Environment> CreateAsync(string browserFolder,string userDataFolder){Directory.CreateDirectory(userDataFolder);return Task.FromResult(new CoreWebView2Environment{Folder=userDataFolder});}
 }
 public sealed class CoreWebView2Settings { public bool AreDefaultContextMenusEnabled=true,AreDevToolsEnabled=true,IsStatusBarEnabled=true; }
 public sealed class CoreWebView2NavigationStartingEventArgs:EventArgs { public string Uri{get;internal set;} public bool Cancel{get;set;} }
 public sealed class CoreWebView2NavigationCompletedEventArgs:EventArgs { public bool IsSuccess{get;internal set;} }
 public sealed class CoreWebView2NewWindowRequestedEventArgs:EventArgs { public string Uri{get;internal set;} public bool Handled{get;set;} }
 public sealed class CoreWebView2WebMessageReceivedEventArgs:EventArgs { public string WebMessageAsJson{get;internal set;} }
 public sealed class CoreWebView2:IDisposable {
  const string Bridge="(()=>{const l=[];window.chrome=window.chrome||{};chrome.webview={postMessage:m=>__wvPost(JSON.stringify(m)),addEventListener:(t,f)=>{if(t==='message')l.push(f)},removeEventListener:(t,f)=>{const i=l.indexOf(f);if(i>=0)l.splice(i,1)},_fire:d=>l.forEach(f=>f({data:d}))};window.open=u=>{__wvOpen(String(u||''));return null};})()";
  static readonly Dictionary<string,string> Types=new Dictionary<string,string>{{".html","text/html"},{".js","text/javascript"},{".css","text/css"},{".svg","image/svg+xml"},{".png","image/png"},{".json","application/json"}};
  readonly Process browser;readonly ClientWebSocket socket=new ClientWebSocket();readonly SynchronizationContext ui;
  readonly ConcurrentDictionary<int,TaskCompletionSource<Dictionary<string,object>>> calls=new ConcurrentDictionary<int,TaskCompletionSource<Dictionary<string,object>>>();
  readonly SemaphoreSlim sending=new SemaphoreSlim(1);readonly Dictionary<string,string> maps=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);int seq;
  public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();internal event Action<Image> Frame;
  public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
  public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
  public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
  public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
  CoreWebView2(Process p){browser=p;ui=SynchronizationContext.Current??new SynchronizationContext();}
  internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env,int width,int height){
   var p=Process.Start(new ProcessStartInfo("chromium","--headless=new --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-quic --hide-scrollbars --remote-allow-origins=* --remote-debugging-port=0 --user-data-dir=\""+env.Folder+"\" about:blank"){UseShellExecute=false,RedirectStandardError=true});
   string line,ws=null;while(ws==null&&(line=await p.StandardError.ReadLineAsync())!=null)if(line.StartsWith("DevTools listening on "))ws=line.Substring(22).Trim();
   if(ws==null)throw new IOException("Chromium no arrancó.");
   var port=new Uri(ws).Port;var __=Task.Run(()=>p.StandardError.ReadToEnd());
   string page=null;
   using(var w=new WebClient())foreach(var t in (List<object>)Json.Parse("{\"l\":"+w.DownloadString("http://127.0.0.1:"+port+"/json/list")+"}")["l"]){var d=(Dictionary<string,object>)t;if(Json.V(d,"type")=="page"){page=Json.V(d,"webSocketDebuggerUrl");break;}}
   var c=new CoreWebView2(p);await c.socket.ConnectAsync(new Uri(page),CancellationToken.None);c.Receive();
   foreach(var n in new[]{"__wvPost","__wvOpen"})await c.Call("Runtime.addBinding",new{name=n});
   await c.Call("Runtime.enable",new{});await c.Call("Page.enable",new{});
   await c.Call("Page.addScriptToEvaluateOnNewDocument",new{source=Bridge});
   await c.Call("Fetch.enable",new{patterns=new[]{new{urlPattern="*"}}});
   await c.Resize(width,height);await c.Call("Page.startScreencast",new{format="png"});return c;
  }
  internal Task Resize(int width,int height){return Call("Emulation.setDeviceMetricsOverride",new{width=Math.Max(width,1),height=Math.Max(height,1),deviceScaleFactor=1,mobile=false});}
  async Task<Dictionary<string,object>> Call(string method,object args){
   int id=Interlocked.Increment(ref seq);var done=new TaskCompletionSource<Dictionary<string,object>>(TaskCreationOptions.RunContinuationsAsynchronously);calls[id]=done;
   var bytes=Encoding.UTF8.GetBytes(Json.Text(new{id,method,@params=args}));
   await sending.WaitAsync().ConfigureAwait(false);try{await socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,CancellationToken.None).ConfigureAwait(false);}finally{sending.Release();}
   var r=await done.Task.ConfigureAwait(false);if(r.ContainsKey("error"))throw new IOException(method+": "+Json.V(r,"error"));return OnlineUpdates.Object(r,"result");
  }
  async void Receive(){
   var buf=new byte[1<<16];var msg=new MemoryStream();
   try{while(socket.State==WebSocketState.Open){var r=await socket.ReceiveAsync(new ArraySegment<byte>(buf),CancellationToken.None).ConfigureAwait(false);if(r.MessageType==WebSocketMessageType.Close)break;msg.Write(buf,0,r.Count);if(!r.EndOfMessage)continue;
    var d=Json.Parse(Encoding.UTF8.GetString(msg.ToArray()));msg.SetLength(0);TaskCompletionSource<Dictionary<string,object>> t;
    if(d.ContainsKey("id")){if(calls.TryRemove(Json.I(d,"id"),out t))t.SetResult(d);}else Event(Json.V(d,"method"),OnlineUpdates.Object(d,"params"));}}
   catch{}
   foreach(var t in calls.Values)t.TrySetException(new IOException("Chromium se cerró."));
  }
  void OnUi(Action a){ui.Post(s=>a(),null);}
  void Event(string method,Dictionary<string,object> p){
   switch(method){
    case "Runtime.bindingCalled":var payload=Json.V(p,"payload");
     if(Json.V(p,"name")=="__wvPost")OnUi(()=>WebMessageReceived?.Invoke(this,new CoreWebView2WebMessageReceivedEventArgs{WebMessageAsJson=payload}));
     else OnUi(()=>NewWindowRequested?.Invoke(this,new CoreWebView2NewWindowRequestedEventArgs{Uri=payload}));break;
    case "Page.loadEventFired":OnUi(()=>NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=true}));break;
    case "Fetch.requestPaused":Paused(p);break;
    case "Page.screencastFrame":var _=Call("Page.screencastFrameAck",new{sessionId=Json.I(p,"sessionId")});var png=Convert.FromBase64String(Json.V(p,"data"));OnUi(()=>Frame?.Invoke(Image.FromStream(new MemoryStream(png))));break;
   }
  }
  void Paused(Dictionary<string,object> p){
   var id=Json.V(p,"requestId");var url=Json.V(OnlineUpdates.Object(p,"request"),"url");
   Action serve=()=>{var u=new Uri(url);string folder;
    if(u.Scheme!="https"||!maps.TryGetValue(u.Host,out folder)){var _=Call("Fetch.continueRequest",new{requestId=id});return;}
    var file=Path.Combine(folder,Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));var ok=File.Exists(file);
    string mime;Types.TryGetValue(Path.GetExtension(file),out mime);
    var __=Call("Fetch.fulfillRequest",new{requestId=id,responseCode=ok?200:404,responseHeaders=new[]{new{name="Content-Type",value=mime??"application/octet-stream"}},body=Convert.ToBase64String(ok?File.ReadAllBytes(file):new byte[0])});};
   if(Json.V(p,"resourceType")!="Document"){serve();return;}
   OnUi(()=>{var e=new CoreWebView2NavigationStartingEventArgs{Uri=url};NavigationStarting?.Invoke(this,e);if(e.Cancel){var _=Call("Fetch.failRequest",new{requestId=id,errorReason="Aborted"});}else serve();});
  }
  internal void Input(string method,object args){var _=Call(method,args);}
  public void SetVirtualHostNameToFolderMapping(string host,string folder,CoreWebView2HostResourceAccessKind kind){maps[host]=folder;}
  public void Navigate(string uri){var _=Call("Page.navigate",new{url=uri});}
  public void PostWebMessageAsJson(string json){var _=Call("Runtime.evaluate",new{expression="chrome.webview._fire("+json+")"});}
  public async Task<string> ExecuteScriptAsync(string script){
   var r=await Call("Runtime.evaluate",new{expression=script,returnByValue=true,awaitPromise=false});
   if(r.ContainsKey("exceptionDetails"))return "null";object v;return OnlineUpdates.Object(r,"result").TryGetValue("value",out v)?Json.Text(v):"null";
  }
  public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format,Stream stream){
   var r=await Call("Page.captureScreenshot",new{format=format==CoreWebView2CapturePreviewImageFormat.Png?"png":"jpeg"});
   var b=Convert.FromBase64String(Json.V(r,"data"));await stream.WriteAsync(b,0,b.Length);
  }
  public void Dispose(){try{Call("Browser.close",new{}).Wait(2000);}catch{}try{socket.Abort();}catch{}try{if(!browser.WaitForExit(3000))browser.Kill();}catch{}}
 }
}
namespace Microsoft.Web.WebView2.WinForms {
 public class WebView2:Control {
  public CoreWebView2 CoreWebView2{get;private set;}
  public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment){if(CoreWebView2==null){CoreWebView2=await CoreWebView2.StartAsync(environment,Width,Height);CoreWebView2.Frame+=i=>{var old=BackgroundImage;BackgroundImage=i;old?.Dispose();};}}
  void Mouse(string type,MouseEventArgs e,int clicks){CoreWebView2?.Input("Input.dispatchMouseEvent",new{type,x=e.X,y=e.Y,button="left",clickCount=clicks,deltaX=0,deltaY=-e.Delta});}
  protected override void OnMouseDown(MouseEventArgs e){Focus();Mouse("mousePressed",e,1);}
  protected override void OnMouseUp(MouseEventArgs e){Mouse("mouseReleased",e,1);}
  protected override void OnMouseWheel(MouseEventArgs e){Mouse("mouseWheel",e,0);}
  protected override void OnKeyPress(KeyPressEventArgs e){if(!char.IsControl(e.KeyChar))CoreWebView2?.Input("Input.insertText",new{text=e.KeyChar.ToString()});}
  protected override void OnKeyDown(KeyEventArgs e){var key=e.KeyCode==Keys.Back?"Backspace":e.KeyCode==Keys.Enter?"Enter":e.KeyCode==Keys.Tab?"Tab":e.KeyCode==Keys.Escape?"Escape":null;if(key!=null)foreach(var t in new[]{"rawKeyDown","keyUp"})CoreWebView2?.Input("Input.dispatchKeyEvent",new{type=t,key,code=key,windowsVirtualKeyCode=(int)e.KeyCode});}
  protected override bool IsInputKey(Keys k){return k==Keys.Tab||base.IsInputKey(k);}
  protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);if(CoreWebView2!=null){var _=CoreWebView2.Resize(Width,Height);}}
  protected override void Dispose(bool disposing){if(disposing)CoreWebView2?.Dispose();CoreWebView2=null;base.Dispose(disposing);}
 }
}
