/*
 * Runs a TCP server for up to 16 acquisition nodes, keyed by IPv4 string, and feeds each received
 * packet into that node's state and into any active recording. One lock guards the node and
 * connection maps and the recording fields; the accept loop and per-connection tasks take it only
 * to touch shared state. Parameter edits are refused while a recording is active or still
 * finishing. StopAsync closes the listener and sockets, waits for the accept and receive tasks,
 * and then ends any recording.
 */
using System; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Collections.Generic; using System.Net; using System.Net.Sockets;
namespace PC_MAIN {
 internal sealed class NodeServer {
  readonly object gate=new object(); readonly Dictionary<string,AcquisitionNode> nodes=new Dictionary<string,AcquisitionNode>();
  readonly Dictionary<string,NodeConnection> connections=new Dictionary<string,NodeConnection>();
  readonly List<Task> receives=new List<Task>(); TcpListener listener; Task acceptTask; int nextSession;
  /// <summary>
  /// lastRecorder keeps the most recent session visible after it stops; draining stays true until
  /// that session's StopAsync has finished, and recordingStop starts completed so stopping with no
  /// recording can still be awaited.
  /// </summary>
  RecordingSession recorder,lastRecorder; bool draining; Task recordingStop=Task.FromResult(0);
  public event Action<string> Log; public bool Listening{get{lock(gate)return listener!=null;}}
  public bool Recording{get{lock(gate)return recorder!=null;}} public bool RecordingBusy{get{lock(gate)return recorder!=null||draining;}}
  public RecordingSession CurrentRecording{get{lock(gate)return recorder??lastRecorder;}} internal void Notice(string message){var h=Log;if(h!=null)h(message);}
  public AcquisitionNode[] Nodes{get{lock(gate)return nodes.Values.OrderBy(n=>IpOrder(n.IP)).ToArray();}}
  static long IpOrder(string ip){var b=IPAddress.Parse(ip).GetAddressBytes();return ((long)b[0]<<24)|((long)b[1]<<16)|((long)b[2]<<8)|b[3];}
  public void LoadProfiles(IEnumerable<NodeProfile> profiles){
   // Every profile is checked before nodes.Clear, so a rejected import leaves the current node set
   // unchanged.
   lock(gate){if(listener!=null||recorder!=null||draining)throw new InvalidOperationException("请先停止服务和记录，再导入工程。");var next=profiles.ToArray();if(next.Length>16)throw new ArgumentException("最多 16 个节点。");foreach(var p in next)p.Validate();if(next.Select(p=>p.IP).Distinct().Count()!=next.Length)throw new ArgumentException("IP 重复。");nodes.Clear();foreach(var p in next)nodes.Add(p.IP,new AcquisitionNode(p));}
  }
  public void Update(NodeProfile profile,string ip=null){AcquisitionNode n;lock(gate){if(recorder!=null||draining)throw new InvalidOperationException("记录期间锁定测量参数；请先停止记录。");if(!nodes.TryGetValue(ip??profile.IP,out n))throw new System.IO.IOException("节点不存在。");n.SetProfile(profile);}Notice("参数已更新："+profile.Name+" / "+profile.IP);}
  public void AddProfile(NodeProfile profile){profile.Validate();lock(gate){if(recorder!=null||draining)throw new InvalidOperationException("记录期间不能手动添加节点。");if(nodes.Count>=16||nodes.ContainsKey(profile.IP))throw new ArgumentException("节点已存在或已达到 16 个。");nodes.Add(profile.IP,new AcquisitionNode(profile));}}
  public void Remove(string ip){lock(gate){if(recorder!=null||draining||connections.ContainsKey(ip))throw new InvalidOperationException("请先断开节点并停止记录。");nodes.Remove(ip);}}
  /// <summary>
  /// With cancel set, a negative channel clears Tared on all 8 channels; otherwise only the given
  /// channel is cleared.
  /// </summary>
  public void Tare(string ip,int channel,bool cancel){AcquisitionNode n;lock(gate){if(recorder!=null||draining)throw new InvalidOperationException("记录期间不能清零。");n=nodes[ip];if(cancel){var p=n.Profile;for(int i=0;i<8;i++)if(channel<0||i==channel)p.Channels[i].Tared=false;n.SetProfile(p);}else n.Tare(channel);}Notice((cancel?"取消平衡：":"约 1 秒原码均值平衡：")+ip);}
  public int Port{get{lock(gate)return listener==null?0:((IPEndPoint)listener.LocalEndpoint).Port;}}
  /// <summary>
  /// Port is read after the lock is released; binding to port 0 lets the OS choose, and Port then
  /// reports the chosen port.
  /// </summary>
  public void Start(string address,int port){IPAddress ip;if(!IPAddress.TryParse(address,out ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("请输入 IPv4 监听地址。");TcpListener l;lock(gate){if(listener!=null)throw new InvalidOperationException("服务已启动。");l=new TcpListener(ip,port);l.Start(32);listener=l;acceptTask=AcceptLoop(l);}Notice("TCP 服务启动："+address+":"+Port+"，最大 16 节点。");}
  async Task AcceptLoop(TcpListener owned){
   while(true){TcpClient c=null;try{c=await owned.AcceptTcpClientAsync().ConfigureAwait(false);string ip=((IPEndPoint)c.Client.RemoteEndPoint).Address.MapToIPv4().ToString();c.NoDelay=true;c.ReceiveBufferSize=1<<20;c.SendTimeout=2000;
    // A listener that is no longer current means this loop belongs to a stopped server, so it
    // exits. Otherwise a connection is refused when 16 are online, its IP is already connected, or
    // it is an unknown IP while 16 profiles exist. An unknown IP gets a default profile.
    lock(gate){if(!object.ReferenceEquals(listener,owned)){c.Close();return;}if(connections.Count>=16||connections.ContainsKey(ip)||(nodes.Count>=16&&!nodes.ContainsKey(ip))){c.Close();Notice("拒绝连接 "+ip+"：节点已在线，或已达到 16 节点上限。");continue;}AcquisitionNode n;if(!nodes.TryGetValue(ip,out n)){n=new AcquisitionNode(NodeProfile.Create(ip));nodes.Add(ip,n);}int session=Interlocked.Increment(ref nextSession);n.Open(session);var conn=new NodeConnection(c,n,session);connections.Add(ip,conn);var task=RunConnection(ip,conn);receives.Add(task);receives.RemoveAll(t=>t.IsCompleted);}Notice("节点上线："+ip);}
    catch(Exception ex){if(c!=null)c.Close();bool ownedNow=false;lock(gate){ownedNow=object.ReferenceEquals(listener,owned);}if(!ownedNow)return;Notice("监听异常："+ex.Message);}}
  }
  /// <summary>
  /// Yield lets AcceptLoop get this task back and release the lock before the connection starts
  /// running.
  /// </summary>
  async Task RunConnection(string ip,NodeConnection connection){await Task.Yield();
   // The recorder is read and fed under the lock so a concurrent stop cannot swap it out mid-add.
   // The exceeded mask is shown in hex, e.g. 5 prints 0x05.
   await connection.RunAsync(p=>{int exceeded=p.Type==PacketType.Adc?connection.Node.Accept(p):0;RecordingSession r;lock(gate){r=recorder;if(r!=null)r.Add(connection.Node,p);}if(exceeded!=0)Notice("通道超限："+ip+"，通道掩码 0x"+exceeded.ToString("X2"));},m=>Notice(ip+"："+m)).ConfigureAwait(false);
   // The entry is removed only while it still refers to this connection.
   lock(gate){NodeConnection cur;if(connections.TryGetValue(ip,out cur)&&object.ReferenceEquals(cur,connection))connections.Remove(ip);}Notice("节点离线："+ip);
  }
  public void Disconnect(string ip){lock(gate){NodeConnection c;if(connections.TryGetValue(ip,out c))c.Close();}}
  public Task SetRate(string ip,uint hz){lock(gate){NodeConnection c;if(!connections.TryGetValue(ip,out c))throw new System.IO.IOException("节点离线。");return c.SetRateAsync(hz);}}
  /// <summary>
  /// At least one connected node must have fresh data; the project then snapshots every node's
  /// current profile.
  /// </summary>
  public void StartRecording(string folder,string test,string who,string notes,AcquisitionProject project=null){RecordingSession started;lock(gate){if(recorder!=null||draining)throw new InvalidOperationException("已有记录任务。");if(!connections.Values.Any(c=>c.Node.Snapshot(false).Fresh))throw new InvalidOperationException("至少收到一台采集板的有效数据后再开始记录。");if(project==null)project=new AcquisitionProject();
    project.Nodes=nodes.Values.Select(n=>n.Profile).ToList();recorder=new RecordingSession(folder,test,who,notes,project);lastRecorder=recorder;started=recorder;}Notice("开始原始记录："+started.DirectoryPath);}
  /// <summary>
  /// Repeated calls while stopping return the same recordingStop task.
  /// </summary>
  public Task StopRecordingAsync(){RecordingSession old;lock(gate){if(recorder==null)return recordingStop;old=recorder;recorder=null;draining=true;recordingStop=FinishRecording(old);return recordingStop;}}
  /// <summary>
  /// finally clears draining even if StopAsync throws, so new recordings and edits are not blocked
  /// forever.
  /// </summary>
  async Task FinishRecording(RecordingSession old){try{await old.StopAsync().ConfigureAwait(false);Notice(old.Error==null?"记录已完整收尾："+old.DirectoryPath:"记录异常："+old.Error);}finally{lock(gate)draining=false;}}
  /// <summary>
  /// listener is cleared under the lock first so AcceptLoop sees it is no longer current and exits
  /// without logging an error.
  /// </summary>
  public async Task StopAsync(){TcpListener l;Task accept;Task[] reads;lock(gate){l=listener;listener=null;if(l!=null)l.Stop();foreach(var c in connections.Values)c.Close();accept=acceptTask;reads=receives.ToArray();}if(accept!=null)await accept.ConfigureAwait(false);await Task.WhenAll(reads).ConfigureAwait(false);await StopRecordingAsync().ConfigureAwait(false);Notice("服务已停止。");}
 }}
