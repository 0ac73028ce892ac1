/*
 * Keeps a Store of drive entries current. Boot loads the saved cache and makes it visible, starts
 * one FileSystemWatcher per root, then runs a full Rescan into a fresh Store. Watcher callbacks
 * only queue events through Push. The EvLoop thread drains that queue and applies each event while
 * holding evLk and then the store's own lock, the same lock order used by CheckDrives,
 * MaybeCompact and Rescan. A 700 ms timer handles change notification, periodic saving, requested
 * rescans, drive checks and compaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
namespace Garrario {
internal sealed class Indexer {
  public volatile Store store;
  public volatile bool ready, scanning;
  public volatile string phase="준비 중";
  public volatile Scanner curScan;
  public DateTime lastScanDone;
  public event Action Changed;
  public Action<string> log=delegate{};
  public Func<List<string>> rootsFn,excludesFn;
  public static volatile bool IncludeRemovable=true,IncludeNetwork;
  private readonly string cachePath; private readonly object evLk=new object();
  private readonly Queue<Ev> evq=new Queue<Ev>();
  private readonly AutoResetEvent evSig=new AutoResetEvent(false);
  private readonly List<FileSystemWatcher> watchers=new List<FileSystemWatcher>();
  private Dictionary<int,List<int>> kids=new Dictionary<int,List<int>>();
  private Store kidsStore; private Timer tick;
  private Store lastStore; private int lastVer=-1;
  private volatile bool dirty,rescanWanted;
  private DateTime lastSave=DateTime.Now,lastOverflowScan=DateTime.MinValue;
  /// <summary>
  /// During a rescan, building is the Store under construction and during collects every event
  /// seen; both change together under evLk.
  /// </summary>
  private List<Ev> during; private bool rescanning; private Store building;
  private Excludes ex;
  public volatile int eventsSeen;
  private static readonly object saveLk=new object();
  public Indexer(string cachePath){this.cachePath=cachePath;}
  /// <summary>
  /// Drive names lose their trailing backslash, so "C:\" becomes "C:". A drive that throws while
  /// being queried is skipped instead of failing the whole list.
  /// </summary>
  public static List<string> FixedDrives(){var L=new List<string>();
    foreach(var d in DriveInfo.GetDrives()){try{bool w=d.DriveType==DriveType.Fixed||(IncludeRemovable&&d.DriveType==DriveType.Removable)||(IncludeNetwork&&d.DriveType==DriveType.Network);if(w&&d.IsReady)L.Add(d.Name.TrimEnd('\\'));}catch{}}
    return L;}
  public int bootDelaySec;
  List<string> Roots()=>rootsFn!=null?rootsFn():FixedDrives();
  private readonly Dictionary<string,FileSystemWatcher> watchMap=new Dictionary<string,FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
  private DateTime lastDriveCheck=DateTime.Now;
  private volatile bool driveBusy;
  /// <summary>
  /// Runs only with automatic roots (rootsFn null) and never during a scan. The keys of watchMap
  /// stand for the drives already indexed, so comparing them with the current list finds added and
  /// removed drives. The work runs on its own thread, and driveBusy keeps a second check and
  /// compaction out until it finishes.
  /// </summary>
  void CheckDrives(){
    if(driveBusy||scanning||store==null||rootsFn!=null)return;
    var now=Roots();
    var have=new HashSet<string>(watchMap.Keys,StringComparer.OrdinalIgnoreCase);
    var added=now.FindAll(r=>!have.Contains(r));
    var removed=new List<string>(); foreach(var r in have)if(!now.Contains(r))removed.Add(r);
    if(added.Count==0&&removed.Count==0)return;
    driveBusy=true;
    var th=new Thread(()=>{try{
      foreach(var r in removed){ FileSystemWatcher wv;
        if(watchMap.TryGetValue(r,out wv)){try{wv.EnableRaisingEvents=false;wv.Dispose();}catch{} watchMap.Remove(r);}
        lock(evLk){var st=store;lock(st.lk){int k=FindRoot(st,r);if(k>=0){st.MarkDeleted(k);st.Propagate();}}}
        log("드라이브 빠짐: "+r);}
      foreach(var r in added){
        phase=r+" 드라이브 목록 만드는 중";
        // A new drive is scanned at low priority into its own small Store, so the live store is
        // locked only for the short Append. Any stale root with the same name is marked deleted
        // first so it is not listed twice.
        var driveStore=new Store(1<<14,1<<18);
        var sc=new Scanner(driveStore,ex??new Excludes(null));sc.lowPriority=true;
        int ri=sc.AddRoot(r);sc.Run(new List<KeyValuePair<int,string>>{new KeyValuePair<int,string>(ri,r)},4);
        lock(evLk){var st=store;lock(st.lk){int k=FindRoot(st,r);if(k>=0){st.MarkDeleted(k);st.Propagate();}st.Append(driveStore);}}
        StartWatch(new List<string>{r});
        log("드라이브 더함: "+r+" "+driveStore.count.ToString("N0")+"개");}
      phase="실시간 감시 중";}catch(Exception e){log("드라이브 바뀜 처리 실패: "+e.Message);}finally{driveBusy=false;}});th.IsBackground=true;th.Start();
  }
  /// <summary>
  /// Compares names case-insensitively without trailing backslashes and skips roots with flag bit 2
  /// set, so a drive that was removed and then added back matches its current root.
  /// </summary>
  static int FindRoot(Store st,string r){foreach(int x in st.roots)if((st.fl[x]&2)==0&&string.Equals(Encoding.UTF8.GetString(st.nb,st.off[x],st.len[x]).TrimEnd('\\'),r.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))return x;return -1;}
  void MaybeCompact(){
    var st=store; if(st==null||scanning||driveBusy)return;
    // Compacts once deleted entries reach the larger of 20,000 and one thirtieth of the store. At
    // 3,000,000 entries that is 100,000; at 300,000 entries the 20,000 floor applies.
    if(st.delCount<Math.Max(20000,st.count/30))return;
    var sw=Stopwatch.StartNew();
    // The compacted copy replaces store while evLk is still held, so EvLoop cannot apply an event
    // to the old store after the swap.
    Store ns;lock(evLk){lock(st.lk){st.Propagate();ns=st.Compacted();}store=ns;}
    log("지운 기록 정리: "+st.count.ToString("N0")+" → "+store.count.ToString("N0")+"개, "+sw.ElapsedMilliseconds+"ms");
    Mem.Trim(true);
  }
  public void Start()
  {
    new Thread(Boot){IsBackground=true,Name="찾아줌-색인"}.Start();
    new Thread(EvLoop){IsBackground=true,Name="찾아줌-감시"}.Start();
    tick=new Timer(Tick,null,700,700);
  }
  /// <summary>
  /// Makes the cached store visible and sets ready before any scanning, so searches work at once on
  /// the saved list. Cached roots missing from the current root list are marked deleted first.
  /// </summary>
  private void Boot()
  {
    var roots=Roots();
    ex=new Excludes(excludesFn!=null?excludesFn():null);
    Store st=null;
    try{ if(File.Exists(cachePath)){ phase="저장된 목록 불러오는 중";
      var sw=Stopwatch.StartNew(); List<string> savedRoots;
      st=Cache.Load(cachePath,out savedRoots); if(st!=null)log("저장된 목록 "+st.count.ToString("N0")+"개 "+sw.ElapsedMilliseconds+"ms"); } }
    catch(Exception e){log("저장된 목록 읽기 실패: "+e.Message);st=null;}
    if(st!=null){foreach(int r in st.roots.ToArray()){string rp=Encoding.UTF8.GetString(st.nb,st.off[r],st.len[r]).TrimEnd('\\');
        bool have=roots.Exists(x=>string.Equals(x,rp,StringComparison.OrdinalIgnoreCase));
        if(!have)st.MarkDeleted(r);}st.Propagate();store=st;ready=true;}
    StartWatch(roots);
    if(st!=null&&bootDelaySec>0){phase="켜자마자라 "+bootDelaySec+"초 뒤에 바뀐 것 확인";Thread.Sleep(bootDelaySec*1000);}
    // With no cache, the rescan builds directly into the visible store; otherwise it checks for
    // changes in the background.
    Rescan(Roots(),st==null);
  }
  public void RequestRescan(){rescanWanted=true;}
  /// <summary>
  /// Builds a whole new Store and then swaps it in. Thread count is half the processor count, kept
  /// between 4 and 12: 16 processors give 8, 4 give 4, 32 give 12.
  /// </summary>
  private void Rescan(List<string> roots,bool live){
    var sw=Stopwatch.StartNew();
    var st=new Store(1<<20,1<<25);
    ex=new Excludes(excludesFn!=null?excludesFn():null);
    // From here on, EvLoop records every event in during. Replaying these events after the scan
    // brings the new store up to date with changes that happened while it was being built.
    lock(evLk){rescanning=true;during=new List<Ev>();building=st;if(live)store=st;}
    if(live)ready=true;
    var sc=new Scanner(st,ex);sc.lowPriority=!live;curScan=sc;scanning=true;phase=live?"처음 한 번 파일 목록 만드는 중":"바뀐 것 확인 중";
    var list=new List<KeyValuePair<int,string>>();
    foreach(string r in roots)list.Add(new KeyValuePair<int,string>(sc.AddRoot(r),r));
    sc.Run(list,Math.Max(4,Math.Min(12,Environment.ProcessorCount/2)));
    lock(evLk){ store=st;
      lock(st.lk){ foreach(var e in during){try{Apply(st,e);}catch{}}
                   st.Propagate(); st.Trim(); }
      during=null;rescanning=false;building=null; }
    scanning=false;curScan=null;lastScanDone=DateTime.Now;
    log("훑기 끝: "+st.count.ToString("N0")+"개, 폴더 "+sc.dirs.ToString("N0")+"개, "+sw.Elapsed.TotalSeconds.ToString("0.0")+"초");
    phase="실시간 감시 중"; SaveNow(roots);st.Noise(); Mem.Trim(true);
  }
  /// <summary>
  /// saveLk is static, so no two saves ever overlap. Nothing is saved during a scan, and a null
  /// roots argument saves the current root list.
  /// </summary>
  public void SaveNow(List<string> roots)
  {
    Store st;
    lock(saveLk)
    {
      st=store; if(st==null||scanning)return;
      // An IOException is retried after waits of 400, 800 and 1200 ms. A fourth failure is logged
      // and left for a later save. Any other exception gives up at once.
      for(int attempt=1;;attempt++){
        try{Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
          Cache.Save(st,cachePath,roots ?? (rootsFn!=null? rootsFn(): FixedDrives())); dirty=false;lastSave=DateTime.Now;return;}
        catch(IOException e){if(attempt>=4){log("목록 저장 실패(다음에 다시): "+e.Message);return;}Thread.Sleep(400*attempt);}
        catch(Exception e){log("목록 저장 실패: "+e.Message);return;}
      }
    }
  }
  private void Tick(object o)
  {
    try{
      var st=store; if(st==null)return;
      // Either a new store object or a changed version counts as a change. It marks the store
      // dirty for saving, and Changed fires on the timer thread.
      if(!ReferenceEquals(st,lastStore)||st.version!=lastVer){lastStore=st;lastVer=st.version;dirty=true;var h=Changed; if(h!=null)h();}
      if(dirty&&!scanning&&(DateTime.Now-lastSave).TotalMinutes>10)SaveNow(null);
      // A requested rescan waits for the first one, which Boot starts after its delay.
      if(rescanWanted&&!scanning&&!driveBusy&&lastScanDone!=default(DateTime)){rescanWanted=false;new Thread(delegate(){try{Rescan(Roots(),false);}catch(Exception e){log("다시 훑기 실패: "+e.Message);}}){IsBackground=true}.Start();}
      // Drive checks and compaction run every 4 seconds. Both return early while a scan or a drive
      // change is in progress.
      if((DateTime.Now-lastDriveCheck).TotalSeconds>=4){lastDriveCheck=DateTime.Now;CheckDrives();MaybeCompact();}
    }catch{}
  }
  private void StartWatch(List<string> roots)
  {
    foreach(string root in roots)try{
      var w=new FileSystemWatcher(root.EndsWith("\\")?root:root+Path.DirectorySeparatorChar);
      w.IncludeSubdirectories=true;w.InternalBufferSize=65536;
      w.NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size|NotifyFilters.LastWrite;
      w.Created+=delegate(object s,FileSystemEventArgs e){Push(1,e.FullPath,null);};
      w.Deleted+=delegate(object s,FileSystemEventArgs e){Push(2,e.FullPath,null);};
      w.Changed+=delegate(object s,FileSystemEventArgs e){Push(3,e.FullPath,null);};
      w.Renamed+=delegate(object s,RenamedEventArgs e){Push(4,e.OldFullPath,e.FullPath);};
      w.Error+=delegate(object s,ErrorEventArgs e){log("감시 넘침: "+e.GetException().Message);
        // A watcher error asks for a rescan at most once every 15 minutes.
        if((DateTime.Now-lastOverflowScan).TotalMinutes>15){lastOverflowScan=DateTime.Now;rescanWanted=true;}};
      w.EnableRaisingEvents=true;watchers.Add(w);watchMap[root.TrimEnd('\\')]=w;
    }catch(Exception e){log("감시 시작 실패 "+root+": "+e.Message);watchMap[root.TrimEnd('\\')]=null;}
  }
  class Ev{public int kind;public string path,path2;}
  /// <summary>
  /// Runs on watcher threads, so it only filters and queues. The kinds are 1 created, 2 deleted, 3
  /// changed and 4 renamed, with path2 holding the new name.
  /// </summary>
  private void Push(int kind,string path,string path2)
  {
    if(path==null)return;
    // An excluded path is dropped unless it is a rename whose new name is not excluded, so
    // something moved out of an excluded folder still gets indexed.
    var x=ex; if(x!=null&&(x.SkipEvent(path))){ if(path2==null||x.SkipEvent(path2))return; }
    // Events inside the cache folder are ignored, so saving the cache does not feed back into the
    // index.
    if(path.StartsWith(Path.GetDirectoryName(cachePath)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return;
    var e=new Ev();e.kind=kind;e.path=path;e.path2=path2;
    // Past 200,000 queued events, the backlog is thrown away and a full rescan is requested
    // instead.
    lock(evq){if(evq.Count>200000){evq.Clear();rescanWanted=true;}evq.Enqueue(e);}
    evSig.Set();
  }
  /// <summary>
  /// Waits for a signal or 500 ms, then sleeps 150 ms more so a burst of events is handled as one
  /// batch of at most 20,000. If events remain, the loop signals itself so the next pass starts
  /// without waiting.
  /// </summary>
  private void EvLoop()
  {
    var batch=new List<Ev>(); var dedup=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    while(true)
    {
      evSig.WaitOne(500);
      Thread.Sleep(150);
      batch.Clear();dedup.Clear();
      lock(evq){ while(evq.Count>0&&batch.Count<20000)batch.Add(evq.Dequeue()); }
      if(batch.Count==0)continue;
      if(evq.Count>0)evSig.Set();
      foreach(var e in batch)
      {
        // Only change events are deduplicated per batch. Creates, deletes and renames are always
        // applied in order.
        if(e.kind==3&&!dedup.Add(e.path))continue;
        Interlocked.Increment(ref eventsSeen);
        try{
          lock(evLk){
            var st=store;
            // Events are never applied to a store still being built; they reach it only through
            // the during list. In background mode an event goes both to the current store and into
            // during.
            if(st!=null&&!ReferenceEquals(st,building))
              lock(st.lk)Apply(st,e);
            if(rescanning&&during!=null)during.Add(e);
          }
        }catch(Exception ex){log("변경 반영 실패 "+e.path+": "+ex.Message);}
      }
      lock(evLk){
        var st=store;
        if(st!=null && st.needProp)
          lock(st.lk){st.Propagate();}
      }
    }
  }
  /// <summary>
  /// Returns -1 for a null store, an empty path, or any failure while walking the tree.
  /// </summary>
  public int Find(Store st,string path)
  {
    if(st==null||string.IsNullOrEmpty(path))return -1;
    lock(st.lk){try{return Resolve(st,path);}catch{return -1;}}
  }
  private List<int> Kids(Store s,int p){
    if(!ReferenceEquals(kidsStore,s)){kids=new Dictionary<int,List<int>>();kidsStore=s;}
    List<int> c;if(kids.TryGetValue(p,out c))return c;
    if(kids.Count>3000)kids.Clear();
    // Children are found by scanning forward from p, so a child's index must be higher than its
    // parent's. The cache is cleared once it holds more than 3000 parents.
    c=new List<int>();for(int i=p+1;i<s.count;i++)if(s.par[i]==p)c.Add(i);kids[p]=c;return c;}
  private bool NameEq(Store s,int i,byte[] key){return s.len[i]==key.Length&&Search.EqFold(s.nb,s.off[i],key.Length,key);}
  private static byte[] KeyOf(string name){return Encoding.UTF8.GetBytes(Search.AsciiLower(Batch.Nfc(name)));}
  /// <summary>
  /// For root "C:" and path "C:\Users\a\", the trailing backslash is trimmed and rest becomes
  /// "Users\a". The walk then goes C: → Users → a, matching names made by KeyOf. A missing segment
  /// gives -1.
  /// </summary>
  private int Resolve(Store s,string path)
  {
    path=path.TrimEnd('\\');
    int cur=-1;string rest=null;
    foreach(int r in s.roots)if((s.fl[r]&2)==0){
      string rp=Encoding.UTF8.GetString(s.nb,s.off[r],s.len[r]).TrimEnd('\\',Path.DirectorySeparatorChar);
      if(path.Length==rp.Length&&string.Equals(path,rp,StringComparison.OrdinalIgnoreCase)){return r;}
      // Requiring a backslash (or the platform separator) right after the prefix keeps root
      // "D:\Data" from matching "D:\Database".
      if(path.Length>rp.Length&&(path[rp.Length]=='\\'||path[rp.Length]==Path.DirectorySeparatorChar)
        &&path.StartsWith(rp,StringComparison.OrdinalIgnoreCase)){cur=r;rest=path.Substring(rp.Length+1);break;}}
    if(cur<0)return-1;
    foreach(string seg in rest.Split('\\',Path.DirectorySeparatorChar))
    {
      if(seg.Length==0)continue;
      var key=KeyOf(seg);int nxt=-1;
      foreach(int i in Kids(s,cur))if((s.fl[i]&2)==0&&NameEq(s,i,key)){nxt=i;break;}
      if(nxt<0)return-1;cur=nxt;
    }
    return cur;
  }
  /// <summary>
  /// Adds missing parent folders from the top down. The recursion stops at a root, an empty parent
  /// or depth 64, and returns -1 if any step fails.
  /// </summary>
  private int EnsureDir(Store s,string dir,int depth)
  {
    int i=Resolve(s,dir);if(i>=0)return i;
    if(depth>64)return-1;
    string par=Path.GetDirectoryName(dir);if(string.IsNullOrEmpty(par)||par==dir)return-1;
    int pi=EnsureDir(s,par,depth+1);if(pi<0)return-1;
    return AddPath(s,pi,dir);
  }
  /// <summary>
  /// Returns -1 if the path cannot be read or is an excluded folder. The flags are 1 for a folder,
  /// 4 hidden, 8 system, and 16 for a reparse point whose r0 has bit 0x20000000 set. Folders get
  /// size -1.
  /// </summary>
  private int AddPath(Store s,int p,string path)
  {
    Nat.FIND_DATA fd;if(!Nat.Stat(path,out fd))return-1;
    bool dir=(fd.attr&16)!=0;
    bool reparse=(fd.attr&1024)!=0&&((fd.r0&0x20000000)!=0);
    string name=Path.GetFileName(path);
    string parDir=Path.GetDirectoryName(path)??"";
    if(dir&&ex!=null){if(ex.Skip(parDir.TrimEnd('\\'),name))return-1;}
    byte fl=0;if(dir)fl|=1;if((fd.attr&2)!=0)fl|=4;if((fd.attr&4)!=0)fl|=8;if(reparse)fl|=16;
    var b=new Batch();b.Add(name,dir?-1:((long)fd.sizeHigh<<32|fd.sizeLow),Nat.Unix(fd.wtime),fl);
    int idx=s.AddBatch(p,b);
    // A cached child list for p gets the new index too; otherwise Resolve would miss the entry.
    List<int> kc; if(ReferenceEquals(kidsStore,s)&&kids.TryGetValue(p,out kc)){kc.Add(idx);}
    // A new folder that is not such a reparse point is scanned at once, so its existing contents
    // are indexed along with it.
    if(dir && !reparse){
      var sc=new Scanner(s,ex??new Excludes(null)); sc.RunInline(idx,path);}
    return idx;
  }
  /// <summary>
  /// Roots are never refreshed. The entry is marked deleted only when Stat fails and the existence
  /// check finds the path gone; if that check throws, the entry is kept. Bumping version lets the
  /// timer see the change.
  /// </summary>
  private void Refresh(Store s,int i,string path)
  {
    if(s.par[i]<0)return;
    Nat.FIND_DATA fd;
    if(!Nat.Stat(path,out fd)){
      bool exists;try{exists=File.Exists(path)||Directory.Exists(path);}catch{exists=true;}
      if(!exists)s.MarkDeleted(i);
      return;}
    if((s.fl[i]&1)==0)s.size[i]=(long)fd.sizeHigh<<32|fd.sizeLow;
    s.time[i]=Nat.Unix(fd.wtime);
    s.version++;
  }
  /// <summary>
  /// Refreshes an existing entry. Otherwise it creates any missing parents and adds the entry, and
  /// does nothing if the path has already vanished. Off Windows, where a case-only rename arrives
  /// as a create and a delete, an existing entry takes the event's letter case, and a delete event
  /// (in Apply) marks only an entry of exactly its name.
  /// </summary>
  private void Upsert(Store s,string path)
  {
    int i=Resolve(s,path);if(i>=0){if(Path.DirectorySeparatorChar!='\\'&&Store.Name(s.Snapshot(),i)!=Path.GetFileName(path))s.Rename(i,Path.GetFileName(path));Refresh(s,i,path);return;}
    Nat.FIND_DATA fd;if(!Nat.Stat(path,out fd))return;
    var parDir=Path.GetDirectoryName(path.TrimEnd('\\'));
    if(string.IsNullOrEmpty(parDir))return;
    int pi=EnsureDir(s,parDir,0);if(pi<0)return;
    AddPath(s,pi,path);
  }
  private void Apply(Store s,Ev e)
  {
    var x=ex;
    switch(e.kind)
    {
      case 1:
        if(x==null||!x.SkipEvent(e.path))Upsert(s,e.path);
        break;
      case 2:{int i=Resolve(s,e.path);if(i>=0&&s.par[i]>=0&&(Path.DirectorySeparatorChar=='\\'||Store.Name(s.Snapshot(),i)==Path.GetFileName(e.path)))s.MarkDeleted(i);break;}
      case 3:{int i=Resolve(s,e.path);if(i>=0&&(s.fl[i]&1)==0)Refresh(s,i,e.path);break;}
      case 4:
      {
        int i=Resolve(s,e.path);
        bool sameDir=string.Equals(Path.GetDirectoryName(e.path),Path.GetDirectoryName(e.path2),StringComparison.OrdinalIgnoreCase);
        bool gone=x!=null&&x.SkipEvent(e.path2);
        // A rename within the same folder keeps the index and changes only the name. A move to
        // another folder, or an unknown old path, becomes a delete plus an add. An excluded new
        // name only deletes.
        if(i>=0&&sameDir&&!gone)
        {
          s.Rename(i,Path.GetFileName(e.path2));
          Refresh(s,i,e.path2);
        }
        else
        {
          if(i>=0&&s.par[i]>=0)s.MarkDeleted(i);
          if(!gone)Upsert(s,e.path2);
        }
        break;
      }
    }
  }
  /// <summary>
  /// Disables the watchers and the timer and asks the running scan to cancel.
  /// </summary>
  public void Stop()
  {
    var t=tick;if(t!=null)t.Dispose();
    foreach(var w in watchers){try{w.EnableRaisingEvents=false;w.Dispose();}catch{}}
    var c=curScan;if(c!=null)c.cancel=true;
  }
}
}
