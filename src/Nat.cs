/*
 * Native helpers. Stat reads one path's attributes, reparse tag, size and write time, through
 * FindFirstFileW on Windows and FileSystemInfo where kernel32 is missing (Mono). Unix turns a UTC
 * FILETIME into Unix seconds, the one time scale of the index; Now is the current time on it.
 * Mem gives memory back after large arrays are dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;

namespace Garrario {
internal static class Nat {
  /// <summary>WIN32_FIND_DATAW, 592 bytes: FILETIMEs as long with Pack 4, the short name as padding.</summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode,Pack=4)]
  internal struct FIND_DATA {
    public uint attr; long ctime,atime; public long wtime; public uint sizeHigh,sizeLow,r0; uint r1;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] public string name;
    long alt0,alt1,alt2; int alt3;
  }
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern IntPtr FindFirstFileW(string p,out FIND_DATA fd);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] internal static extern IntPtr FindFirstFileExW(string p,int level,out FIND_DATA fd,int op,IntPtr f,int flags);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] internal static extern bool FindNextFileW(IntPtr h,out FIND_DATA fd);
  [DllImport("kernel32.dll")] internal static extern bool FindClose(IntPtr h);
  /// <summary>True while the Win32 calls are usable; off on Mono or once an entry point is missing.</summary>
  internal static volatile bool win=Path.DirectorySeparatorChar=='\\';
  /// <summary>Paths of 260 characters or more need the \\?\ prefix (not for UNC paths).</summary>
  internal static string Long(string p)=>p.Length>=240&&!p.StartsWith("\\\\")?"\\\\?\\"+p:p;
  public static bool Stat(string path,out FIND_DATA fd){
    fd=default(FIND_DATA);
    if(win)try{IntPtr h=FindFirstFileW(Long(path),out fd);if(h==(IntPtr)(-1))return false;FindClose(h);return true;}
      catch(DllNotFoundException){win=false;}catch(EntryPointNotFoundException){win=false;}
    try{
      FileSystemInfo fi=new FileInfo(path);if(!fi.Exists){fi=new DirectoryInfo(path);if(!fi.Exists)return false;}
      var a=fi.Attributes;fd.attr=(uint)a;fd.wtime=fi.LastWriteTimeUtc.ToFileTimeUtc();
      if(fi is FileInfo){long n=((FileInfo)fi).Length;fd.sizeHigh=(uint)(n>>32);fd.sizeLow=(uint)n;}
      // A symlink stands in as a name-surrogate reparse point, so folder links are not descended into.
      if((a&FileAttributes.ReparsePoint)!=0)fd.r0=0xA000000C;
      return true;
    }catch{return false;}
  }
  public static uint Unix(long ft){long s=(ft-116444736000000000L)/TimeSpan.TicksPerSecond;return s<0?0u:s>uint.MaxValue?uint.MaxValue:(uint)s;}
  public static uint Now()=>Unix(DateTime.UtcNow.ToFileTimeUtc());
}
internal static class Mem {
  [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr h,IntPtr min,IntPtr max);
  /// <summary>hard also compacts the large object heap once. The working set is trimmed on Windows only.</summary>
  public static void Trim(bool hard){
    if(hard)GCSettings.LargeObjectHeapCompactionMode=GCLargeObjectHeapCompactionMode.CompactOnce;
    GC.Collect();GC.WaitForPendingFinalizers();GC.Collect();
    if(Nat.win)try{SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle,(IntPtr)(-1),(IntPtr)(-1));}catch{}
  }
}
}
