using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace AldaVex.Tests {
public class CoreTests {
 [Fact]
 public void JsonReadsValuesAsTextAndWritesWhatTheFormPosts(){
  var d=Json.Parse(" {\"a\":\"x\\\"\\u00e9\\n\",\"n\":-12,\"f\":1.5,\"t\":true,\"z\":null,\"o\":{\"k\":[1,\"2\"]}} ");
  Assert.Equal("x\"é\n",Json.V(d,"a"));Assert.Equal("-12",Json.V(d,"n"));Assert.Equal(-12,Json.I(d,"n"));Assert.Equal("1.5",Json.V(d,"f"));
  Assert.True(Json.B(d,"t"));Assert.False(Json.B(d,"a"));Assert.Equal("",Json.V(d,"z"));Assert.Equal("",Json.V(d,"missing"));Assert.Equal(0,Json.I(d,"missing"));
  Assert.Equal("{\"k\":[1,\"2\"]}",Json.V(d,"o"));
  Assert.Equal("{\"id\":7,\"result\":{\"code\":200,\"data\":{\"ok\":true}}}",Json.Text(new{id=7,result=new ApiReply(200,"{\"ok\":true}")}));
  Assert.Equal("{\"s\":\"a\\\"\\\\\\u0001\",\"l\":[true,null,2.5]}",Json.Text(new Dictionary<string,object>{{"s","a\"\\\u0001"},{"l",new object[]{true,null,2.5}}}));
  foreach(var bad in new[]{"","[1]","{\"a\":1","{\"a\" 1}","{\"a\":1} x","{\"a\":tru}"})Assert.Throws<InvalidDataException>(()=>Json.Parse(bad));
 }
 [Fact]
 public void ApiReplyDataIsTheParsedBodyThatDictChanges(){
  var r=new ApiReply(200,"{\"scanning\":false}");r.Dict()["mac"]="AA";Assert.Equal("{\"scanning\":false,\"mac\":\"AA\"}",Json.Text(r.data));
  Assert.Empty(new ApiReply(500,"<html>").Dict());Assert.Equal("<html>",new ApiReply(500,"<html>").data);
 }
 [Fact]
 public void WifiProfilesReadsSwitchesAndAddsTheBoardAccessPoint(){
  using(new Stands()){
   var c=WifiProfiles.Current(true);Assert.Equal("Taller",c.Name);Assert.Equal("Taller",c.Ssid);Assert.Equal("clave-taller",c.Password);
   Assert.Equal("",WifiProfiles.Current(false).Password);Assert.Equal("",WifiProfiles.Read("Nada",true).Ssid);
   WifiProfiles.Direct();Assert.Equal("ZALSARO-X4",WifiProfiles.Current(true).Ssid);Assert.Equal("",WifiProfiles.Current(true).Password);
   WifiProfiles.Restore("Taller");Assert.Equal("Taller",WifiProfiles.Current(false).Ssid);
  }
 }
 [Fact]
 public void OnlineUpdatesVerifiesEveryDownload(){
  var copy=Path.Combine(Path.GetTempPath(),"aldavex-updates");if(Directory.Exists(copy))Directory.Delete(copy,true);Directory.CreateDirectory(copy);
  foreach(var f in Directory.GetFiles(Path.Combine(Stands.Root,"stubs","updates")))File.Copy(f,Path.Combine(copy,Path.GetFileName(f)));
  using(new Stands().Updates(copy)){
   var bin=OnlineUpdates.Firmware("/no/existe/controller.bin");
   Assert.Equal(File.ReadAllBytes(Path.Combine(copy,"controller-3.7.5.bin")),File.ReadAllBytes(bin));
   Assert.Equal("3.7.5-X4",Json.V(Json.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(bin),"manifest.json"))),"version"));
   var info=Stands.D(OnlineUpdates.AppInfo());Assert.Equal("1.0.0",Json.V(info,"current"));Assert.True(Json.B(info,"available"));
   Assert.EndsWith("PulsadorX4-1.1.0.exe",OnlineUpdates.AppInstaller());
   File.WriteAllText(Path.Combine(copy,"controller-3.7.5.bin"),"otro");File.Delete(bin);
   Assert.Equal("La descarga no coincide con el manifiesto.",Assert.Throws<IOException>(()=>OnlineUpdates.Firmware("/no/existe/controller.bin")).Message);
   Assert.False(File.Exists(bin));
  }
  Assert.Throws<IOException>(()=>OnlineUpdates.Firmware("/no/existe/controller.bin"));
 }
}}
