using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace AldaVex.Tests {
/// <summary>
/// The program's window with its page under Xvfb, against the stand-ins.
/// </summary>
public class PageTests {
 static Thread Ui(ThreadStart body){var t=new Thread(body);t.SetApartmentState(ApartmentState.STA);t.Start();return t;}
 [Fact]
 public void SelfTestFromTheStartCommandSavesLayoutAndScreenshotsThenCloses(){
  var dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"pruebas");if(Directory.Exists(dir))Directory.Delete(dir,true);
  using(new Stands().Board("--ap 127.0.0.2").Updates("stubs/updates")){
   var p=Process.Start(new ProcessStartInfo("mono",typeof(PulseForm).Assembly.Location+" --self-test"){UseShellExecute=false});
   Assert.True(p.WaitForExit(90000));Assert.Equal(0,p.ExitCode);
  }
  Func<string,System.Collections.Generic.Dictionary<string,object>> read=f=>{var t=File.ReadAllText(Path.Combine(dir,f));return Json.Parse(t.StartsWith("\"")?(string)Json.Parse("{\"v\":"+t+"}")["v"]:t);};
  var wide=read("ui-windows.json");Assert.Equal(5,Json.I(wide,"modes"));Assert.True(Json.B(wide,"dialog"));Assert.True(Json.I(wide,"bodyWidth")<=Json.I(wide,"screenWidth"));
  var narrow=read("ui-android-viewport.json");Assert.Equal(390,Json.I(narrow,"viewport"));Assert.True(Json.I(narrow,"body")<=390);
  var sel=read("selector-layout.json");Assert.Equal(2,Json.I(sel,"count"));Assert.True(Json.I(sel,"body")<=390);
  var con=read("conexion-layout.json");Assert.True(Json.I(con,"dialog")>0&&Json.I(con,"update")<Json.I(con,"height"));
  foreach(var png in new[]{"windows","android-viewport","selector-android","selector-windows","conexion-sencilla"})Assert.True(new FileInfo(Path.Combine(dir,png+".png")).Length>1000,png);
 }
 [Fact]
 public void PageConnectsRunsAndStopsATestThenInstallsTheAppUpdate(){
  using(new Stands().Board("--ap 127.0.0.2").Updates("stubs/updates")){
   PulseForm f=null;var shown=new ManualResetEventSlim();var ui=Ui(()=>{f=new PulseForm(false);f.Shown+=(a,b)=>shown.Set();Application.Run(f);});
   Assert.True(shown.Wait(20000));
   Func<string,string> js=s=>{try{return ((Task<string>)f.Invoke(new Func<Task<string>>(()=>((WebView2)f.Controls[0]).CoreWebView2?.ExecuteScriptAsync(s)??Task.FromResult("null")))).Result;}catch(ObjectDisposedException){return "closed";}};
   Func<bool> running=()=>Json.B(Stands.Status("127.0.0.2"),"running");
   Assert.True(Stands.Until(()=>js("connected&&!$('appUpdate').hidden")=="true",20000));
   js("document.getElementById('smartConnectButton').click()");Assert.True(Stands.Until(()=>js("$('msg').textContent")=="\"Conectado por directa.\"",10000));
   js("document.getElementById('startButton').click()");Assert.True(Stands.Until(running,5000));
   Thread.Sleep(2500);Assert.True(running());
   js("stopRun()");Assert.True(Stands.Until(()=>js("$('status').textContent")=="\"Detenida\"",5000));Assert.False(running());
   js("$('appUpdate').click()");Assert.True(ui.Join(10000));
   var script=File.ReadAllText(Path.Combine(OnlineUpdates.Cache,"instalar-verificado.ps1"));
   Assert.Contains("Wait-Process -Id "+Process.GetCurrentProcess().Id,script);Assert.Contains("Start-Process -FilePath '"+Path.Combine(OnlineUpdates.Cache,"PulsadorX4-1.1.0.exe")+"'",script);
  }
 }
}}
