using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace AldaVex {
/// <summary>
/// Reads the update manifest from the address in the "updates" setting and downloads the files it
/// names, next to it, into Cache. A download is kept only when its SHA-256 matches the manifest.
/// </summary>
public static class OnlineUpdates {
 public static readonly string Cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZALSARO","PulsadorX4","actualizaciones");
 // Read from the config file itself: under Mono, once System.Web is loaded (HttpUtility in
 // Controller.Request), ConfigurationManager reads web.config instead.
 static readonly string Address=XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Descendants("add").Where(e=>(string)e.Attribute("key")=="updates").Select(e=>(string)e.Attribute("value")).FirstOrDefault()??"";
 static byte[] Get(string url){try{using(var w=new WebClient()){w.Proxy=null;return w.DownloadData(url);}}catch(WebException){throw new IOException("No se pudo consultar el servidor de actualizaciones.");}}
 public static Dictionary<string,object> Fetch(){return Json.Parse(System.Text.Encoding.UTF8.GetString(Get(Address)));}
 public static Dictionary<string,object> Object(Dictionary<string,object> d,string key){object o;return d.TryGetValue(key,out o)&&o is Dictionary<string,object> m?m:new Dictionary<string,object>();}
 static string Download(Dictionary<string,object> item,string folder){
  var bytes=Get(new Uri(new Uri(Address),Json.V(item,"file")).ToString());string hash;
  using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
  if(hash!=Json.V(item,"sha256").ToLowerInvariant())throw new IOException("La descarga no coincide con el manifiesto.");
  Directory.CreateDirectory(folder);var path=Path.Combine(folder,Path.GetFileName(Json.V(item,"file")));File.WriteAllBytes(path,bytes);return path;
 }
 /// <summary>
 /// The newest firmware, with its manifest entry saved beside it as manifest.json. Without the
 /// server, the local image is used when it exists.
 /// </summary>
 public static string Firmware(string local){
  Dictionary<string,object> m;try{m=Object(Fetch(),"firmware");}catch(IOException){if(File.Exists(local))return local;throw;}
  if(Json.V(m,"chip")!="ESP32")throw new IOException("El archivo no corresponde a la X4.");
  var folder=Path.Combine(Cache,"firmware");var path=Download(m,folder);
  File.WriteAllText(Path.Combine(folder,"manifest.json"),Json.Text(m));return path;
 }
 static Version Running{get{return typeof(OnlineUpdates).Assembly.GetName().Version;}}
 public static object AppInfo(){var m=Object(Fetch(),"app");var latest=Json.V(m,"version");return new{current=Running.ToString(3),latest,available=latest.Length>0&&new Version(latest)>Running};}
 /// <summary>
 /// The verified installer of a newer version, or "" when the running one is current.
 /// </summary>
 public static string AppInstaller(){var m=Object(Fetch(),"app");var latest=Json.V(m,"version");if(latest.Length==0||new Version(latest)<=Running)return "";return Download(m,Cache);}
}}
