/*
 * The constructor reseeds the data folder and the netsh state file, then Board and Updates launch
 * python3 scripts from Root and block until each is ready. Each process is recorded so Dispose can
 * kill it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace AldaVex.Tests {
/// <summary>
/// Starts the stand-ins from stubs/ for one test and lays out a fresh data folder for Controller
/// (under XDG_DATA_HOME) and a fresh Wi-Fi state for the netsh stand-in, with the PC on "Taller".
/// </summary>
sealed class Stands:IDisposable {
 public static readonly string Root=Find(AppDomain.CurrentDomain.BaseDirectory);
 public static string Data{get{return Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"),"ZALSARO","PulsadorX4");}}
 readonly List<Process> running=new List<Process>();
 /// <summary>
 /// Walks up parent folders until one contains stubs; that folder is the working directory for
 /// every script.
 /// </summary>
 static string Find(string d){while(!Directory.Exists(Path.Combine(d,"stubs")))d=Path.GetDirectoryName(d.TrimEnd('/'));return d;}
 public Stands(string conexion="{\"apHost\":\"127.0.0.2\"}",string current="Taller"){
  if(Directory.Exists(Data))Directory.Delete(Data,true);Directory.CreateDirectory(Data);File.WriteAllText(Path.Combine(Data,"conexion.json"),conexion);
  File.WriteAllText(Environment.GetEnvironmentVariable("NETSH_STATE"),"{\"profiles\":{\"Taller\":{\"ssid\":\"Taller\",\"key\":\"clave-taller\"},\"ZALSARO-X4\":{\"ssid\":\"ZALSARO-X4\",\"key\":\"\"}},\"current\":\""+current+"\"}");
 }
 public Stands Board(string args){return Start("stubs/board.py "+args,"ready");}
 public Stands Updates(string folder){return Start("-m http.server 8431 --bind 127.0.0.1 --directory "+folder,"Serving");}
 Stands Start(string args,string ready){
  var p=Process.Start(new ProcessStartInfo("python3","-u "+args){WorkingDirectory=Root,UseShellExecute=false,RedirectStandardOutput=true});running.Add(p);
  // Reads output until a line starts with the ready prefix or the stream ends, so callers proceed
  // once the server is listening.
  string line;while((line=p.StandardOutput.ReadLine())!=null&&!line.StartsWith(ready)){}
  return this;
 }
 public static Dictionary<string,object> Status(string host){using(var w=new WebClient())return Json.Parse(w.DownloadString("http://"+host+"/api/status"));}
 public static Dictionary<string,object> D(object o){return Json.Parse(Json.Text(o));}
 /// <summary>
 /// Polls every 100 ms, then checks once more after the deadline; with ms=0 only that final check
 /// runs.
 /// </summary>
 public static bool Until(Func<bool> f,int ms){for(var end=DateTime.UtcNow.AddMilliseconds(ms);DateTime.UtcNow<end;Thread.Sleep(100))if(f())return true;return f();}
 /// <summary>
 /// Errors are swallowed so one exited process does not stop the rest being killed.
 /// </summary>
 public void Dispose(){foreach(var p in running){try{p.Kill();p.WaitForExit();}catch{}}}
}}
