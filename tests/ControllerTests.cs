using System;
using System.IO;
using System.Threading;
using Xunit;

namespace AldaVex.Tests {
/// <summary>
/// One test per Controller operation, called as PulseForm.Dispatch calls it, against the board stand-in.
/// </summary>
public class ControllerTests {
 const string Ap="--ap 127.0.0.2 --lan 127.0.0.3",Mac2="24:6F:28:00:00:02";
 static string Ssid(string host){return Json.V(Stands.Status(host),"ssid");}
 [Fact]
 public void SmartConnectThroughUsbGivesTheBoardThePcWifiAndPreparesUpdates(){
  using(new Stands().Board("--usb 0"))using(var c=new Controller()){
   var r=Stands.D(c.SmartConnect(false));Assert.True(Json.B(r,"connected"),Json.Text(r));Assert.Equal("red",Json.V(r,"via"));
   Assert.Equal("Taller",Ssid("127.0.0.3"));Assert.Equal("127.0.0.3",c.Host);
   Assert.Matches("^[0-9]{6}$",Json.V(Stands.D(c.CurrentNetwork()),"updatePin"));
  }
 }
 [Fact]
 public void SmartConnectWithoutUsbListsSeveralBoardsAndSelectsOne(){
  using(new Stands().Board("--joined Taller").Board("--joined Taller --lan 127.0.0.4 --mac "+Mac2))using(var c=new Controller()){
   var r=Stands.D(c.SmartConnect(false));Assert.True(Json.B(r,"chooseBoard"),Json.Text(r));Assert.Equal(2,((System.Collections.IList)r["devices"]).Count);
   Assert.True(Json.B(Stands.D(c.SelectBoard(Mac2)),"connected"));Assert.Equal("127.0.0.4",c.Host);Assert.Equal(Mac2,c.PreferredMac);
   Assert.Throws<IOException>(()=>c.SelectBoard("24:6F:28:00:00:09"));
  }
 }
 [Fact]
 public void ConnectDirectRemembersTheWorkshopWifi(){
  using(new Stands().Board(Ap))using(var c=new Controller()){
   Assert.True(Json.B(Stands.D(c.Direct()),"connected"));Assert.Equal("127.0.0.2",c.Host);Assert.Equal("Taller",c.OriginalProfile);
  }
 }
 [Fact]
 public void ConnectLanGoesBackToTheWorkshopWifiAndFindsTheBoard(){
  using(new Stands("{\"apHost\":\"127.0.0.2\",\"homeProfile\":\"Taller\"}","ZALSARO-X4").Board("--joined Taller"))using(var c=new Controller()){
   Assert.True(Json.B(Stands.D(c.Lan(true)),"connected"));Assert.Equal("127.0.0.3",c.Host);Assert.Equal("Taller",WifiProfiles.Current(false).Ssid);
  }
 }
 [Fact]
 public void ScanListsTheNetworksTheBoardSeesWithItsMac(){
  using(new Stands().Board("--usb 0 --sees Taller:clave-taller,Vecino:x"))using(var c=new Controller()){
   var r=Stands.D(c.Scan());Assert.Equal("24:6F:28:00:00:01",Json.V(r,"mac"));Assert.Equal(2,((System.Collections.IList)r["networks"]).Count);
  }
 }
 [Fact]
 public void SaveNetworkRefusesAnEmptySsidAndAWrongPasswordThenJoins(){
  using(new Stands().Board(Ap))using(var c=new Controller()){
   Assert.Equal("Selecciona la red que vas a usar.",Assert.Throws<IOException>(()=>c.SaveNetwork("","x")).Message);
   Assert.Equal("Contraseña incorrecta.",Assert.Throws<IOException>(()=>c.SaveNetwork("Taller","mala")).Message);
   Assert.True(Json.B(Stands.D(c.SaveNetwork("Taller","clave-taller")),"connected"));Assert.Equal("Taller",Ssid("127.0.0.2"));
   Assert.True(Json.B(Stands.D(c.SaveNetwork("Taller","clave-taller")),"alreadyConnected"));
  }
 }
 [Fact]
 public void UseCurrentNetworkGivesTheBoardThePcWifi(){
  using(new Stands().Board("--usb 0"))using(var c=new Controller()){c.UseCurrent();Assert.Equal("Taller",Ssid("127.0.0.3"));}
 }
 [Fact]
 public void CurrentNetworkShowsTheWorkshopWifiWhileOnTheBoardAccessPoint(){
  using(new Stands("{\"apHost\":\"127.0.0.2\",\"homeSsid\":\"Taller\"}","ZALSARO-X4"))using(var c=new Controller()){
   var r=Stands.D(c.CurrentNetwork());Assert.Equal("Taller",Json.V(r,"ssid"));Assert.Equal("",Json.V(r,"updatePin"));
  }
 }
 [Fact]
 public void RunKeptAliveByTheFormStopsWhenAskedMinimizedOrNoLongerAlive(){
  using(new Stands().Board(Ap))using(var c=new Controller()){
   Assert.True(Json.B(Stands.D(c.Auto()),"connected"));
   Assert.Throws<IOException>(()=>c.Request("POST","/api/update",""));
   Func<bool> running=()=>Json.B(Stands.Status("127.0.0.2"),"running");
   for(int i=0;i<3;i++){
    c.Alive=DateTime.UtcNow;var r=c.Request("POST","/api/start","mode=0&rpm=120&mask=5&count=0&steps=&token=t"+i);Assert.True(Json.B(r.Dict(),"ok"),Json.Text(r.data));
    if(i==0){Assert.False(Stands.Until(()=>{c.Alive=DateTime.UtcNow;return !running();},3000));Assert.Equal(200,c.Request("POST","/api/rpm","rpm=200").code);c.Stop();}
    if(i==1)c.Foreground=false;
    Assert.True(Stands.Until(()=>!running(),2500));Assert.True(Stands.Until(()=>!c.Busy,1000));c.Foreground=true;
   }
  }
 }
 [Fact]
 public void ModuleUpdateInfoComparesTheBoardWithTheServer(){
  using(new Stands().Board(Ap).Updates("stubs/updates"))using(var c=new Controller()){
   c.Auto();var r=Stands.D(c.ModuleUpdateInfo());Assert.True(Json.B(r,"available"));Assert.Equal("3.7.4-X4",Json.V(r,"current"));Assert.Equal("3.7.5-X4",Json.V(r,"latest"));
  }
 }
 [Fact]
 public void UpdatePreparesTheKeyThroughUsbAndFlashesOverWifi(){
  using(new Stands().Board(Ap+" --usb 0").Updates("stubs/updates"))using(var c=new Controller()){
   c.Auto();var r=Stands.D(c.Update(""));Assert.Equal("Módulo actualizado y verificado.",Json.V(r,"message"));
   Assert.Equal("3.7.5-X4",Json.V(Stands.Status("127.0.0.2"),"version"));Assert.Equal(Json.V(r,"pin"),Json.V(Stands.D(c.CurrentNetwork()),"updatePin"));
  }
  // Not connected: the update first joins the board to the PC's Wi-Fi through USB.
  using(new Stands().Board("--usb 0").Updates("stubs/updates"))using(var c=new Controller()){
   Assert.Equal("Módulo actualizado y verificado.",Json.V(Stands.D(c.Update("")),"message"));Assert.Equal("3.7.5-X4",Json.V(Stands.Status("127.0.0.3"),"version"));
  }
 }
 [Fact]
 public void ProvisionLegacyCurrentSendsThePcWifiOverUsb(){
  using(new Stands().Board("--usb 0"))using(var c=new Controller()){c.ProvisionLegacyCurrent();Assert.Equal("Taller",Ssid("127.0.0.3"));}
 }
}}
