/*
 * Captures IPv4 TCP and UDP packets either live from a raw socket bound to one local address or
 * from a classic PCAP file. Each decoded packet becomes one JSON row in packets.jsonl, and a
 * summary.json is written at the end. Live capture keeps only packets whose endpoints belong to
 * running dota2 processes. Owners reads the Windows UDP and TCP owner tables for those process
 * ids, and Capture.Live rebuilds it about once a second and asks it for each packet's direction.
 * PCAP rows carry direction unknown because the file holds no process data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;

namespace DotaInspector {
internal class Owners {
 [DllImport("iphlpapi.dll")]
 static extern uint GetExtendedUdpTable(IntPtr p,ref int n,bool order,int af,int kind,uint reserved);
 [DllImport("iphlpapi.dll")]
 static extern uint GetExtendedTcpTable(IntPtr p,ref int n,bool order,int af,int kind,uint reserved);
 /// <summary>
 /// UDP entries are local ports; TCP entries are keys of the form
 /// localPort/remoteAddress/remotePort, the same form Match builds.
 /// </summary>
 readonly HashSet<int> udp=new HashSet<int>();
 readonly HashSet<string> tcp=new HashSet<string>();
 public int Count { get { return udp.Count+tcp.Count; } }
 /// <summary>
 /// Table ports are stored in network byte order in their first two bytes, so bytes 0x69 then 0x87
 /// give 105*256+135 = 27015.
 /// </summary>
 static int Port(IntPtr p,int i) { return Marshal.ReadByte(p,i)*256+Marshal.ReadByte(p,i+1); }
 static uint Addr(IntPtr p,int i) { return (uint)Marshal.ReadInt32(p,i); }
 public static Owners Read(string local,HashSet<int> pids) {
  var o=new Owners(); var owned=new HashSet<int>();
  // Both this value and Addr take the four address bytes in machine order, so they compare
  // directly without byte swapping.
  uint localAddress=BitConverter.ToUInt32(IPAddress.Parse(local).GetAddressBytes(),0);
  for(int kind=0;kind<=1;kind++) {
   int n=0; IntPtr p=IntPtr.Zero;
   try {
    for(int tries=0;;tries++) {
     // Kind 1 requests UDP rows with owner pid (12 bytes: address, port, pid). Kind 5 requests all
     // TCP rows with owner pid (24 bytes: state, local address and port, remote address and port,
     // pid). The first call passes a null buffer and size 0 to learn the needed size.
     uint r=kind==0 ? GetExtendedUdpTable(p,ref n,false,(int)AddressFamily.InterNetwork,1,0) : GetExtendedTcpTable(p,ref n,false,(int)AddressFamily.InterNetwork,5,0);
     if(r==0) break;
     // 122 means the buffer was too small and n now holds the needed size. The table can grow
     // between calls, so resizing is retried, at most four times and within 16 MiB.
     if(r!=122 || n<4 || n>16777216 || tries==4) throw new Win32Exception((int)r);
     if(p!=IntPtr.Zero) Marshal.FreeHGlobal(p);
     // Keep the outer handle valid even on OutOfMemory during the next allocation.
     p=IntPtr.Zero;
     p=Marshal.AllocHGlobal(n);
    }
    int c=Marshal.ReadInt32(p), size=kind==0?12:24;
    // The row count must fit in the bytes after the 4-byte count, so a bad count cannot make the
    // loop read past the buffer.
    if(c<0 || c>(n-4)/size) throw Data.Bad("Invalid Windows endpoint table.");
    for(int i=0;i<c;i++) {
     int q=4+size*i;
     if(kind==0) {
      uint a=Addr(p,q); int port=Port(p,q+4);
      // Accepts the wildcard address 0 or this address. Ports of other processes go to owned so
      // that ports shared with dota2 can be dropped afterwards.
      if(a==0 || a==localAddress) { int pid=Marshal.ReadInt32(p,q+8);
       bool dota2=pids.Contains(pid);
       (dota2?o.udp:owned).Add(port); }
     } else {
      if(Addr(p,q+4)!=localAddress || !pids.Contains(Marshal.ReadInt32(p,q+20))) continue;
      o.tcp.Add(Port(p,q+8)+"/"+new IPAddress((long)Addr(p,q+12))+"/"+Port(p,q+16));
     }
    }
   } finally { if(p!=IntPtr.Zero) Marshal.FreeHGlobal(p); }
  }
  // If dota2 and another process both bind UDP 27005, that port is in both sets and is removed
  // here, so its traffic is not attributed.
  o.udp.ExceptWith(owned);
  return o;
 }
 public bool Match(string proto,int port,string remote,int rport){ return proto=="UDP"?udp.Contains(port):tcp.Contains(port+"/"+remote+"/"+rport); }
 /// <summary>
 /// Returns null when neither end is an owned endpoint, and Live then drops the packet.
 /// </summary>
 public string Direction(Packet p,string local) {
  if(p.Src==local && Match(p.Proto,p.Sport,p.Dst,p.Dport)) return "out";
  if(p.Dst==local && Match(p.Proto,p.Dport,p.Src,p.Sport)) return "in";
  return null;
 }
}

internal class Capture {
 public static List<string> Interfaces(){
  var l=new List<string>();
  foreach(NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()){
   if(n.OperationalStatus!=OperationalStatus.Up || n.NetworkInterfaceType==NetworkInterfaceType.Loopback)continue;
   IPInterfaceProperties ip=n.GetIPProperties();
   foreach(UnicastIPAddressInformation a in ip.UnicastAddresses)
    if(a.Address.AddressFamily==AddressFamily.InterNetwork) l.Add(a.Address+"  |  "+n.Name);
  }
  return l;
 }
 public static string Live(string local,string dir,bool raw,CancellationToken cancel,Action<string> status){
  long count=0,bytes=0;
  using(Socket s=new Socket(AddressFamily.InterNetwork,SocketType.Raw,ProtocolType.IP)){
   s.Bind(new IPEndPoint(IPAddress.Parse(local),0));
   s.IOControl(IOControlCode.ReceiveAll,BitConverter.GetBytes(3),null);
   // The 250 ms timeout stops Receive from blocking indefinitely, so cancellation and the owner
   // refresh are still checked while no packets arrive.
   s.ReceiveTimeout=250; s.ReceiveBufferSize=1048576;
   byte[] buffer=new byte[65535]; Stopwatch clock=Stopwatch.StartNew(); Owners owners=null; var recent=new Queue<string>();
   using(StreamWriter output=Outputs.Writer(dir,"packets.jsonl")){
    while(!cancel.IsCancellationRequested){
     // Owners are built on the first pass and then rebuilt after each second, since dota2 may
     // start, stop or open sockets. Output is flushed on the same tick.
     if(owners==null || clock.ElapsedMilliseconds>=1000){
      var pids=new HashSet<int>();
      foreach(Process proc in Process.GetProcessesByName("dota2")) using(proc) pids.Add(proc.Id);
      owners=Owners.Read(local,pids); clock.Restart(); output.Flush();
      status(pids.Count==0 ? "Waiting for dota2.exe on "+local+"…" : string.Format("{0:N0} packets · {1:N0} bytes · {2} Dota endpoints on {3}\n{4}",count,bytes,owners.Count,local,string.Join("\r\n",recent.ToArray())));
     }
     int n;
     try { n=s.Receive(buffer); }
     catch(SocketException e) { if(e.SocketErrorCode==SocketError.TimedOut || e.SocketErrorCode==SocketError.WouldBlock) continue; throw; }
     Packet p=Packet.Read(buffer,0,n); if(p==null)continue;
     string direction=owners.Direction(p,local); if(direction==null) continue;
      var row=p.Row(DateTime.UtcNow,"live",direction,raw);
      output.WriteLine(Data.Json(row)); count++; bytes+=p.IpLength;
      if(recent.Count>=12)recent.Dequeue(); recent.Enqueue(p.Preview(row,raw));
    }
   }
  }
  Outputs.Save(dir,"summary.json",Data.Json(Data.Row("source","live","interface",local,"packets",count,"ip_bytes",bytes)));
  return string.Format("Capture stopped. {0:N0} packets · {1:N0} bytes.",count,bytes);
 }
 /// <summary>
 /// The big-endian branch assembles the bytes by hand because BitConverter follows machine order.
 /// </summary>
 static uint U32(byte[] b,int p,bool le){ return le ? BitConverter.ToUInt32(b,p) : ((uint)b[p]<<24|(uint)b[p+1]<<16|(uint)b[p+2]<<8|b[p+3]); }
 public static string Pcap(string file,string dir,bool raw,CancellationToken cancel,Action<string> status){
  var preview=new StringBuilder(); long frames=0,decoded=0;
  using(BinaryReader r=new BinaryReader(File.OpenRead(file))){
   using(StreamWriter json=Outputs.Writer(dir,"packets.jsonl")){
   byte[] h=Blocks.Exact(r,24); uint magic=U32(h,0,true);
   // The magic is read little-endian, so 0xa1b2c3d4 or 0xa1b23c4d marks a little-endian file and
   // the byte-swapped forms a big-endian one. The 3c4d forms carry nanosecond fractions.
   bool le=magic==0xa1b2c3d4 || magic==0xa1b23c4d,nano=magic==0xa1b23c4d || magic==0x4d3cb2a1;
   if(!le && magic!=0xd4c3b2a1 && !nano) throw Data.Bad("Expected classic .pcap, not PCAPNG.");
   // PCAP major/minor come immediately after the magic; only the final
   // network field follows snaplen.
   if((le?h[4]:h[5])!=2 || (le?h[6]:h[7])!=4) throw Data.Bad("Expected PCAP version 2.4.");
   // The link type is the low 16 bits. 1 is Ethernet; 101 and 228 are raw IP, passed to
   // Packet.Read from offset 0.
   uint network=U32(h,20,le)&0xffff;
   if(network!=1 && network!=101 && network!=228) throw Data.Bad("PCAP must contain Ethernet or raw IPv4 frames.");
   DateTime epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
   while(r.BaseStream.Position<r.BaseStream.Length){
    cancel.ThrowIfCancellationRequested();
    byte[] q=Blocks.Exact(r,16); uint sec=U32(q,0,le),frac=U32(q,4,le),len=U32(q,8,le),original=U32(q,12,le);
     // Captured length may not exceed the original length or 1 MiB, which also keeps the int cast
     // below non-negative.
     if(len>1048576 || len>original) throw Data.Bad("Invalid PCAP record size.");
     byte[] data=Blocks.Exact(r,(int)len); int off=0; frames++;
     if(network==1) {
      if(data.Length<14)continue;
      // EtherType sits at bytes 12-13 after the two MAC addresses. Each VLAN tag adds four bytes
      // whose last two hold the next type.
      int type=(data[12]<<8)|data[13]; off=14;
      // Ethernet may carry two 802.1Q tags (QinQ).
      while((type==0x8100 || type==0x88a8) && off+4<=data.Length){ type=(data[off+2]<<8)|data[off+3]; off+=4; }
      if(type!=0x0800)continue;
     }
     Packet p=Packet.Read(data,off,data.Length); if(p==null)continue;
     if(frac>=(nano?1000000000u:1000000u))throw Data.Bad("Invalid PCAP timestamp.");
     // The fraction becomes 100 ns ticks. 250000 microseconds times 10 is 2,500,000 ticks, a
     // quarter second. 1500 nanoseconds divided by 100 is 15 ticks, and the remainder is dropped.
     DateTime captured=epoch.AddSeconds(sec).AddTicks((long)(nano?frac/100u:frac*10u));
     var row=p.Row(captured,"pcap","unknown",raw);
     json.WriteLine(Data.Json(row));
     // Only the first 24 decoded packets are previewed, while decoded keeps counting all of them.
     if(decoded<24)preview.AppendLine(p.Preview(row,raw)); decoded++;
     if(frames%2000==0)status("Reading capture: "+frames+" frames");
   }
   }
  }
  // skipped_frames counts frames that were not IPv4 or for which Packet.Read returned null.
  Outputs.Save(dir,"summary.json",Data.Json(Data.Row("source","pcap","frames",frames,"decoded_packets",decoded,"skipped_frames",frames-decoded)));
  return string.Format("{0:N0} IPv4 TCP/UDP packets decoded out of {1:N0} capture frames. PCAP has no process attribution.\r\n\r\n{2}",decoded,frames,preview);
 }
}
}
