/*
 * Walks folders into a Store. Run shares a stack of (entry, path) folders among worker threads;
 * each worker lists one folder, adds its children as one Batch (so a folder is always added before
 * it is scanned) and pushes the child folders that are neither excluded nor reparse points.
 * RunInline does the same for one new folder on the caller's thread. Listing uses
 * FindFirstFileExW on Windows and DirectoryInfo elsewhere. Excludes decides which folders are left
 * out, by bare name anywhere or by full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Garrario {
internal sealed class Scanner {
  readonly Store st; readonly Excludes ex;
  public volatile bool lowPriority,cancel;
  public int dirs;
  static readonly char sep=Path.DirectorySeparatorChar;
  public Scanner(Store st,Excludes ex){this.st=st;this.ex=ex??new Excludes(null);}
  /// <summary>Adds a root entry named exactly root, without scanning it.</summary>
  public int AddRoot(string root){
    var b=new Batch();b.Add(root,-1,0,1);
    lock(st.lk){int i=st.AddBatch(-1,b);st.roots.Add(i);return i;}
  }
  /// <summary>Scans every listed folder with the given number of threads and returns when all are done or cancel is set.</summary>
  public void Run(List<KeyValuePair<int,string>> work,int threads){
    var stack=new Stack<KeyValuePair<int,string>>(work);int busy=0;
    var ts=new Thread[Math.Max(1,threads)];
    for(int t=0;t<ts.Length;t++){ts[t]=new Thread(()=>{
      if(lowPriority)try{Thread.CurrentThread.Priority=ThreadPriority.BelowNormal;}catch{}
      var sub=new List<KeyValuePair<int,string>>();
      while(true){
        KeyValuePair<int,string> w;
        lock(stack){
          while(stack.Count==0&&busy>0&&!cancel)Monitor.Wait(stack,200);
          if(stack.Count==0||cancel){Monitor.PulseAll(stack);return;}
          w=stack.Pop();busy++;
        }
        sub.Clear();Dir(w.Key,w.Value,sub);
        lock(stack){foreach(var s in sub)stack.Push(s);busy--;Monitor.PulseAll(stack);}
      }}){IsBackground=true,Name="찾아줌-훑기"};ts[t].Start();}
    foreach(var t in ts)t.Join();
  }
  /// <summary>Scans the subtree of the already added folder idx on this thread (which may hold st.lk).</summary>
  public void RunInline(int idx,string path){
    var stack=new List<KeyValuePair<int,string>>{new KeyValuePair<int,string>(idx,path)};
    while(stack.Count>0&&!cancel){var w=stack[stack.Count-1];stack.RemoveAt(stack.Count-1);Dir(w.Key,w.Value,stack);}
  }
  /// <summary>Lists one folder, adds its children and queues the child folders to descend into.</summary>
  void Dir(int idx,string path,List<KeyValuePair<int,string>> sub){
    string p=path.TrimEnd(sep);var b=new Batch();var ds=new List<KeyValuePair<int,string>>();
    try{
      if(Nat.win){
        Nat.FIND_DATA fd;IntPtr h=Nat.FindFirstFileExW(Nat.Long(p+sep+"*"),1,out fd,0,IntPtr.Zero,2);
        if(h==(IntPtr)(-1))return;
        try{do{if(fd.name!="."&&fd.name!="..")One(p,fd.name,fd.attr,(fd.attr&1024)!=0&&(fd.r0&0x20000000)!=0,(long)fd.sizeHigh<<32|fd.sizeLow,fd.wtime,b,ds);}
          while(!cancel&&Nat.FindNextFileW(h,out fd));}
        finally{Nat.FindClose(h);}
      }else foreach(var fi in new DirectoryInfo(path).EnumerateFileSystemInfos()){
        try{var a=fi.Attributes;One(p,fi.Name,(uint)a,(a&FileAttributes.ReparsePoint)!=0,fi is FileInfo?((FileInfo)fi).Length:0,fi.LastWriteTimeUtc.ToFileTimeUtc(),b,ds);}catch{}}
    }catch{}
    Interlocked.Increment(ref dirs);
    if(b.n==0)return;
    int first=st.AddBatch(idx,b);
    foreach(var d in ds)sub.Add(new KeyValuePair<int,string>(first+d.Key,d.Value));
  }
  void One(string p,string name,uint attr,bool reparse,long size,long wtime,Batch b,List<KeyValuePair<int,string>> ds){
    bool dir=(attr&16)!=0;
    if(dir&&ex.Skip(p,name))return;
    byte fl=0;if(dir)fl|=1;if((attr&2)!=0)fl|=4;if((attr&4)!=0)fl|=8;if(reparse)fl|=16;
    if(dir&&!reparse)ds.Add(new KeyValuePair<int,string>(b.n,p+sep+name));
    b.Add(name,dir?-1:size,Nat.Unix(wtime),fl);
  }
}
internal sealed class Excludes {
  readonly HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase),paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>One entry per line: a bare name is left out anywhere, a path (with \, / or :) only there.</summary>
  public Excludes(IEnumerable<string> list){
    if(list!=null)foreach(string x in list){string t=N(x??"");if(t.Length==0)continue;
      if(t.IndexOf('\\')>=0||t.IndexOf(':')>=0)paths.Add(t);else names.Add(t);}
  }
  static string N(string s)=>s.Trim().Replace('/','\\').TrimEnd('\\');
  /// <summary>Whether the folder name inside parentDir is left out of a scan.</summary>
  public bool Skip(string parentDir,string name)=>names.Contains(name)||paths.Count>0&&paths.Contains(N(parentDir)+"\\"+name);
  /// <summary>Whether a watcher event's path is an excluded folder or lies inside one.</summary>
  public bool SkipEvent(string path){
    string p=N(path);
    if(names.Count>0)foreach(string s in p.Split('\\'))if(names.Contains(s))return true;
    foreach(string x in paths)if(p.StartsWith(x,StringComparison.OrdinalIgnoreCase)&&(p.Length==x.Length||p[x.Length]=='\\'))return true;
    return false;
  }
}
}
