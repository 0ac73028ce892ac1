/*
 * Holds one query's result set and builds two caches indexed like a snapshot: per-entry subtree
 * byte totals with direct-child counts, and duplicate-file marks. Each Get rebuilds only when the
 * snapshot's store, version or count differs from the last build, under its own lock. The last
 * build sits in a static field shared by all callers.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Garrario {
// ---------- result set ----------
sealed class Result {
    public Snap snap;
    public Query q;
    public int[] idx;
    public long[] key;
    public int count;
    public double ms;
    public bool recent, cut, fuzzy;
    public int[] typeCounts;
}

// How much space each entry occupies, counting its whole subtree, and how many direct children it has.
sealed class FolderStats {
    public long[] size;     // computed subtree bytes
    public int[] kids;
    public int version, count;
    public Store st;
    static FolderStats last;
    static readonly object lk = new object();

    public static FolderStats Get(Snap s) {
        lock (lk) {
            var p = last;
            if (p != null && p.st == s.st && p.version == s.version && p.count == s.count) return p;
            var fs = new FolderStats { st = s.st, version = s.version, count = s.count,
                size = new long[s.count], kids = new int[s.count] };
            // Walking from the last index down finishes a folder's subtree total before it is
            // added to its parent, which holds when every entry comes after its parent.
            for (int i = s.count - 1; i >= 0; i--) {
                if ((s.fl[i] & 2) != 0) continue;
                int parent = s.par[i];
                if (parent >= 0) {
                    fs.kids[parent]++;
                    // A folder passes on its accumulated subtree total, a file its own size, with
                    // negative sizes counted as zero.
                    fs.size[parent] += (s.fl[i] & 1) != 0 ? fs.size[i] : Math.Max(0L, s.size[i]);
                }
            }
            last = fs;
            return fs;
        }
    }

    // Peek only — returns the cached stats if they belong to this store and count.
    public static FolderStats Peek(Snap s) {
        // Reads without the lock and ignores version, so it can return stats built before a change
        // that kept the count.
        var p = last;
        return p != null && p.st == s.st && p.count == s.count ? p : null;
    }
}

// Marks every non-empty file whose name (ASCII case ignored) and size occur two or more times in the index.
sealed class Dupes {
    public bool[] mark;
    public int version, count;
    public Store st;
    static Dupes last;
    static readonly object lk = new object();

    public static Dupes Get(Snap s) {
        lock (lk) {
            var p = last;
            if (p != null && p.st == s.st && p.version == s.version && p.count == s.count) return p;
            var d = new Dupes { st = s.st, version = s.version, count = s.count, mark = new bool[s.count] };
            var seen = new Dictionary<long, int>();
            for (int i = 0; i < s.count; i++) {
                byte fl = s.fl[i];
                if ((fl & 3) != 0 || s.size[i] < 1) continue;   // empty files are universal noise
                long h = 1469598103934665603L;                              // FNV-1a over the lowercased name
                int o = s.off[i], len = s.len[i];
                for (int k = 0; k < len; k++) { byte b = s.nb[o+k]; if (b >= 65 && b <= 90) b += 32; h = (h ^ b) * 1099511628211L; }
                // Mixing the size into the name hash keeps equal names with different sizes under
                // separate keys.
                long key = h ^ (s.size[i] * -7046029254386353131L);
                // On the second match both entries are marked and the slot becomes -1, so a third
                // match marks only itself.
                if (seen.TryGetValue(key, out int first)) { d.mark[i] = true; if (first >= 0) { d.mark[first] = true; seen[key] = -1; } }
                else seen[key] = i;
            }
            last = d;
            return d;
        }
    }
}

}
