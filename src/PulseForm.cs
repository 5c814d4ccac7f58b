/*
 * Hosts a local web page in a WebView2 control and relays each message it posts to a Controller,
 * replying with the same request id. Messages come in through Message and are routed by Dispatch
 * on a pool thread. App updates are bracketed by BeginAppUpdate and EndAppUpdate, and the process
 * exits so a separate script can run the installer. Minimizing the window stops the controller. In
 * self-test mode, each finished navigation runs SelfTest, which saves layout JSON and screenshots
 * at two window sizes and then closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AldaVex {
/// <summary>
/// The form owns the Controller and disposes it when it closes.
/// </summary>
public sealed class PulseForm:Form {
 readonly WebView2 web=new WebView2();readonly Controller controller=new Controller();readonly bool test;
 /// <summary>
 /// Foreground is recomputed on every resize, so only minimizing clears it and calls Stop, and
 /// restoring the window sets it again.
 /// </summary>
 public PulseForm(bool selfTest){test=selfTest;Text="ZALSARO · Pulsador X4";BackColor=Color.Black;ClientSize=new Size(1180,780);MinimumSize=new Size(380,600);StartPosition=FormStartPosition.CenterScreen;web.Dock=DockStyle.Fill;Controls.Add(web);Shown+=async(a,b)=>await Start();FormClosing+=(a,b)=>controller.Dispose();Resize+=(a,b)=>{controller.Foreground=WindowState!=FormWindowState.Minimized;if(!controller.Foreground)controller.Stop();};}
 async Task Start(){
  // The browser profile lives under LocalApplicationData. Only URLs under the mapped virtual host
  // may load, and new windows are refused. Any setup failure shows its message and closes the
  // form.
  try{var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZALSARO","PulsadorX4","WebView"));await web.EnsureCoreWebView2Async(env);web.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;web.CoreWebView2.Settings.AreDevToolsEnabled=false;web.CoreWebView2.Settings.IsStatusBarEnabled=false;web.CoreWebView2.SetVirtualHostNameToFolderMapping("pulsador.zalsaro.local",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"web"),CoreWebView2HostResourceAccessKind.Allow);web.CoreWebView2.NavigationStarting+=(s,e)=>{if(!e.Uri.StartsWith("https://pulsador.zalsaro.local/"))e.Cancel=true;};web.CoreWebView2.NewWindowRequested+=(s,e)=>e.Handled=true;web.CoreWebView2.WebMessageReceived+=Message;web.CoreWebView2.NavigationCompleted+=async(s,e)=>{if(test)await SelfTest();};web.CoreWebView2.Navigate("https://pulsador.zalsaro.local/index.html");}catch(Exception e){MessageBox.Show(e.Message,"ZALSARO Pulsador",MessageBoxButtons.OK,MessageBoxIcon.Information);Close();}
 }
 async void Message(object sender,CoreWebView2WebMessageReceivedEventArgs e){
  // "alive" is answered on the UI thread without Task.Run. Every other op goes to Dispatch on a
  // pool thread, and any exception becomes an error payload instead of escaping the async void
  // handler.
  int id=0;object payload;try{var d=Json.Parse(e.WebMessageAsJson);id=Json.I(d,"id");var op=Json.V(d,"op");if(op=="alive"){controller.Alive=DateTime.UtcNow;payload=new{ok=true};}
  else{payload=await Task.Run(()=>Dispatch(op,d));}
  }catch(Exception ex){payload=new{error=ex.Message};}
  // The reply always echoes the request id, or 0 if parsing failed first. It is skipped once the
  // form or its browser core is gone.
  if(!IsDisposed&&web.CoreWebView2!=null)web.CoreWebView2.PostWebMessageAsJson(Json.Text(new{id,result=payload}));
 }
 object InstallAppUpdate(){
  // A false result from BeginAppUpdate aborts the update. Once it succeeds, the finally block
  // always pairs it with EndAppUpdate, even when the core throws.
  if(!controller.BeginAppUpdate())throw new IOException("Detén la prueba antes de actualizar la aplicación.");
  try{return InstallAppUpdateCore();}
  finally{controller.EndAppUpdate();}
 }
 object InstallAppUpdateCore(){
  if(Json.B(controller.State,"running"))throw new IOException("Detén la prueba antes de actualizar la aplicación.");
  var installer=OnlineUpdates.AppInstaller();
  // An empty installer path from AppInstaller means there is nothing to install, so no script is
  // written.
  if(installer.Length==0)return new{message="Ya tienes la versión vigente."};
  // The running check is repeated after AppInstaller returns, so a test started during that call
  // still blocks the install.
  if(Json.B(controller.State,"running"))throw new IOException("La prueba está en marcha; actualiza después de detenerla.");
  var script=Path.Combine(OnlineUpdates.Cache,"instalar-verificado.ps1");
  // The script waits up to 30 seconds for this process to exit and then starts the installer.
  // Single quotes in the path are doubled to fit inside a PowerShell single-quoted string.
  var text="$ErrorActionPreference = 'Stop'\r\nWait-Process -Id "+Process.GetCurrentProcess().Id+" -Timeout 30 -ErrorAction SilentlyContinue\r\nStart-Process -FilePath '"+installer.Replace("'","''")+"' -WindowStyle Hidden\r\n";
  // The script is written as UTF-8 without a byte order mark.
  File.WriteAllText(script,text,new System.Text.UTF8Encoding(false));
  Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+script+"\""){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});
  // This code runs on a pool thread, so closing is queued to the UI thread. The 600 ms delay lets
  // the reply message be posted before the form closes.
  BeginInvoke(new Action(async()=>{await Task.Delay(600);Close();}));
  return new{message="Descarga verificada. La aplicación se cerrará para instalar."};
 }
 /// <summary>
 /// Runs on a pool thread from Message. An unknown op throws, and Message turns that into an error
 /// reply.
 /// </summary>
 object Dispatch(string op,Dictionary<string,object> d){
  switch(op){
   case "app_update_info":return OnlineUpdates.AppInfo();
   case "update_app":return InstallAppUpdate();
   case "request":return controller.Request(Json.V(d,"method"),Json.V(d,"path"),Json.V(d,"body"));
   case "stop":controller.Stop();return new{ok=true};
   case "current_network":return controller.CurrentNetwork();
   case "auto":return controller.Auto();
   case "module_update_info":return controller.ModuleUpdateInfo();
   case "smart_connect":return controller.SmartConnect(false);
   case "select_board":return controller.SelectBoard(Json.V(d,"mac"));
   case "connect_direct":return controller.Direct();
   case "connect_lan":return controller.Lan(Json.B(d,"wait"));
   case "scan_networks":return controller.Scan();
   case "save_network":return controller.SaveNetwork(Json.V(d,"ssid"),Json.V(d,"password"));
   case "use_current_network":return controller.UseCurrent();
   case "update":return controller.Update(Json.V(d,"pin"));
   default:throw new IOException("Operación no permitida.");
  }
 }
 /// <summary>
 /// Each step waits a short delay after resizing or scripting so layout can settle before it
 /// measures. ExecuteScriptAsync returns its result JSON-encoded, so JSON.stringify results are
 /// saved as quoted JSON strings.
 /// </summary>
 async Task SelfTest(){
  await Task.Delay(500);
  // The probe checks the lengths of MODES, WASH and COUNTS. It selects each mode, and for mode 2
  // rejects any step whose first field is below 5. It then opens the pulse dialog in mode 3 and
  // reports widths, so overflow shows as bodyWidth greater than screenWidth.
  string probe="(()=>{let t=ZalsaroTest;if(t.MODES.length!==5||t.WASH.length!==5||t.COUNTS.length!==9)throw Error('Modos');for(let i=0;i<5;i++){t.selectMode(i);let f=t.form();if(i===2&&f.steps.split(';').some(s=>+s.split(',')[0]<5))throw Error('Lavado');}t.selectMode(3);openPulses();return {modes:t.MODES.length,bodyWidth:document.body.scrollWidth,screenWidth:innerWidth,dialog:document.getElementById('pulseDialog').open};})()";
  var probeText=await web.CoreWebView2.ExecuteScriptAsync(probe);
  var folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"pruebas");Directory.CreateDirectory(folder);
  File.WriteAllText(Path.Combine(folder,"ui-windows.json"),probeText);
  using(var image=File.Create(Path.Combine(folder,"windows.png")))await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
  // A 390-pixel-wide client area is used for the narrow-viewport checks. The later resize to 1180
  // wide captures the wide selector layout.
  ClientSize=new Size(390,820);await Task.Delay(300);
  string viewportText=await web.CoreWebView2.ExecuteScriptAsync("JSON.stringify({body:document.body.scrollWidth,viewport:innerWidth,dialog:document.getElementById('pulseDialog').getBoundingClientRect().width})");
  File.WriteAllText(Path.Combine(folder,"ui-android-viewport.json"),viewportText);
  using(var image=File.Create(Path.Combine(folder,"android-viewport.png")))await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
  await web.CoreWebView2.ExecuteScriptAsync("closeDialog('pulseDialog');selectMode(0);selectedMask=5;paint();");
  await Task.Delay(200);
  string selectorLayout=await web.CoreWebView2.ExecuteScriptAsync("JSON.stringify({selected:selectedMask,count:selectedCount(),body:document.body.scrollWidth,viewport:innerWidth,buttons:[0,1,2,3].map(i=>{let b=document.getElementById('channel'+i),r=b.getBoundingClientRect();return {on:b.getAttribute('aria-pressed'),width:r.width,right:r.right};})})");
  File.WriteAllText(Path.Combine(folder,"selector-layout.json"),selectorLayout);
  using(var image=File.Create(Path.Combine(folder,"selector-android.png")))await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
  ClientSize=new Size(1180,850);await Task.Delay(200);using(var image=File.Create(Path.Combine(folder,"selector-windows.png")))await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
  // Returns to the narrow size, then reports where the connect and update buttons sit relative to
  // the viewport height.
  ClientSize=new Size(390,820);await web.CoreWebView2.ExecuteScriptAsync("home();openConnection();");await Task.Delay(250);
  string connectionLayout=await web.CoreWebView2.ExecuteScriptAsync("JSON.stringify({body:document.body.scrollWidth,viewport:innerWidth,dialog:document.getElementById('connectDialog').getBoundingClientRect().width,connect:document.getElementById('smartConnectButton').getBoundingClientRect().y,update:document.getElementById('updateButton').getBoundingClientRect().y,height:innerHeight})");
  File.WriteAllText(Path.Combine(folder,"conexion-layout.json"),connectionLayout);
  using(var image=File.Create(Path.Combine(folder,"conexion-sencilla.png")))await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
  // The form closes after the last capture.
  Close();
 }
}}
