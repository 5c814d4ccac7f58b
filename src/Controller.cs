/*
 * Connects a desktop app to a four-channel board, reached over HTTP on Wi-Fi or through a USB
 * serial bridge. It finds the board, sends it Wi-Fi settings, guards test runs and pushes firmware
 * updates. Connection settings persist in a JSON file under local application data. Per-board
 * update PINs are kept in a user-scoped DPAPI file. A 300 ms timer sends heartbeats for a run this
 * app started and stops that run once the UI goes quiet. The shared flags starting, mayRun,
 * stopping and Updating, plus the three lock objects, keep runs, network changes and updates from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.IO.Ports;
namespace AldaVex {
 /// <summary>
 /// Holds every connection path to one board at a time: the last good host, the MAC it is pinned
 /// to, a USB port that is opened lazily, and the ownership of the current run.
 /// </summary>
 public sealed class Controller:IDisposable {
  /// <summary>
  /// Host is the base address for Wi-Fi requests; Ap is the fixed address used once the PC has
  /// joined the board's own network; OriginalProfile names the Windows Wi-Fi profile to go back to.
  /// </summary>
  public string Host="",Ap="192.168.4.1",OriginalProfile="";
  /// <summary>
  /// When non-empty, status replies from any board with a different MAC are rejected, so a
  /// neighbouring board cannot take over the session.
  /// </summary>
  public string PreferredMac="";
  /// <summary>
  /// Maps MAC to host for the boards last offered by ChooseDevices, and SelectBoard looks the
  /// chosen MAC up here.
  /// </summary>
  readonly Dictionary<string,string> candidates=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Alive is read by Beat; if it is more than 1.6 s old while a run is owned, the run is stopped.
  /// </summary>
  public volatile bool Connected,Updating,Foreground=true;
  public DateTime Alive=DateTime.UtcNow;
  /// <summary>
  /// usbGate serialises all port I/O, stateGate makes the Busy check and flag setting atomic, and
  /// networkGate keeps scans and network saves apart.
  /// </summary>
  readonly object usbGate=new object(),stateGate=new object(),networkGate=new object();
  /// <summary>
  /// keepUsb stops Config and EnsureNetworkConfig from closing the port during a multi-step
  /// SmartConnect; noUsbUntil holds back port scanning after a failed search.
  /// </summary>
  SerialPort usb; volatile bool keepUsb; DateTime noUsbUntil=DateTime.MinValue;
  /// <summary>
  /// configurationMac pins network configuration to one board across calls; SelectBoard,
  /// SmartConnect and Direct clear it.
  /// </summary>
  int usbSeq; string configurationMac="";
  string data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZALSARO","PulsadorX4");
  Dictionary<string,object> store=new Dictionary<string,object>();
  /// <summary>
  /// Replaced, never mutated, by Observe and FindUsb, so readers always see one complete status
  /// snapshot.
  /// </summary>
  public Dictionary<string,object> State=new Dictionary<string,object>();
  /// <summary>
  /// ownToken, ownRun and ownBoot identify the run this app started; ownRun of -1 means no run is
  /// owned.
  /// </summary>
  string ownToken="";long ownRun=-1,ownBoot=-1;
  /// <summary>
  /// mayRun is true while this app owns a run; stopping asks Beat or Stop to keep sending stop
  /// until the board reports it is idle.
  /// </summary>
  volatile bool starting,mayRun,stopping;
  /// <summary>
  /// beatBusy is set through Interlocked so that a slow heartbeat never overlaps the next timer
  /// tick.
  /// </summary>
  int beatBusy;Timer beat;
  public Controller(){
    Directory.CreateDirectory(data);
    // Any read or parse failure leaves the defaults in place; a stored apHost overrides Ap only
    // when non-empty.
    try{store=Json.Parse(File.ReadAllText(Path.Combine(data,"conexion.json")));PreferredMac=Json.V(store,"lastMac");OriginalProfile=Json.V(store,"homeProfile");Host=Json.V(store,"host");if(Json.V(store,"apHost").Length>0)Ap=Json.V(store,"apHost");}catch{}
    // With no saved host, the first probe goes to the board's access-point address.
    if(Host.Length==0)Host=Ap;
    // Runs Beat first after 200 ms and then every 300 ms on a thread-pool thread.
    beat=new Timer(Beat,null,200,300);
  }
  /// <summary>
  /// Only the host is refreshed here; the other keys are changed by callers before they save.
  /// Writes UTF-8 without a BOM.
  /// </summary>
  void Save(){store["host"]=Host;File.WriteAllText(Path.Combine(data,"conexion.json"),Json.Text(store),new UTF8Encoding(false));}
  /// <summary>
  /// Hashes a fixed label, the upper-cased MAC and the PIN with SHA-256, then keeps the first 32
  /// lowercase hex characters (16 bytes). The same value serves as the key stored on the board and
  /// as the Basic-auth password for uploads.
  /// </summary>
  public static string Derive(string mac,string pin){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("ZALSARO-X4-WIFI-UPDATE-v1|"+mac.ToUpperInvariant()+"|"+pin))).Replace("-","").ToLowerInvariant().Substring(0,32);}
  Dictionary<string,object> Keys(){
    // Accepts two plaintext layouts: a JSON object mapping MAC to PIN, or a single "mac\npin"
    // pair. A missing file or any decrypt or parse error yields an empty map.
    try{string text=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(data,"actualizacion.dat")),null,DataProtectionScope.CurrentUser));if(text.StartsWith("{"))return Json.Parse(text);var p=text.Split('\n');return new Dictionary<string,object>{{p[0].ToUpperInvariant(),p[1]}};}catch{return new Dictionary<string,object>();}
  }
  /// <summary>
  /// Read-modify-write of the whole map, so pins for other boards are kept; the MAC key is
  /// upper-cased to match SavedPin.
  /// </summary>
  void SaveKey(string mac,string pin){var m=Keys();m[mac.ToUpperInvariant()]=pin;byte[] p=Encoding.UTF8.GetBytes(Json.Text(m));byte[] e=ProtectedData.Protect(p,null,DataProtectionScope.CurrentUser);File.WriteAllBytes(Path.Combine(data,"actualizacion.dat"),e);}
  string SavedPin(string mac){return Json.V(Keys(),mac.ToUpperInvariant());}
  /// <summary>
  /// Always targets the current Host; At allows other addresses for probing.
  /// </summary>
  public ApiReply Http(string method,string path,string body){return At(Host,method,path,body);}
  /// <summary>
  /// Network endpoints get 4.5 s because joining Wi-Fi is slow, while everything else fails after
  /// 1.1 s. An HTTP error status still returns a reply with its body. Only a transport failure with
  /// no response becomes an IOException.
  /// </summary>
  ApiReply At(string host,string method,string path,string body){HttpWebRequest q=(HttpWebRequest)WebRequest.Create("http://"+host+path);q.Proxy=null;q.Method=method;q.KeepAlive=false;q.Timeout=path.StartsWith("/api/network")?4500:1100;q.ReadWriteTimeout=q.Timeout;try{if(method=="POST"){byte[] b=Encoding.UTF8.GetBytes(body);q.ContentType="application/x-www-form-urlencoded";q.ContentLength=b.Length;using(Stream s=q.GetRequestStream())s.Write(b,0,b.Length);}using(HttpWebResponse a=(HttpWebResponse)q.GetResponse())using(StreamReader r=new StreamReader(a.GetResponseStream(),Encoding.UTF8))return new ApiReply((int)a.StatusCode,r.ReadToEnd());}catch(WebException e){if(e.Response!=null)using(HttpWebResponse ex=(HttpWebResponse)e.Response)using(StreamReader r=new StreamReader(ex.GetResponseStream(),Encoding.UTF8))return new ApiReply((int)ex.StatusCode,r.ReadToEnd());throw new IOException("No hay respuesta de la placa. Puedes volver al menú y reconectar.");}}
  /// <summary>
  /// Accepts only boards with exactly 4 channels, sequential mode, and a version of 3.7.4 or later
  /// in the 3.7 line ending "-X4": "3.7.12-X4" matches, but "3.7.3-X4" and "3.8.0-X4" do not.
  /// </summary>
  public static bool Valid(Dictionary<string,object> s){return Json.I(s,"channels")==4&&Json.B(s,"sequential")&&Regex.IsMatch(Json.V(s,"version"),@"^3[.]7[.]([4-9]|[1-9][0-9]+)-X4$");}
  /// <summary>
  /// On success it adopts the host, pins the MAC, records state and persists. Every failure,
  /// including exceptions, returns false, so callers can chain fallbacks. An empty expected MAC
  /// accepts any valid board.
  /// </summary>
  bool Probe(string host,string expected=""){try{ApiReply r=At(host,"GET","/api/status","");if(r.code!=200||!Valid(r.Dict())||expected.Length>0&&!Json.V(r.Dict(),"mac").Equals(expected,StringComparison.OrdinalIgnoreCase))return false;PreferredMac=Json.V(r.Dict(),"mac");store["lastMac"]=PreferredMac;Host=host;Observe(r.Dict());Save();return true;}catch{return false;}}
  /// <summary>
  /// Ownership is dropped only while no start is in flight and the board is idle. It is dropped
  /// when no run was recorded, when bootId changed (the board rebooted), or when the reported runId
  /// is at least the owned one.
  /// </summary>
  void Observe(Dictionary<string,object> s){lock(stateGate){State=s;Connected=true;long r,b;long.TryParse(Json.V(s,"runId"),out r);long.TryParse(Json.V(s,"bootId"),out b);if(!starting&&!Json.B(s,"running")){if(ownRun<0||b!=ownBoot||r>=ownRun){ownToken="";ownRun=-1;mayRun=false;stopping=false;}}}}
  /// <summary>
  /// Skips entirely while updating. A backgrounded or silent UI turns an owned run into a stop
  /// request. Otherwise the owned token is posted as a heartbeat, and a failed heartbeat only marks
  /// the link down.
  /// </summary>
  void Beat(object unused){if(Interlocked.Exchange(ref beatBusy,1)!=0)return;try{if(Updating)return;if(mayRun&&(!Foreground||(DateTime.UtcNow-Alive).TotalMilliseconds>1600))stopping=true;if(stopping){TryStop();return;}if(ownToken.Length>0&&mayRun){try{Http("POST","/api/heartbeat","token="+ownToken);}catch{Connected=false;}}}finally{Interlocked.Exchange(ref beatBusy,0);}}
  /// <summary>
  /// Checks Busy and sets Updating under stateGate, so that a run cannot start in between.
  /// </summary>
  public bool BeginAppUpdate(){lock(stateGate){if(Busy)return false;Updating=true;return true;}}
  public void EndAppUpdate(){Updating=false;}
  /// <summary>
  /// Includes the last reported running flag, so a run started from elsewhere also blocks updates
  /// and reconnection.
  /// </summary>
  public bool Busy{get{return starting||mayRun||Updating||Json.B(State,"running");}}
  /// <summary>
  /// Sets the flag first so Beat keeps retrying if this background attempt fails.
  /// </summary>
  public void Stop(){stopping=true;Task.Run(TryStop);}
  /// <summary>
  /// Clears stopping only once nothing is starting, owned or reported running. Otherwise it posts
  /// stop with the owned token and refreshes state, so that Observe can release ownership on a
  /// later tick.
  /// </summary>
  void TryStop(){try{if(!mayRun&&!starting&&!Json.B(State,"running")){stopping=false;return;}Http("POST","/api/stop","token="+ownToken);var r=Http("GET","/api/status","");if(r.code==200)Observe(r.Dict());}catch{Connected=false;}}
  public ApiReply Request(string method,string path,string body){
    // Only these control endpoints may be passed through from the UI; network, update and
    // heartbeat calls have their own methods.
    if(path!="/api/status"&&path!="/api/preview"&&path!="/api/start"&&path!="/api/stop"&&path!="/api/rpm"&&path!="/api/accelerate"&&path!="/api/channels")throw new IOException("Solicitud no permitida.");
    if(Updating)throw new IOException("Espera a que termine la actualización.");
    // Starting is a guarded sequence: check that the board is idle and is the pinned one, claim
    // ownership under the lock, send start, then record the token and runId.
    if(path=="/api/start"){
      if(stopping)throw new IOException("Primero confirma el paro de la placa.");
      var before=Http("GET","/api/status","");
      if(before.code!=200||!Valid(before.Dict())||Json.B(before.Dict(),"running")||PreferredMac.Length>0&&!Json.V(before.Dict(),"mac").Equals(PreferredMac,StringComparison.OrdinalIgnoreCase))throw new IOException("La placa está ocupada o no se confirmó su estado.");
      // Updating is checked again inside the lock because BeginAppUpdate or Update may have set it
      // after the first check.
      lock(stateGate){if(Updating)throw new IOException("Espera a que termine la actualización.");starting=true;mayRun=true;}
      // The boot id is taken from before the start so that Observe can detect a reboot during the
      // run.
      long.TryParse(Json.V(before.Dict(),"bootId"),out ownBoot);
      // The token sent in the start body becomes ownToken, used later for heartbeats and stop.
      var q=HttpUtility.ParseQueryString(body);
      // If the UI went to the background while the request was in flight, the new run is stopped
      // at once. A non-ok reply drops mayRun without setting stopping.
      try{var r=Http(method,path,body);if(r.code==200&&Json.B(r.Dict(),"ok")){ownToken=q["token"]??"";long.TryParse(Json.V(r.Dict(),"runId"),out ownRun);if(!Foreground)Stop();}else{mayRun=false;}return r;}
      catch{stopping=true;throw new IOException("Inicio sin confirmar. Se solicitó paro y no se repetirá automáticamente.");}
      finally{starting=false;}
    }
    // Other allowed paths go straight through; only status replies are validated and observed.
    var result=Http(method,path,body);
    // A status from a board that no longer validates or has a different MAC is treated as a lost
    // board, not as new state.
    if(path=="/api/status"&&result.code==200){if(!Valid(result.Dict())||(PreferredMac.Length>0&&!Json.V(result.Dict(),"mac").Equals(PreferredMac,StringComparison.OrdinalIgnoreCase)))throw new IOException("La placa cambió. Vuelve a conectar la X4.");Observe(result.Dict());}
    return result;
  }
  void OpenUsb(string port){
    // 115200 baud with DTR and RTS held low and no handshake; a 200 ms read timeout keeps ReadLine
    // loops responsive.
    usb=new SerialPort(port,115200){DtrEnable=false,RtsEnable=false,Handshake=Handshake.None,
      Encoding=new UTF8Encoding(false),ReadTimeout=200,WriteTimeout=1500,NewLine="\n"};
    usb.Open();usb.Write("\n");
  }
  /// <summary>
  /// Swallows dispose errors and always clears the field, so FindUsb will reopen on its next call.
  /// </summary>
  void CloseUsb(){try{if(usb!=null)usb.Dispose();}catch{}usb=null;}
  // Framed bridge exchange.
  ApiReply Usb(string method,string path,string body,int timeout=1700){
    // Request frame: "@id|method|path|bytes|body", where bytes is the UTF-8 length of the body.
    // The reply must echo the id as "@id|code|bytes|data". Lines with other ids, such as late
    // answers to earlier timed-out requests, are dropped.
    lock(usbGate){
      if(usb==null||!usb.IsOpen)throw new IOException("Conecta una vez el puente USB del X4 para esta configuración.");
      // The id is eight hex digits of a rising counter, so request 26 is tagged "0000001a".
      int id=++usbSeq;string key=id.ToString("x8");
      usb.Write("@"+key+"|"+method+"|"+path+"|"+Encoding.UTF8.GetByteCount(body)+"|"+body+"\n");
      DateTime until=DateTime.UtcNow.AddMilliseconds(timeout);var buf=new StringBuilder();
      while(DateTime.UtcNow<until){
        // Polls every 10 ms instead of blocking, so the overall deadline is checked even when no
        // data arrives.
        string ch=usb.BytesToRead>0?usb.ReadExisting():"";if(ch.Length==0){Thread.Sleep(10);continue;}
        // Caps buffered text at 65536 characters so a board that streams output without a matching
        // line cannot grow memory without limit.
        buf.Append(ch);if(buf.Length>65536)throw new IOException("Respuesta USB demasiado larga.");
        string all=buf.ToString();int nl;
        // Splits off each complete line; the trailing partial line is kept in the buffer for the
        // next read.
        while((nl=all.IndexOf('\n'))>=0){
          string line=all.Substring(0,nl).TrimEnd('\r');all=all.Substring(nl+1);
          if(line.StartsWith("@"+key+"|")){
            // The split is limited to 4 parts, so '|' characters inside the reply data stay in
            // p[3].
            string[] p=line.Split(new[]{'|'},4);int n;
            // The declared byte count must equal the UTF-8 length of the data, which rejects
            // truncated or merged frames.
            if(p.Length!=4||!int.TryParse(p[2],out n)||Encoding.UTF8.GetByteCount(p[3])!=n)throw new IOException("Respuesta USB incompleta.");
            return new ApiReply(int.Parse(p[1]),p[3]);
          }
        }
        // Carries over only the unfinished tail.
        buf.Clear();buf.Append(all);
      }
      // Reached when no matching frame arrives before the deadline (1700 ms by default).
      throw new IOException("La X4 no confirmó la operación por USB. Comprueba que esté encendida.");
    }
  }
  public bool FindUsb(){
    lock(usbGate){
      // A port that is already open counts as found without a new status check.
      if(usb!=null&&usb.IsOpen)return true;
      // After a failed search, further calls return false for 5 seconds, so repeated UI polling
      // does not reopen every port.
      if(DateTime.UtcNow<noUsbUntil)return false;
      // Port "COM16" is tried first; all others keep their listed order.
      foreach(string p in SerialPort.GetPortNames().OrderBy(p=>p=="COM16"?0:1)){
        try{
          // Uses a short 400 ms status probe per port; a port that does not answer with a valid
          // frame is closed and skipped.
          OpenUsb(p);var r=Usb("GET","/api/status","",400);
          // Sets State directly, without Observe, so Connected and run ownership are not touched
          // by a USB find.
          if(r.code==200&&Valid(r.Dict())){State=r.Dict();noUsbUntil=DateTime.MinValue;return true;}
        }catch{}
        CloseUsb();
      }
      // Only a complete miss arms the 5-second back-off.
      noUsbUntil=DateTime.UtcNow.AddSeconds(5);
      return false;
    }
  }
  // When a bridge is connected, its board-level LAN is managed through its USB management surface.
  ApiReply Config(string method,string path,string body){
    // Prefers the USB bridge when one is found and falls back to Wi-Fi. The port is closed after
    // each call unless SmartConnect asked to keep it.
    lock(usbGate){
      ApiReply firmware;
      if(FindUsb()){try{firmware=Usb(method,path,body,path.StartsWith("/api/network")?4500:1700);}finally{if(!keepUsb)CloseUsb();}}
      else firmware=Http(method,path,body);
      // A 404 on a network endpoint means the firmware lacks that API; the InvalidDataException
      // type lets Scan fail at once instead of retrying.
      if(firmware.code==404&&path.StartsWith("/api/network"))throw new InvalidDataException("Esta X4 necesita actualizar su firmware para buscar y guardar redes. Usa Actualizar X4 por red; la primera vinculación puede requerir el puente USB.");
      return firmware;
    }
  }
  /// <summary>
  /// Confirms which board network settings will go to, then sets configurationMac. It tries USB,
  /// then the current host, then discovery, then the board's own access point. Each path refuses if
  /// a test is running.
  /// </summary>
  void EnsureNetworkConfig(bool select=false,bool insideUpdate=false){
    // insideUpdate lets Update call through SmartConnect while Updating is already set.
    if(starting||mayRun||Json.B(State,"running")||(Updating&&!insideUpdate))throw new IOException("Detén la prueba antes de configurar la red.");
    if(FindUsb()){
      try{
        var r=Usb("GET","/api/status","",1700);var s=r.Dict();
        if(!Valid(s)||Json.B(s,"running"))throw new IOException("La X4 está ocupada. Detén la prueba antes de configurar la red.");
        string mac=Json.V(s,"mac");
        // The board must match the pinned configuration MAC. When none is pinned and USB is being
        // held or a board is being chosen, the board on the bridge is accepted; otherwise
        // PreferredMac applies.
        string expected=configurationMac.Length>0?configurationMac:(keepUsb||select?mac:PreferredMac);
        if(expected.Length>0&&!mac.Equals(expected,StringComparison.OrdinalIgnoreCase))
          throw new IOException("El puente está conectado a otra X4. Pulsa Conectar X4 para seleccionarla.");
        configurationMac=mac;
      }finally{if(!keepUsb)CloseUsb();}
      return;
    }
    // Without USB, the target is the pinned configuration board, or else the preferred one; an
    // empty target lets Probe accept any valid board.
    var target=configurationMac.Length>0?configurationMac:PreferredMac;
    if(Probe(Host,target)){
      if(Json.B(State,"running"))throw new IOException("Detén la prueba antes de configurar la red.");
      configurationMac=Json.V(State,"mac");return;
    }
    // Broadcast discovery for 1 s finds the same MAC at a new address, for example after DHCP gave
    // the board another IP.
    var found=DiscoverDevices(1000);
    var wanted=found.FirstOrDefault(d=>Json.V(d,"mac").Equals(target,StringComparison.OrdinalIgnoreCase));
    if(wanted!=null&&Probe(Json.V(wanted,"host"),target)){
      if(Json.B(State,"running"))throw new IOException("Detén la prueba antes de configurar la red.");
      configurationMac=Json.V(State,"mac");return;
    }
    // When a board is being selected and none is pinned yet, the access point is accepted for
    // whichever board answers.
    var direct=configurationMac.Length>0?configurationMac:(select?"":target);
    DirectTo(direct);
    if(Json.B(State,"running"))throw new IOException("Detén la prueba antes de configurar la red.");
    configurationMac=Json.V(State,"mac");
  }
  public object CurrentNetwork(){
    // While the PC is on the board's own SSID, the saved home SSID is reported instead, so the UI
    // shows the network the user came from.
    var wifi=WifiProfiles.Current(false);
    return new{platform="windows",ssid=wifi.Ssid=="ZALSARO-X4"?Json.V(store,"homeSsid"):wifi.Ssid,updatePin=SavedPin(Json.V(State,"mac"))};
  }
  /// <summary>
  /// Sends up to three broadcasts to UDP port 4210, one per loop pass, and listens in 120 ms slices
  /// until the timeout. Each reply must name the expected project and carry a 17-character MAC,
  /// such as "AA:BB:CC:DD:EE:FF". Duplicate MACs are ignored, and the sender address is stored as
  /// the host.
  /// </summary>
  List<Dictionary<string,object>> DiscoverDevices(int timeout){
    var found=new List<Dictionary<string,object>>();
    try{using(var udp=new UdpClient(0)){udp.EnableBroadcast=true;udp.Client.ReceiveTimeout=120;
      var request=Encoding.ASCII.GetBytes("ZALSARO_X4_DISCOVER_V1");DateTime until=DateTime.UtcNow.AddMilliseconds(timeout);int sent=0;
      while(DateTime.UtcNow<until){if(sent<3){udp.Send(request,request.Length,new IPEndPoint(IPAddress.Broadcast,4210));sent++;}
        IPEndPoint ep=new IPEndPoint(IPAddress.Any,0);
        // A receive timeout throws SocketException, which is swallowed so the loop continues until
        // the deadline. Any other error ends the search and returns what was found so far.
        try{var item=Json.Parse(Encoding.UTF8.GetString(udp.Receive(ref ep)));
          var mac=Json.V(item,"mac");
          if(Json.V(item,"project")!="ZALSARO-X4"||mac.Length!=17||found.Any(x=>Json.V(x,"mac")==mac))continue;
          item["host"]=ep.Address.ToString();found.Add(item);
        }catch(SocketException){}
      }}}catch{}
    return found;
  }
  /// <summary>
  /// Shapes the reply the UI gets after a successful probe, taking mac and version from the state
  /// just observed.
  /// </summary>
  object ConnectedResult(string via,bool needsNetwork=false){string mac=Json.V(State,"mac");return new{connected=true,via,mac,version=Json.V(State,"version"),needsNetwork};}
  /// <summary>
  /// Replaces the candidate map with this discovery result, so SelectBoard can only pick a board
  /// from the latest list.
  /// </summary>
  object ChooseDevices(List<Dictionary<string,object>> list){candidates.Clear();var items=new List<object>();foreach(var d in list){string mac=Json.V(d,"mac");candidates[mac]=Json.V(d,"host");items.Add(new{mac,version=Json.V(d,"version")});}return new{connected=false,chooseBoard=true,devices=items};}
  public object SelectBoard(string mac){
    configurationMac="";
    if(Busy)throw new IOException("Detén la prueba antes de cambiar la conexión.");
    // Re-probes the chosen host pinned to that MAC, since the board may have gone away since
    // discovery.
    string host;if(!candidates.TryGetValue(mac,out host)||!Probe(host,mac))throw new IOException("La placa elegida ya no responde. Vuelve a buscar.");
    return ConnectedResult("red",false);
  }
  /// <summary>
  /// Tries without changing any Wi-Fi settings: the saved host first, then discovery by the
  /// preferred MAC. A single unknown board is accepted only when no MAC was ever pinned.
  /// </summary>
  public object Auto(){
    // Reports "directa" when the working host is the access-point address, and "red" otherwise.
    if(Probe(Host,PreferredMac))return ConnectedResult(Host==Ap?"directa":"red");
    var found=DiscoverDevices(1000);
    var same=found.FirstOrDefault(d=>Json.V(d,"mac").Equals(PreferredMac,StringComparison.OrdinalIgnoreCase));
    if(same!=null&&Probe(Json.V(same,"host"),PreferredMac))return ConnectedResult("red");
    if(PreferredMac.Length==0&&found.Count==1&&Probe(Json.V(found[0],"host")))return ConnectedResult("red");
    Connected=false;return new{connected=false};
  }
  /// <summary>
  /// Full connection routine. With a USB bridge it reads the board's LAN state and, if needed,
  /// pushes the PC's current Wi-Fi credentials to it. Without USB it falls back to probe, discovery
  /// and the access point. On successful USB paths it also makes sure an update PIN exists.
  /// </summary>
  public object SmartConnect(bool insideUpdate=false){
    if(starting||mayRun||Json.B(State,"running")||(Updating&&!insideUpdate))throw new IOException("Detén la prueba antes de cambiar la conexión.");
    // Clears the pinned configuration board and the USB back-off, so this attempt scans ports
    // again.
    Connected=false;configurationMac="";noUsbUntil=DateTime.MinValue;
    if(FindUsb()){
      try{
        // Keeps the port open across the status, network and configuration calls below; the
        // finally clause releases it.
        keepUsb=true;
        var status=Usb("GET","/api/status","",1700).Dict();
        string mac=Json.V(status,"mac");
        var net=Usb("GET","/api/network","",1700).Dict();
        string ip=Json.V(net,"ip");
        // A running board is only linked over LAN. State is cleared so that the stale running flag
        // does not block the user, and no network change is made.
        if(Json.B(status,"running")){
          if(Json.B(net,"connected")&&Probe(ip,mac))return ConnectedResult("red");
          State=new Dictionary<string,object>();
          throw new IOException("La X4 está en una prueba y no se pudo enlazar por red. Deténla desde su control actual.");
        }
        if(Json.B(net,"connected")&&Probe(ip,mac)){PrepareUpdates();return ConnectedResult("red");}
        var profile=WifiProfiles.Current(true);
        // If the PC is currently on the board's SSID, the home profile saved earlier is used for
        // credentials instead.
        if(profile.Ssid=="ZALSARO-X4"&&OriginalProfile.Length>0)profile=WifiProfiles.Read(OriginalProfile,true);
        if(profile.Ssid.Length>0&&profile.Ssid!="ZALSARO-X4"&&profile.Password.Length>0){
          OriginalProfile=profile.Name;store["homeProfile"]=profile.Name;
          SaveNetwork(profile.Ssid,profile.Password,insideUpdate);
          // Puts the PC back on the home network if it is still joined to the board's SSID, so the
          // board can be reached at its new LAN address.
          if(WifiProfiles.Current(false).Ssid=="ZALSARO-X4")WifiProfiles.Restore(profile.Name);
          // Polls 32 times at 350 ms (about 11 s plus request time) for the board to report a LAN
          // connection and answer at its IP.
          for(int i=0;i<32;i++){
            Thread.Sleep(350);
            net=Usb("GET","/api/network","",1700).Dict();
            if(Json.B(net,"connected")&&Probe(Json.V(net,"ip"),mac)){PrepareUpdates();return ConnectedResult("red");}
          }
          throw new IOException("La red fue guardada, pero la placa no entró. Revisa su señal o elige conexión directa.");
        }
        // With no usable saved credentials, the UI is asked to choose a network; the update PIN is
        // still prepared through USB.
        PrepareUpdates();return new{connected=false,needsNetwork=true,ssid=profile.Ssid};
      }finally{keepUsb=false;CloseUsb();}
    }
    if(Probe(Host,PreferredMac))return ConnectedResult(Host==Ap?"directa":"red");
    var found=DiscoverDevices(1600);
    var same=found.FirstOrDefault(d=>Json.V(d,"mac").Equals(PreferredMac,StringComparison.OrdinalIgnoreCase));
    if(same!=null&&Probe(Json.V(same,"host"),PreferredMac))return ConnectedResult("red");
    // More than one unknown board is handed to the user to choose; SelectBoard finishes the
    // connection.
    if(found.Count>1)return ChooseDevices(found);
    if(found.Count==1&&Probe(Json.V(found[0],"host")))return ConnectedResult("red");
    // The current profile is read before Direct switches the PC to the board's network, so the
    // home credentials are still available.
    var restored=WifiProfiles.Current(true);
    Direct();
    // Pushes those credentials through the access-point link and then waits for the board on the
    // home LAN. A board that is mid-run is left in direct mode.
    if(restored.Ssid.Length>0&&restored.Ssid!="ZALSARO-X4"&&restored.Password.Length>0&&!Json.B(State,"running")){
      SaveNetwork(restored.Ssid,restored.Password,insideUpdate);
      Lan(true);
      return ConnectedResult("red");
    }
    return ConnectedResult("directa",true);
  }
  /// <summary>
  /// Clears the pinned configuration board, so any board reached at the access point is accepted.
  /// </summary>
  public object Direct(){configurationMac="";return DirectTo("");}
  object DirectTo(string expected){
    var current=WifiProfiles.Current(false);
    // Remembers the home profile and SSID before leaving them; nothing is saved when already on
    // the board's SSID.
    if(current.Ssid.Length>0&&current.Ssid!="ZALSARO-X4"){OriginalProfile=current.Name;store["homeProfile"]=current.Name;store["homeSsid"]=current.Ssid;Save();}
    if(Probe(Ap,expected))return new{connected=true};
    WifiProfiles.Direct();
    // After switching the PC's Wi-Fi, polls 24 times at 400 ms (about 10 s) for the access point
    // to answer.
    for(int i=0;i<24;i++){Thread.Sleep(400);if(Probe(Ap,expected))return new{connected=true};}
    throw new IOException("No aparece ZALSARO-X4. Enciende la placa y vuelve a conectar.");
  }
  public object Lan(bool wait){
    // Switches the PC back to the saved home profile before searching the LAN.
    if(OriginalProfile.Length>0)WifiProfiles.Restore(OriginalProfile);
    // Waiting mode runs 35 rounds with shorter discovery and a 400 ms pause; otherwise it makes
    // just 2 quick rounds.
    for(int i=0;i<(wait?35:2);i++){
      // The USB bridge, when present, gives the board's LAN IP directly; any USB error just moves
      // on to broadcast discovery.
      try{if(FindUsb()){try{var nc=Usb("GET","/api/network","",1700).Dict();string ip=Json.V(nc,"ip");if(Json.B(nc,"connected")&&ip.Length>0&&Probe(ip))return new{connected=true};}finally{CloseUsb();}}}catch{}
      // Unlike DiscoverDevices, Discover returns only the first matching responder's address;
      // Probe then checks it with no MAC pin.
      string found=Discover(wait?500:1100);
      if(found.Length>0&&Probe(found))return new{connected=true};
      // The access-point address is skipped here, since the goal is to reach the board on the LAN.
      if(Host!=Ap&&Probe(Host))return new{connected=true};
      if(wait)Thread.Sleep(400);
    }
    throw new IOException("El X4 aún no está en esta red. Configura la red de la placa una vez.");
  }
  /// <summary>
  /// Sends three broadcasts and waits after each for at most a third of the timeout (minimum 100
  /// ms), so 500 gives 166 ms slices. Returns "" when nothing matches.
  /// </summary>
  static string Discover(int timeout){try{using(var udp=new UdpClient(0)){udp.EnableBroadcast=true;udp.Client.ReceiveTimeout=Math.Max(100,timeout/3);var data=Encoding.ASCII.GetBytes("ZALSARO_X4_DISCOVER_V1");for(int i=0;i<3;i++){udp.Send(data,data.Length,new IPEndPoint(IPAddress.Broadcast,4210));IPEndPoint from=new IPEndPoint(IPAddress.Any,0);try{var p=Json.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));if(Json.V(p,"project")=="ZALSARO-X4")return from.Address.ToString();}catch(SocketException){}}}}catch{}return "";}
  public object Scan(){
    lock(networkGate){
      // Passing true selects whichever board the bridge or access point reaches when none is
      // pinned.
      EnsureNetworkConfig(true);var until=DateTime.UtcNow.AddSeconds(20);
      while(DateTime.UtcNow<until){
        // Polls while the board reports that a scan is still in progress and returns the raw JSON
        // text once it finishes. The mac is set only on a parsed copy, so whether it reaches the
        // returned data depends on Dict.
        try{var r=Config("GET","/api/networks","");if(r.code!=200)throw new InvalidDataException(Json.V(r.Dict(),"error"));if(!Json.B(r.Dict(),"scanning")){r.Dict()["mac"]=configurationMac;return r.data;}}
        catch(InvalidDataException){throw;}catch(IOException){if(DateTime.UtcNow>=until)throw;}
        Thread.Sleep(500);
      }
      throw new IOException("No terminó la búsqueda. Puedes usar tu red actual o pulsar Actualizar.");
    }
  }
  public object SaveNetwork(string ssid,string password,bool insideUpdate=false){
    lock(networkGate){
      // An empty SSID is rejected before any board contact.
      if(ssid.Length==0)throw new IOException("Selecciona la red que vas a usar.");
      // The full EnsureNetworkConfig check runs first, so settings always go to the confirmed
      // board and never during a run.
      EnsureNetworkConfig(false,insideUpdate);
      // If the board already has this network, do not create an AP→station handoff at all.
      var current=Config("GET","/api/network","").Dict();
      if(Json.B(current,"connected")&&Json.V(current,"ssid")==ssid){store["homeSsid"]=ssid;Save();return new{ok=true,alreadyConnected=true};}
      // Both values are percent-encoded, so '&', '=' and spaces in passwords survive the form
      // body.
      var body="ssid="+Uri.EscapeDataString(ssid)+"&password="+Uri.EscapeDataString(password);
      var wifi=Config("POST","/api/network",body);if(wifi.code!=200)throw new IOException(Json.V(wifi.Dict(),"error"));
      // The home SSID is saved only after the board accepts the settings.
      store["homeSsid"]=ssid;Save();return wifi.data;
    }
  }
  public object UseCurrent(){
    lock(networkGate){
      var restored=WifiProfiles.Current(true);
      // Falls back to the remembered home profile when the PC is currently on the board's SSID or
      // on no network.
      var profile=restored.Ssid.Length>0&&restored.Ssid!="ZALSARO-X4"?restored:WifiProfiles.Read(OriginalProfile,true);
      if(profile.Ssid.Length==0||profile.Ssid=="ZALSARO-X4")throw new IOException("Vuelve al Wi-Fi del taller o elige la red en la lista.");
      // An SSID without a readable password cannot be pushed, so the user has to enter it through
      // SaveNetwork instead.
      if(profile.Password.Length==0)throw new IOException("Windows no permitió leer la contraseña. Selecciona la red e introdúcela una vez.");
      return SaveNetwork(profile.Ssid,profile.Password);
    }
  }
  /// <summary>
  /// Makes sure a six-digit PIN exists for the board on the USB bridge and that its derived key is
  /// on the board. The key travels only over USB. Does nothing if a PIN is already stored for that
  /// MAC.
  /// </summary>
  public void PrepareUpdates(){
    if(!FindUsb())throw new IOException("Conecta el puente USB del X4 una vez.");
    var st=Usb("GET","/api/status","",1700).Dict();
    if(Json.B(st,"running"))throw new IOException("Detén la prueba antes de preparar la actualización.");
    string mac=Json.V(st,"mac");
    if(SavedPin(mac).Length==6)return;
    // Maps a random 32-bit value into 100000–999999, so the PIN always has six digits: 1234567 %
    // 900000 = 334567, plus 100000 gives 434567.
    string pin;using(RandomNumberGenerator r=RandomNumberGenerator.Create()){byte[] b=new byte[4];r.GetBytes(b);pin=(BitConverter.ToUInt32(b,0)%900000+100000).ToString();}
    var res=Usb("POST","/api/update/key","key="+Derive(mac,pin),1700);
    if(res.code!=200)throw new IOException("La placa no confirmó la vinculación de actualización.");
    // The PIN is saved only after the board confirms the key, so a failed exchange leaves no
    // unmatched local PIN.
    SaveKey(mac,pin);
  }
  public void ProvisionLegacyCurrent(){
    // Sends Wi-Fi credentials over the serial line in a plain line format instead of the framed
    // API. This version reports its LAN address in the status "lan" field.
    if(!FindUsb())throw new IOException("No aparece el puente USB del X4.");
    if(Json.B(State,"running"))throw new IOException("Detén el X4.");
    string current=Json.V(State,"lan");
    if(current.Length>0&&current!="0.0.0.0"&&Probe(current))return;
    var profile=WifiProfiles.Current(true);
    if(profile.Ssid.Length==0||profile.Password.Length==0)throw new IOException("Windows no entregó la red guardada.");
    lock(usbGate){
      // Stale input is discarded first so an old confirmation line cannot be mistaken for this
      // one; SSID and password are separated by a tab.
      usb.DiscardInBuffer();usb.Write("W"+profile.Ssid+"\t"+profile.Password+"\n");
      bool ok=false;DateTime until=DateTime.UtcNow.AddSeconds(5);
      // Reads lines for up to 5 s; each 200 ms read timeout just loops again.
      while(DateTime.UtcNow<until){try{string line=usb.ReadLine();if(line.Contains("WIFICONFIG_OK")){ok=true;break;}}catch(TimeoutException){}}
      if(!ok)throw new IOException("La placa no confirmó la red.");
    }
    // Polls 30 times at 500 ms (about 15 s) for a LAN address that answers a probe.
    for(int i=0;i<30;i++){
      Thread.Sleep(500);
      var n=Usb("GET","/api/status","",1700).Dict();
      string ip=Json.V(n,"lan");
      if(ip.Length>0&&ip!="0.0.0.0"&&Probe(ip))return;
    }
    throw new IOException("La placa no entró en la red actual.");
  }
  public object ModuleUpdateInfo(){
    // Skips the check while an update is running instead of competing with it for the board.
    if(Updating)return new{checkedVersion=false,available=false};
    var r=Http("GET","/api/status","");var item=r.Dict();
    if(r.code!=200||!Valid(item)||(PreferredMac.Length>0&&!Json.V(item,"mac").Equals(PreferredMac,StringComparison.OrdinalIgnoreCase)))throw new IOException("Conecta la X4 para comprobar su versión.");
    // The firmware entry of the online manifest must be for an ESP32 chip before its version is
    // trusted.
    Observe(item);var m=OnlineUpdates.Object(OnlineUpdates.Fetch(),"firmware");
    if(Json.V(m,"chip")!="ESP32")throw new IOException("El archivo no corresponde a la X4.");
    // Compares only the part before '-', so "3.7.5-X4" against "3.7.10-X4" compares 3.7.5 with
    // 3.7.10 numerically, and the latter is newer.
    var installed=Json.V(item,"version");var available=Json.V(m,"version");bool newer=new Version(available.Split('-')[0])>new Version(installed.Split('-')[0]);
    return new{checkedVersion=true,available=newer,mac=Json.V(item,"mac"),current=installed,latest=available};
  }
  public object Update(string pin){
    // Busy is checked and Updating set under stateGate, the same gate used when starting a run;
    // finally always clears the flag.
    lock(stateGate){if(Busy)throw new IOException("Detén la prueba antes de actualizar.");Updating=true;}
    try{return UpdateCore(pin);}finally{Updating=false;}
  }
  /// <summary>
  /// Pushes firmware over Wi-Fi. It connects if needed, skips the upload when the board is already
  /// current, and gets a PIN (given, saved, or newly set through USB). It then uploads a multipart
  /// file with key auth and an MD5 header and waits for the board to come back with the new
  /// version.
  /// </summary>
  object UpdateCore(string pin){
    // A used/stale tablet must not skip discovery and post to a dead Wi-Fi URL.
    if(!Connected){SmartConnect(true);if(!Connected)throw new IOException("Conecta o selecciona la X4 antes de actualizar.");}
    // A run started since the Busy check makes the update stop here.
    var st=Http("GET","/api/status","").Dict();if(Json.B(st,"running"))throw new IOException("Detén la prueba antes de actualizar.");
    string mac=Json.V(st,"mac");
    string path=OnlineUpdates.Firmware(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"firmware","controller.bin"));
    var manifest=Json.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(path),"manifest.json")));
    string desiredTag=Json.V(manifest,"version");
    var desired=new Version(desiredTag.Split('-')[0]);var current=new Version(Json.V(st,"version").Split('-')[0]);
    // An equal or older packaged version returns a message without contacting the board again; an
    // empty pin marks that nothing was changed.
    if(current>=desired)return new{message="El X4 ya tiene esta versión o una más reciente.",pin=""};
    if(pin.Length==0)pin=SavedPin(mac);
    if(pin.Length!=6){
      if(!FindUsb())throw new IOException("Conecta una vez el puente USB para preparar la clave de actualización.");
      using(var r=RandomNumberGenerator.Create()){var b=new byte[4];r.GetBytes(b);pin=(BitConverter.ToUInt32(b,0)%900000+100000).ToString();}
      // The board on the USB bridge must have the same MAC as the Wi-Fi board, or the key would be
      // set on the wrong one.
      if(!Json.V(Usb("GET","/api/status","",1700).Dict(),"mac").Equals(mac,StringComparison.OrdinalIgnoreCase))throw new IOException("El puente USB y el Wi-Fi apuntan a placas distintas.");
      var key=Usb("POST","/api/update/key","key="+Derive(mac,pin),1700);
      // The new PIN is saved as soon as the board accepts the key, and saved again after a
      // verified update.
      if(key.code!=200)throw new IOException("No se pudo preparar la actualización.");SaveKey(mac,pin);
    }
    byte[] bin=File.ReadAllBytes(path);
    // The file must be at least 24 bytes, start with byte 0xE9, and have zero bytes at offsets 12
    // and 13; anything else is refused before upload.
    if(bin.Length<24||bin[0]!=0xE9||bin[12]!=0||bin[13]!=0)throw new IOException("El archivo no es una aplicación ESP32 X4.");
    // The lowercase hex MD5 is sent in a header so the board can check the image it received.
    string md5;using(var md=MD5.Create())md5=BitConverter.ToString(md.ComputeHash(bin)).Replace("-","").ToLowerInvariant();
    Updating=true;
    try{
      // A fresh GUID boundary cannot collide with the binary payload in practice.
      string boundary="Zalsaro"+Guid.NewGuid().ToString("N");
      byte[] head=Encoding.ASCII.GetBytes("--"+boundary+"\r\nContent-Disposition: form-data; name=\"firmware\"; filename=\"controller.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n"),tail=Encoding.ASCII.GetBytes("\r\n--"+boundary+"--\r\n");
      // Normal board management stays on the Wi-Fi URL even after USB exists.
      HttpWebRequest u=(HttpWebRequest)WebRequest.Create("http://"+Host+"/api/update");u.Proxy=null;u.Method="POST";u.Timeout=120000;u.ReadWriteTimeout=120000;u.ContentType="multipart/form-data; boundary="+boundary;
      // The username is fixed and the password is the key derived from MAC and PIN, matching what
      // was stored on the board.
      u.Headers["Authorization"]="Basic "+Convert.ToBase64String(Encoding.ASCII.GetBytes("zalsaro:"+Derive(mac,pin)));
      // ContentLength is set to exactly head + image + tail bytes, so the request is not chunked.
      u.Headers["X-Zalsaro-MD5"]=md5;u.ContentLength=head.Length+bin.Length+tail.Length;
      using(Stream req=u.GetRequestStream()){req.Write(head,0,head.Length);req.Write(bin,0,bin.Length);req.Write(tail,0,tail.Length);}
      using(WebResponse resp=u.GetResponse())using(StreamReader sr=new StreamReader(resp.GetResponseStream())){var res=Json.Parse(sr.ReadToEnd());if(!Json.B(res,"verified"))throw new IOException("La placa no confirmó la actualización.");}
      // Gives the board 1.8 s to start rebooting before polling.
      Thread.Sleep(1800);
      // Only mark complete after the rebooted firmware reports the desired
      // version. MAC prevents a save suggestion from another board.
      for(int i=0;i<30;i++){
        // Probe without a MAC accepts any valid board, so the MAC is compared here by hand. The
        // version must equal the manifest tag exactly.
        if(Probe(Host)&&Json.V(State,"version")==desiredTag&&Json.V(State,"mac").Equals(mac,StringComparison.OrdinalIgnoreCase)){SaveKey(mac,pin);return new{message="Módulo actualizado y verificado.",pin};}
        Thread.Sleep(500);
      }
      throw new IOException("El archivo fue enviado; espera el reinicio y vuelve a conectar.");
    }finally{Updating=false;}
  }
  /// <summary>
  /// Marks the app as backgrounded and sends a final stop for a run this app owns or is starting.
  /// Stop errors are ignored so the timer and port are still released.
  /// </summary>
  public void Dispose(){Foreground=false;try{if(mayRun||starting){stopping=true;TryStop();}}catch{}beat.Dispose();CloseUsb();}
 }}
