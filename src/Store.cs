/*
 * The file index. A Store keeps one entry per file or folder in parallel arrays: the name as an
 * NFC UTF-8 byte range in the shared buffer nb, flags (1 folder, 2 deleted, 4 hidden, 8 system,
 * 16 reparse point not descended into, 32 on-disk name differs from NFC), parent, size (-1 for
 * folders) and write time in Unix seconds. Every entry comes after its parent; roots have parent
 * -1. Writers hold lk. Arrays only grow by being replaced and entries are only appended, so a Snap
 * that copies the references under lk stays valid without any lock. A Batch collects the children
 * of one folder and does the text work outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Garrario {
internal sealed class Store {
  public readonly object lk=new object();
  public volatile int count;
  public int version,delCount;
  public volatile bool needProp;
  public List<int> roots=new List<int>();
  public byte[] nb; public int[] off,len; public byte[] fl; public int[] par; public long[] size; public uint[] time;
  public static Action<string> Diag;
  internal int used;               // bytes of nb in use
  byte[] pair;                     // the nb current when off and len were last replaced
  int propFrom;                    // lowest entry marked deleted since the last Propagate
  sealed class NoiseSet{public HashSet<int> set;public int at;}
  volatile NoiseSet noise;
  static readonly byte[] noiseName=Encoding.UTF8.GetBytes("appdata");
  public Store(int entryCapacity,int nameByteCapacity){
    int n=Math.Max(16,entryCapacity);
    pair=nb=new byte[Math.Max(256,nameByteCapacity)];off=new int[n];len=new int[n];fl=new byte[n];par=new int[n];size=new long[n];time=new uint[n];
  }
  static void D(string m){var d=Diag;if(d!=null)try{d(m);}catch{}}
  /// <summary>Grows by replacing arrays, never touching one an older Snap holds.</summary>
  void Grow(int n,int bytes){
    if(bytes>nb.Length)Array.Resize(ref nb,Math.Max(bytes,nb.Length+nb.Length/2));
    if(n>off.Length){int c=Math.Max(n,off.Length+off.Length/2);
      Array.Resize(ref off,c);Array.Resize(ref len,c);Array.Resize(ref fl,c);Array.Resize(ref par,c);Array.Resize(ref size,c);Array.Resize(ref time,c);pair=nb;}
  }
  public Snap Snapshot(){lock(lk)return new Snap{st=this,count=count,version=version,nb=nb,off=off,len=len,fl=fl,par=par,size=size,time=time};}
  /// <summary>Appends b's entries as children of parent (-1 for a root); returns the first index.</summary>
  public int AddBatch(int parent,Batch b){
    lock(lk){
      int c=count,n=b.n;Grow(c+n,used+b.used);
      Buffer.BlockCopy(b.nb,0,nb,used,b.used);
      for(int k=0;k<n;k++){int i=c+k;off[i]=used+b.o[k];len[i]=b.ln[k];fl[i]=b.f[k];par[i]=parent;size[i]=b.sz[k];time[i]=b.tm[k];}
      used+=b.used;version++;count=c+n;return c;
    }
  }
  public void MarkDeleted(int i){
    if((fl[i]&2)==0){fl[i]|=2;delCount++;}
    if((fl[i]&1)!=0){needProp=true;if(i<propFrom)propFrom=i;}
    version++;
  }
  /// <summary>One forward pass: parents come first, so a deleted folder's whole subtree follows it.</summary>
  public void Propagate(){
    int c=count,n=0;
    for(int i=propFrom+1;i<c;i++){int p=par[i];if(p>=0&&(fl[i]&2)==0&&(fl[p]&2)!=0){fl[i]|=2;n++;}}
    propFrom=int.MaxValue-1;needProp=false;
    if(n>0){delCount+=n;version++;}
  }
  /// <summary>Extra bytes after an entry's NFC name: a 2-byte length and the on-disk name when flag 32 is set.</summary>
  internal static int Ext(byte[] nb,int o,int l,byte f){
    if((f&32)==0)return 0;int p=o+l;
    return p+2<=nb.Length?Math.Min(2+(nb[p]|nb[p+1]<<8),nb.Length-p):0;
  }
  /// <summary>A new Store of the entries without flag 2, in the same order, with names packed.</summary>
  public Store Compacted(){
    int c=count,live=c-delCount;var ns=new Store(live+live/8+64,Math.Max(256,used));var map=new int[c];int j=0;
    for(int i=0;i<c;i++){
      int p=par[i];
      if((fl[i]&2)!=0||(p>=0&&map[p]<0)){map[i]=-1;continue;}
      int l=len[i],t=l+Ext(nb,off[i],l,fl[i]);ns.Grow(j+1,ns.used+t);
      Buffer.BlockCopy(nb,off[i],ns.nb,ns.used,t);
      ns.off[j]=ns.used;ns.len[j]=l;ns.used+=t;ns.fl[j]=fl[i];ns.par[j]=p<0?-1:map[p];ns.size[j]=size[i];ns.time[j]=time[i];
      if(p<0)ns.roots.Add(j);map[i]=j++;
    }
    ns.count=j;return ns;
  }
  /// <summary>Adds all of other's entries after this store's, its roots becoming roots here.</summary>
  public void Append(Store other){
    Snap o=other.Snapshot();int c=count,n=o.count,b=used;
    Grow(c+n,used+other.used);
    Buffer.BlockCopy(o.nb,0,nb,b,other.used);
    for(int k=0;k<n;k++){int i=c+k,p=o.par[k];off[i]=o.off[k]+b;len[i]=o.len[k];fl[i]=o.fl[k];par[i]=p<0?-1:p+c;size[i]=o.size[k];time[i]=o.time[k];if(p<0)roots.Add(i);}
    used+=other.used;delCount+=other.delCount;propFrom=Math.Min(propFrom,c);version++;count=c+n;
  }
  /// <summary>
  /// Writes the new name after the used bytes and points the entry at it. Room for the longer of
  /// the old and new name is kept, so a reader pairing the new offset with the old length stays in
  /// range. If nb was replaced since off and len were, those are replaced too, so an older Snap never
  /// sees an offset past the end of its own nb.
  /// </summary>
  public void Rename(int i,string newName){
    var b=new Batch();b.Add(newName,0,0,0);
    Grow(0,used+Math.Max(b.used,len[i]));
    if(nb!=pair){off=(int[])off.Clone();len=(int[])len.Clone();pair=nb;}
    Buffer.BlockCopy(b.nb,0,nb,used,b.used);
    off[i]=used;len[i]=b.ln[0];fl[i]=(byte)(fl[i]&~32|b.f[0]&32);used+=b.used;
    noise=null;version++;
  }
  /// <summary>Releases the slack of a store built with room for a whole drive.</summary>
  public void Trim(){
    int c=count,n=c+c/8+1024,bytes=used+used/8+65536;
    if(nb.Length>bytes+bytes/4)Array.Resize(ref nb,bytes);
    if(off.Length>n+n/4){Array.Resize(ref off,n);Array.Resize(ref len,n);Array.Resize(ref fl,n);Array.Resize(ref par,n);Array.Resize(ref size,n);Array.Resize(ref time,n);pair=nb;}
  }
  /// <summary>
  /// Indexes of folders named AppData, whose contents rank below the user's own files. Built once,
  /// then extended over entries added since; a published set is never changed.
  /// </summary>
  public HashSet<int> Noise(){
    var ns=noise;int c=count;
    if(ns!=null&&ns.at==c)return ns.set;
    var s=Snapshot();int from=ns!=null&&ns.at<=s.count?ns.at:0;
    var set=from>0?new HashSet<int>(ns.set):new HashSet<int>();
    for(int i=from;i<s.count;i++)if((s.fl[i]&1)!=0&&s.par[i]>=0&&s.len[i]==noiseName.Length&&Search.EqFold(s.nb,s.off[i],noiseName.Length,noiseName))set.Add(i);
    noise=new NoiseSet{set=set,at=s.count};return set;
  }
  public static bool IsNoise(Snap s,int i,HashSet<int> noise){
    if(noise==null||noise.Count==0)return false;
    for(int n=0;i>=0&&n<256;n++){if(noise.Contains(i))return true;i=s.par[i];}
    return false;
  }
  /// <summary>The on-disk name; for a root, the root path as given.</summary>
  public static string Name(Snap s,int i){
    int o=s.off[i],l=s.len[i];
    if(o<0||o+l>s.nb.Length){D("이름 범위 틀림 "+i);return "";}
    int x=Ext(s.nb,o,l,s.fl[i]);
    return x>2?Encoding.UTF8.GetString(s.nb,o+l+2,x-2):Encoding.UTF8.GetString(s.nb,o,l);
  }
  public static string DirOf(Snap s,int i)=>s.par[i]>=0?FullPath(s,s.par[i]):"";
  /// <summary>Root path, then each name down to i, joined by single backslashes on every platform
  /// (none after a root that already ends in the platform separator, such as "/").</summary>
  public static string FullPath(Snap s,int i){
    var chain=new List<int>();
    for(int k=i;k>=0;k=s.par[k]){chain.Add(k);if(s.par[k]>=k){D("부모가 뒤에 있음 "+k);break;}}
    var sb=new StringBuilder();
    for(int k=chain.Count-1;k>=0;k--){if(sb.Length>0&&sb[sb.Length-1]!='\\'&&sb[sb.Length-1]!=System.IO.Path.DirectorySeparatorChar)sb.Append('\\');sb.Append(Name(s,chain[k]));}
    return sb.ToString();
  }
}
internal sealed class Snap {
  public Store st; public int count,version;
  public byte[] nb; public int[] off,len; public byte[] fl; public int[] par; public long[] size; public uint[] time;
}
internal sealed class Batch {
  internal byte[] nb=new byte[256]; internal int used,n;
  internal int[] o=new int[8],ln=new int[8]; internal byte[] f=new byte[8]; internal long[] sz=new long[8]; internal uint[] tm=new uint[8];
  /// <summary>Stores the NFC name, and after it the on-disk name when the two differ (flag 32).</summary>
  public void Add(string name,long size,uint time,byte fl){
    string c=Nfc(name);int l=Encoding.UTF8.GetMaxByteCount(c.Length+name.Length)+2;
    if(used+l>nb.Length)Array.Resize(ref nb,Math.Max(used+l,nb.Length*2));
    if(n==o.Length){int m=n*2;Array.Resize(ref o,m);Array.Resize(ref ln,m);Array.Resize(ref f,m);Array.Resize(ref sz,m);Array.Resize(ref tm,m);}
    o[n]=used;ln[n]=Encoding.UTF8.GetBytes(c,0,c.Length,nb,used);used+=ln[n];fl&=0xDF;
    if(!ReferenceEquals(c,name)&&c!=name){int k=Encoding.UTF8.GetBytes(name,0,name.Length,nb,used+2);nb[used]=(byte)k;nb[used+1]=(byte)(k>>8);used+=k+2;fl|=32;}
    f[n]=fl;sz[n]=size;tm[n]=time;n++;
  }
  /// <summary>Unicode NFC; pure ASCII and already-normal text come back as they are, invalid text too.</summary>
  public static string Nfc(string s){
    if(s==null)return "";
    foreach(char ch in s)if(ch>=0x80)try{return s.IsNormalized()?s:s.Normalize();}catch(ArgumentException){return s;}
    return s;
  }
}
}
