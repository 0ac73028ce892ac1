/*
 * Saves a Store to disk and loads it back, so searches work right after start. The file holds a
 * header (magic, version, entry count, name bytes), the root list, then the len, fl, par, size
 * and time arrays and last the packed names; offsets are rebuilt on load. Save reads a Snapshot
 * without holding the store's lock, writes path + ".tmp" and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Garrario {
internal static class Cache {
  const int Magic=0x5A43495A,Ver=1;
  public static void Save(Store st,string path,List<string> roots){
    Snap s=st.Snapshot();int c=s.count;long bytes=0;
    // Each entry's offset, length and flags are read once, so a rename meanwhile cannot tear it.
    var o=new int[c];var l=new int[c];var f=new byte[c];
    for(int i=0;i<c;i++){o[i]=s.off[i];l[i]=s.len[i];f[i]=s.fl[i];bytes+=l[i]+Store.Ext(s.nb,o[i],l[i],f[i]);}
    string tmp=path+".tmp";
    using(var fs=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,1<<16))
    using(var w=new BinaryWriter(fs)){
      w.Write(Magic);w.Write(Ver);w.Write(c);w.Write(bytes);
      w.Write(roots.Count);foreach(string r in roots)w.Write(r);w.Flush();
      Put(fs,l,c*4);Put(fs,f,c);Put(fs,s.par,c*4);Put(fs,s.size,c*8L);Put(fs,s.time,c*4);
      for(int i=0;i<c;i++)fs.Write(s.nb,o[i],l[i]+Store.Ext(s.nb,o[i],l[i],f[i]));
    }
    if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
  }
  /// <summary>Null when the file is not a cache of this version or is cut short.</summary>
  public static Store Load(string path,out List<string> roots){
    roots=null;
    try{
    using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1<<16))
    using(var r=new BinaryReader(fs)){
      if(fs.Length<24||r.ReadInt32()!=Magic||r.ReadInt32()!=Ver)return null;
      int c=r.ReadInt32();long bytes=r.ReadInt64();
      if(c<0||bytes<0||bytes>int.MaxValue)return null;
      var rs=new List<string>();for(int n=r.ReadInt32();n>0;n--)rs.Add(r.ReadString());
      var st=new Store(c+c/8+1024,(int)(bytes+bytes/8+65536));
      Get(fs,st.len,c*4);Get(fs,st.fl,c);Get(fs,st.par,c*4);Get(fs,st.size,c*8L);Get(fs,st.time,c*4);
      Get(fs,st.nb,bytes);
      int at=0;
      for(int i=0;i<c;i++){st.off[i]=at;at+=st.len[i]+Store.Ext(st.nb,at,st.len[i],st.fl[i]);
        if(st.par[i]<0)st.roots.Add(i);if((st.fl[i]&2)!=0)st.delCount++;}
      st.used=(int)bytes;st.count=c;roots=rs;return st;
    }
    }catch(EndOfStreamException){return null;}
  }
  static void Put(Stream fs,Array a,long n){var buf=new byte[1<<20];
    for(long o=0;o<n;o+=buf.Length){int k=(int)Math.Min(buf.Length,n-o);Buffer.BlockCopy(a,(int)o,buf,0,k);fs.Write(buf,0,k);}}
  static void Get(Stream fs,Array a,long n){var buf=new byte[1<<20];
    for(long o=0;o<n;){int k=fs.Read(buf,0,(int)Math.Min(buf.Length,n-o));if(k<=0)throw new EndOfStreamException();Buffer.BlockCopy(buf,0,a,(int)o,k);o+=k;}}
}
}
