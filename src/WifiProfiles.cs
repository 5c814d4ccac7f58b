using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace AldaVex {
/// <summary>
/// The PC's Wi-Fi, driven through "netsh wlan". Profile fields are never null; an empty Ssid means
/// no connection or no such saved profile.
/// </summary>
public static class WifiProfiles {
 public sealed class Profile { public string Name="",Ssid="",Password=""; }
 static string Netsh(string args){
  try{var p=Process.Start(new ProcessStartInfo("netsh","wlan "+args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true});var o=p.StandardOutput.ReadToEnd();p.WaitForExit(10000);return o;}catch{return "";}
 }
 static string Field(string text,string name){var m=Regex.Match(text,@"^\s*"+name+@"\s*:\s*""?(.*?)""?\s*$",RegexOptions.Multiline);return m.Success?m.Groups[1].Value:"";}
 public static Profile Current(bool withPassword){
  var t=Netsh("show interfaces");if(!Regex.IsMatch(Field(t,"State"),"^connected",RegexOptions.IgnoreCase))return new Profile();
  var p=new Profile{Name=Field(t,"Profile"),Ssid=Field(t,"SSID")};
  if(withPassword&&p.Name.Length>0)p.Password=Read(p.Name,true).Password;
  return p;
 }
 public static Profile Read(string name,bool withPassword){
  if(name.Length==0)return new Profile();
  var t=Netsh("show profile name=\""+name+"\""+(withPassword?" key=clear":""));
  return new Profile{Name=Field(t,"Name").Length>0?Field(t,"Name"):name,Ssid=Field(t,"SSID name"),Password=withPassword?Field(t,"Key Content"):""};
 }
 public static void Restore(string name){Netsh("connect name=\""+name+"\"");}
 /// <summary>
 /// Adds an open profile for the board's access point when it is missing, then joins it.
 /// </summary>
 public static void Direct(){
  if(Read("ZALSARO-X4",false).Ssid.Length==0){
   var f=Path.Combine(Path.GetTempPath(),"ZALSARO-X4.xml");
   File.WriteAllText(f,"<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>ZALSARO-X4</name><SSIDConfig><SSID><name>ZALSARO-X4</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>manual</connectionMode><MSM><security><authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption></security></MSM></WLANProfile>");
   Netsh("add profile filename=\""+f+"\"");
  }
  Restore("ZALSARO-X4");
 }
}}
