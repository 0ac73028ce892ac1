/*
 * Searches an in-memory snapshot of names, stored as UTF-8 byte ranges in one shared buffer, and
 * returns ranked, sorted index lists. Run is the entry point: an empty query goes to Recent;
 * otherwise it loads only the side data the query needs (folder stats, duplicates, recent files,
 * content hits) into a Ctx. It then calls Pass, which runs Match over the index in parallel
 * chunks. When exact matching finds few hits, Run repeats Pass at a looser or fuzzy level. Results
 * are sorted by Key, so a lower score comes first and, within a score, newer entries come first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Garrario
{
    // ---------- query ----------
    // Matching works on UTF-8 byte spans. Text is lowercased on lookup using
    // ASCII-only folding so multibyte characters survive byte-for-byte.
    internal static class Search
    {
        // External hook for full-text search; called once per query.
        // Returns the full set of matching file indices, or null if content search is unavailable.
        public static Func<Snap, Query, Func<bool>, HashSet<int>> ContentLookup;

        // External hook returning recently read/opened files: index -> timestamp.
        public static Func<Snap, Dictionary<int, uint>> RecentLookup;

        // ---------- impl ----------

        // From compat jamo to choseong slot (U+1100 ordering).
        public static readonly int[] ChoOfCompat = new int[] { 0, 1, -1, 2, -1, -1, 3, 4, 5, -1, -1, -1, -1, -1, -1, -1, 6, 7, 8, -1, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 };

        /// <summary>
        /// Set when the CZ_CLASSIC environment variable is exactly "1". In Match it stops a term
        /// that equals a file's stem from earning rank 0, so only a match of the whole name ranks
        /// first.
        /// </summary>
        public static bool Classic = Environment.GetEnvironmentVariable("CZ_CLASSIC") == "1";

        /// <summary>
        /// A 128-entry table indexed by ASCII byte. LooseIndexOf and FuzzyHas both skip the
        /// separators it marks, so a multibyte byte (0x80 or higher) must never be used to index
        /// it.
        /// </summary>
        private static readonly bool[] SepTab = MakeSep();

        /// <summary>
        /// Scratch decode buffers for ChoMatch and FuzzyHas. They are per thread because Pass calls
        /// Match from parallel workers; on each new thread they start null and are allocated on
        /// first use.
        /// </summary>
        [ThreadStatic] private static int[] cbuf;
        [ThreadStatic] private static int[] fbuf;

        /// <summary>
        /// Folds only A–Z to lowercase, leaving every other character untouched. When nothing needs
        /// folding, the same string instance is returned without allocating.
        /// </summary>
        public static string AsciiLower(string s)
        {
            bool hasUpper = false;
            foreach (char ch in s)
            {
                if (ch >= 'A' && ch <= 'Z') { hasUpper = true; break; }
            }
            if (!hasUpper) return s;
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= 'A' && chars[i] <= 'Z') chars[i] = (char)(chars[i] + 32);
            }
            return new string(chars);
        }

        // Byte ranges, never shared between files. UTF-8 continuation bytes are >=0x80
        // so folding only ASCII is safe on arbitrary multibyte text.
        public static bool EqFold(byte[] h, int o, int n, byte[] key)
        {
            // The key must already be lowercase and hold at least n bytes. Only the haystack side
            // is folded, and exactly n bytes are compared.
            for (int i = 0; i < n; i++)
            {
                byte b = h[o + i];
                if (b >= 'A' && b <= 'Z') b += 32;
                if (b != key[i]) return false;
            }
            return true;
        }

        // Case-insensitive substring search on UTF-8 bytes, no allocation.
        public static int IndexOfFold(byte[] h, int o, int n, byte[] nd)
        {
            // The needle must already be folded to lowercase. The result is relative to o, not to
            // the start of the array. For example, "ReadMe.txt" searched for "me" returns 4. An
            // empty needle matches at 0.
            int m = nd.Length;
            if (m == 0) return 0;
            if (m > n) return -1;
            byte first = nd[0];
            // The first byte is tested against both cases up front, so the inner loop only has to
            // fold the remaining haystack bytes.
            byte firstUpper = first >= 'a' && first <= 'z' ? (byte)(first - 32) : first;
            int last = o + n - m;
            for (int p = o; p <= last; p++)
            {
                byte b = h[p];
                if (b != first && b != firstUpper) continue;
                int k = 1;
                for (; k < m; k++)
                {
                    byte c = h[p + k];
                    if (c >= 'A' && c <= 'Z') c += 32;
                    if (c != nd[k]) break;
                }
                if (k == m) return p - o;
            }
            return -1;
        }

        /// <summary>
        /// Returns the sequence length implied by a UTF-8 lead byte. A stray continuation byte or
        /// an invalid byte counts as 1, so a scan always advances.
        /// </summary>
        private static int CharLen(byte b)
        {
            if (b < 0x80) return 1;
            if ((b & 0xE0) == 0xC0) return 2;
            if ((b & 0xF0) == 0xE0) return 3;
            if ((b & 0xF8) == 0xF0) return 4;
            return 1;
        }

        /// <summary>
        /// Matches the whole name against a lowercase pattern, anchored at both ends. '*' matches
        /// any run of bytes and '?' matches one UTF-8 character. When a literal fails, the scan
        /// backtracks to the last '*' and lets it absorb one more byte. Example: "*.txt" against
        /// "Notes.TXT" keeps retrying from each later start until '.' lines up at byte 5; then
        /// "TXT" folds to "txt" and the pattern is used up exactly as the name ends.
        /// </summary>
        public static bool Glob(byte[] h, int o, int n, byte[] pat)
        {
            int pos = 0;
            int pi = 0;
            int star = -1;
            int mark = 0;
            while (pos < n)
            {
                if (pi < pat.Length && pat[pi] == '*')
                {
                    // Remember where the star sits and which name position it started at, so a
                    // later mismatch can resume from here.
                    star = pi++;
                    mark = pos;
                    continue;
                }
                if (pi < pat.Length)
                {
                    byte b = h[o + pos];
                    if (b >= 'A' && b <= 'Z') b += 32;
                    if (pat[pi] == '?')
                    {
                        pos += CharLen(h[o + pos]);
                        pi++;
                        continue;
                    }
                    if (pat[pi] == b)
                    {
                        pos++;
                        pi++;
                        continue;
                    }
                }
                // With no earlier '*', a mismatch is final. Otherwise, restart just after the star
                // with the star covering one more byte.
                if (star < 0) return false;
                pi = star + 1;
                mark++;
                pos = mark;
            }
            while (pi < pat.Length && pat[pi] == '*') pi++;
            return pi == pat.Length;
        }

        // Contiguous match over initial consonants. Syllables are mapped to their
        // choseong during comparison so no string is materialised per file.
        public static bool ChoMatch(byte[] nb, int o, int n, int[] seq)
        {
            // Up to 1024 characters are decoded. Longer names are only matched on their leading
            // part.
            if (cbuf == null) cbuf = new int[1024];
            int count = 0;
            int end = o + n;
            int p = o;
            while (p < end && count < cbuf.Length)
            {
                byte b = nb[p];
                int cp, step;
                if (b < 0x80)
                {
                    cp = b >= 'A' && b <= 'Z' ? b + 32 : b;
                    step = 1;
                }
                else if ((b & 0xE0) == 0xC0 && p + 1 < end)
                {
                    // The two- and three-byte forms are decoded only when the whole sequence lies
                    // inside the name. Truncated or four-byte sequences become -1, which never
                    // equals any wanted value.
                    cp = (b & 0x1F) << 6 | nb[p + 1] & 0x3F;
                    step = 2;
                }
                else if ((b & 0xF0) == 0xE0 && p + 2 < end)
                {
                    cp = (b & 0x0F) << 12 | (nb[p + 1] & 0x3F) << 6 | nb[p + 2] & 0x3F;
                    step = 3;
                }
                else
                {
                    cp = -1;
                    step = b >= 0xF0 ? 4 : 1;
                }
                cbuf[count++] = cp;
                p += step;
            }
            // Tries every start position for a contiguous run of seq.Length characters. Entries of
            // seq below 32 are initial-consonant slots; larger entries are literal code points,
            // already lowercased for ASCII.
            for (int start = 0; start + seq.Length <= count; start++)
            {
                int k = 0;
                for (; k < seq.Length; k++)
                {
                    int cp = cbuf[start + k];
                    int want = seq[k];
                    if (want < 32)
                    {
                        int cho = -1;
                        // Each initial consonant covers 588 syllables (21 medials times 28
                        // finals). For example, U+B098 gives (0xB098 − 0xAC00) / 588 = 1176 / 588
                        // = 2. A bare compatibility jamo is looked up in ChoOfCompat by its offset
                        // from U+3131; its -1 entries can never match.
                        if (cp >= 0xAC00 && cp <= 0xD7A3) cho = (cp - 0xAC00) / 588;
                        else if (cp >= 0x3131 && cp <= 0x314E) cho = ChoOfCompat[cp - 0x3131];
                        if (cho != want) break;
                    }
                    else if (cp != want) break;
                }
                if (k == seq.Length) return true;
            }
            return false;
        }

        /// <summary>
        /// Packs a lowercase ASCII extension of 1 to 8 bytes into a ulong, one byte per character,
        /// with the first character in the highest byte used. For example, "a.TXT" gives 0x747874.
        /// It returns 0 when there is no dot in the last 10 bytes, when the name starts with its
        /// only dot, or when the extension contains non-ASCII bytes.
        /// </summary>
        public static ulong ExtOf(byte[] nb, int o, int n)
        {
            int dot = -1;
            for (int p = o + n - 1; p >= o && p >= o + n - 10; p--)
            {
                if (nb[p] == '.') { dot = p; break; }
            }
            if (dot < 0 || dot == o) return 0;
            int extLen = o + n - dot - 1;
            if (extLen == 0 || extLen > 8) return 0;
            ulong ext = 0;
            for (int p = dot + 1; p < o + n; p++)
            {
                byte b = nb[p];
                if (b >= 0x80) return 0;
                if (b >= 'A' && b <= 'Z') b += 32;
                ext = ext << 8 | b;
            }
            return ext;
        }

        /// <summary>
        /// Reports whether the byte before a match counts as a word boundary. Digits count too, so
        /// a term directly after a number still earns rank 2.
        /// </summary>
        private static bool WordStart(byte b)
        {
            return b == ' ' || b == '_' || b == '-' || b == '.' || b == '(' || b == '[' || b == '{' || b == '+' || b == ',' || (b >= '0' && b <= '9');
        }

        private static bool[] MakeSep()
        {
            bool[] tab = new bool[128];
            foreach (char ch in " _-.()[],+~") tab[ch] = true;
            return tab;
        }

        // Match that skips separators in the haystack (the key is stored without them,
        // as folded bytes) so matches are still byte ranges. Returns match start and sets end.
        public static int LooseIndexOf(byte[] h, int o, int n, byte[] key, out int end)
        {
            end = -1;
            int m = key.Length;
            if (m == 0 || m > n) return -1;
            byte first = key[0];
            byte firstUpper = first >= 'a' && first <= 'z' ? (byte)(first - 32) : first;
            int firstLen = first < 0x80 ? 1 : (first & 0xF0) == 0xE0 ? 3 : (first & 0xE0) == 0xC0 ? 2 : 4;
            // Stops a short key that begins with a multibyte lead byte from being compared past
            // its own end.
            if (firstLen > m) firstLen = m;
            int stop = o + n;
            int last = stop - firstLen;
            for (int p = o; p <= last; p++)
            {
                byte b = h[p];
                if (b != first && b != firstUpper) continue;
                int k = 1;
                while (k < firstLen && h[p + k] == key[k]) k++;
                if (k < firstLen) continue;
                int q = p + firstLen;
                while (k < m && q < stop)
                {
                    byte c = h[q];
                    if (c < 0x80)
                    {
                        if (SepTab[c]) { q++; continue; }
                        if (c >= 'A' && c <= 'Z') c += 32;
                    }
                    if (c != key[k]) break;
                    k++;
                    q++;
                }
                // The last byte consumed closes the match, so trailing separators are not included
                // in end.
                if (k == m)
                {
                    end = q - o;
                    return p - o;
                }
            }
            return -1;
        }

        // Decodes up to 512 folded codepoints, separators dropped; no allocation.
        // Allows one edit. Max 31 pattern letters, recurrence in O(n*m) with 32-bit words.
        public static bool FuzzyHas(byte[] nb, int o, int n, int[] pat)
        {
            int m = pat.Length;
            if (m < 2 || m > 31) return false;
            if (fbuf == null) fbuf = new int[512];
            int count = 0;
            int end = o + n;
            int p = o;
            while (p < end && count < fbuf.Length)
            {
                byte b = nb[p];
                int cp, step;
                if (b < 0x80)
                {
                    cp = b >= 'A' && b <= 'Z' ? b + 32 : b;
                    step = 1;
                }
                else if ((b & 0xE0) == 0xC0 && p + 1 < end)
                {
                    cp = (b & 0x1F) << 6 | nb[p + 1] & 0x3F;
                    step = 2;
                }
                else if ((b & 0xF0) == 0xE0 && p + 2 < end)
                {
                    cp = (b & 0x0F) << 12 | (nb[p + 1] & 0x3F) << 6 | nb[p + 2] & 0x3F;
                    step = 3;
                }
                else
                {
                    cp = -1;
                    step = b >= 0xF0 ? 4 : 1;
                }
                p += step;
                if (cp < 0 || cp >= 128 || !SepTab[cp]) fbuf[count++] = cp;
            }
            // A match with one deletion still needs at least m−1 characters, so a shorter name
            // cannot match.
            if (count < m - 1) return false;
            uint goal = 1u << (m - 1);
            uint exact = 0;
            uint oneOff = 0;
            for (int k = 0; k < count; k++)
            {
                int cp = fbuf[k];
                uint mask = 0;
                // Bit j of mask is set where pattern character j equals the current name
                // character.
                for (int j = 0; j < m; j++)
                {
                    if (pat[j] == cp) mask |= 1u << j;
                }
                uint prevExact = exact;
                uint prevOneOff = oneOff;
                // Bit j of exact means the first j+1 pattern characters end here with no edits.
                // The oneOff terms cover, in order: a plain step after an earlier edit, an extra
                // name character, a substituted character, and a skipped pattern character.
                exact = (prevExact << 1 | 1u) & mask;
                oneOff = (prevOneOff << 1 | 1u) & mask | prevExact | (prevExact << 1 | 1u) | (exact << 1 | 1u);
                if ((oneOff & goal) != 0 || (exact & goal) != 0) return true;
            }
            return false;
        }

        // Looks for the given terms in up to four enclosing folders.
        private static bool FolderHas(Snap s, int i, Query q, List<int> terms)
        {
            // Every listed term must appear, using either its exact variants or its loose keys, in
            // the parent or in one of up to three folders above it. The walk stops early at an
            // entry whose parent is below 0.
            foreach (int t in terms)
            {
                bool found = false;
                int dir = s.par[i];
                for (int depth = 0; depth < 4 && dir >= 0 && !found; depth++, dir = s.par[dir])
                {
                    int off = s.off[dir];
                    int len = s.len[dir];
                    foreach (byte[] variant in q.inc[t])
                    {
                        if (IndexOfFold(s.nb, off, len, variant) >= 0) { found = true; break; }
                    }
                    if (!found && q.loose[t] != null)
                    {
                        foreach (byte[] key in q.loose[t])
                        {
                            int end;
                            if (LooseIndexOf(s.nb, off, len, key, out end) >= 0) { found = true; break; }
                        }
                    }
                }
                if (!found) return false;
            }
            return true;
        }

        // Byte-range scan against the pooled name buffer. No per-field string objects.
        // Returns the score (lower ranks higher) or -1 when the entry does not match.
        private static int Match(Snap s, Query q, int i, Ctx cx)
        {
            // Cheap flag, time, size and side-data filters run first, so the byte scans only run
            // on entries that pass them. Entries with flag bit 2 set, or with no parent, never
            // match.
            byte flags = s.fl[i];
            if ((flags & 2) != 0) return -1;
            if (s.par[i] < 0) return -1;
            if (q.noHidden && (flags & 12) != 0) return -1;
            bool isDir = (flags & 1) != 0;
            if (q.dirsOnly && !isDir) return -1;
            if (q.filesOnly && isDir) return -1;
            uint time = s.time[i];
            if (time < q.minTime || time > q.maxTime) return -1;
            if (q.minSize >= 0L || q.maxSize != long.MaxValue)
            {
                // A folder's size comes from FolderStats; without it the size is -1, which fails
                // any minimum of 0 or more. A file's size is read from the snapshot.
                long size = isDir ? (cx.fs != null ? cx.fs.size[i] : -1L) : s.size[i];
                if (size < q.minSize || size > q.maxSize) return -1;
            }
            // When the needed side data is null, these filters reject everything instead of being
            // ignored.
            if (q.emptyOnly && (cx.fs == null || cx.fs.kids[i] != 0)) return -1;
            if (q.dupeOnly && (cx.du == null || !cx.du.mark[i])) return -1;
            if (q.recentOnly && (cx.recent == null || !cx.recent.ContainsKey(i))) return -1;

            int off = s.off[i];
            int len = s.len[i];
            byte[] nb = s.nb;
            if (q.exts != null && !q.exts.Contains(ExtOf(nb, off, len))) return -1;

            // Scores: 0 is the whole name, or its stem outside Classic mode, matched from the
            // start; 1 is another prefix match; 2 is a match after a word boundary; 3 is a match
            // elsewhere; 5 is a match found through a folder or through content only; 6 is a fuzzy
            // match. The best rank over all terms is kept.
            int score = 3;
            bool ok = true;
            int stem = -1;
            int best = 3;
            int hits = 0;
            bool fuzzyHit = false;
            List<int> inFolder = null;
            for (int t = 0; t < q.inc.Count; t++)
            {
                byte[][] variants = q.inc[t];
                int pos = -1;
                int matchLen = 0;
                bool looseHit = false;
                // At level 1 and above, when every exact variant of the term has a loose key, the
                // exact scan is skipped and only the loose keys are tried.
                bool skipExact = cx.level >= 1 && q.loose[t] != null && q.loose[t].Length == variants.Length;
                for (int v = 0; v < variants.Length && !skipExact; v++)
                {
                    // Among the variants, the earliest match position wins, together with that
                    // variant's length.
                    int at = IndexOfFold(nb, off, len, variants[v]);
                    if (at >= 0 && (pos < 0 || at < pos))
                    {
                        pos = at;
                        matchLen = variants[v].Length;
                    }
                }
                if (pos < 0 && cx.level >= 1 && q.loose[t] != null)
                {
                    foreach (byte[] key in q.loose[t])
                    {
                        int end;
                        int at = LooseIndexOf(nb, off, len, key, out end);
                        if (at >= 0 && (pos < 0 || at < pos))
                        {
                            pos = at;
                            matchLen = end - at;
                            looseHit = true;
                        }
                    }
                }
                if (pos < 0 && cx.level >= 2 && q.fuzzy[t] != null)
                {
                    int[][] patterns = q.fuzzy[t];
                    byte[][] halves = q.fuzzyHalf[t];
                    for (int f = 0; f < patterns.Length; f++)
                    {
                        // The cheap exact search for either stored half runs first, and only then
                        // the costlier FuzzyHas. int.MaxValue marks a fuzzy hit, which has no real
                        // position.
                        if ((IndexOfFold(nb, off, len, halves[2 * f]) >= 0 || IndexOfFold(nb, off, len, halves[2 * f + 1]) >= 0)
                            && FuzzyHas(nb, off, len, patterns[f]))
                        {
                            pos = int.MaxValue;
                            fuzzyHit = true;
                            break;
                        }
                    }
                }
                if (pos < 0)
                {
                    // One missing term may still be found in an enclosing folder.
                    if (q.inc.Count < 2 && q.soft.Count == 0 || q.inc.Count > 3 || cx.level < 1 || inFolder != null)
                    {
                        ok = false;
                        break;
                    }
                    if (inFolder == null) inFolder = new List<int>(2);
                    inFolder.Add(t);
                    if (inFolder.Count < q.inc.Count || q.soft.Count != 0) continue;
                    ok = false;
                    break;
                }
                hits++;
                int rank = 3;
                // The stem is computed once, on the first hit. For a file it is the length before
                // a dot in the last 9 bytes; for a folder it is the whole name. Example:
                // "report.pdf" has a stem of 6, so the term "report" at position 0 ranks 0.
                if (stem < 0)
                {
                    stem = len;
                    if (!isDir)
                    {
                        for (int p = off + len - 1; p > off && p >= off + len - 9; p--)
                        {
                            if (nb[p] == '.') { stem = p - off; break; }
                        }
                    }
                }
                if (pos == int.MaxValue) rank = 3;
                else if (pos == 0) rank = matchLen >= len || matchLen == stem && !Classic ? 0 : 1;
                else if (WordStart(nb[off + pos - 1])) rank = 2;
                if (looseHit && rank == 0 && matchLen < stem) rank = 1;
                if (rank < best) best = rank;
            }
            if (ok && inFolder != null)
            {
                // A folder-only match also needs either at least one term hit in the name itself
                // or some soft words.
                if (hits == 0 && q.soft.Count == 0 || !FolderHas(s, i, q, inFolder)) ok = false;
            }
            if (ok && q.inc.Count > 0)
            {
                score = best;
                if (inFolder != null) score = 5;
                if (fuzzyHit) score = 6;
            }
            for (int c = 0; c < q.cho.Count && ok; c++)
            {
                if (!ChoMatch(nb, off, len, q.cho[c]))
                {
                    ok = false;
                    break;
                }
                if (q.inc.Count == 0) score = 2;
            }
            // A failure on terms or initial consonants can still be rescued when the query also
            // searches content and the content set contains this entry; such an entry scores 5.
            if (!ok)
            {
                if (q.alsoContent && cx.content != null && cx.content.Contains(i)) score = 5;
                else return -1;
            }
            for (int w = 0; w < q.soft.Count; w++)
            {
                Query.Soft soft = q.soft[w];
                // A soft word is satisfied either by its kind (an extension set for files, or else
                // a time range) or by the word appearing in the name. If neither holds, the entry
                // is dropped.
                bool kindHit = soft.exts != null
                    ? !isDir && soft.exts.Contains(ExtOf(nb, off, len))
                    : time >= soft.minT && time <= soft.maxT;
                // With no terms and no initial consonants, soft words set the score: 1 for a kind
                // hit, and 2 or 3 when the word is found at the start or elsewhere in the name.
                bool bare = q.inc.Count + q.cho.Count == 0 && ok;
                if (bare && w == 0) score = 1;
                if (!kindHit)
                {
                    int at = IndexOfFold(nb, off, len, soft.word);
                    if (at < 0) return -1;
                    if (bare) score = Math.Max(score, at == 0 ? 2 : 3);
                }
            }
            for (int x = 0; x < q.exc.Count; x++)
            {
                if (IndexOfFold(nb, off, len, q.exc[x]) >= 0) return -1;
            }
            for (int g = 0; g < q.glob.Count; g++)
            {
                if (!Glob(nb, off, len, q.glob[g])) return -1;
                if (q.inc.Count == 0) score = 2;
            }
            for (int g = 0; g < q.excGlob.Count; g++)
            {
                if (Glob(nb, off, len, q.excGlob[g])) return -1;
            }
            if (q.content.Count > 0 && !q.alsoContent)
            {
                if (cx.content == null || !cx.content.Contains(i)) return -1;
            }
            // Regexes need a real string, so the name is built only here, after every byte test
            // has passed. Any exception thrown while matching counts as no match.
            if (q.regex.Count > 0)
            {
                string name = Store.Name(s, i);
                foreach (Regex rx in q.regex)
                {
                    bool matched;
                    try { matched = rx.IsMatch(name); }
                    catch { matched = false; }
                    if (!matched) return -1;
                }
                if (q.inc.Count == 0) score = 2;
            }
            return score;
        }

        // Sort key: score first, then newest first.
        public static long Key(int score, uint time)
        {
            // The score goes in the high 32 bits and the inverted time in the low 32, so an
            // ascending sort puts lower scores first and, within a score, newer times first.
            // Example: score 1 and time 100 give (1 << 32) | (0xFFFFFFFF − 100).
            return (long)score << 32 | (uint.MaxValue - time);
        }

        /// <summary>
        /// True when every new variant contains some old variant as a byte substring. Anything the
        /// new term matches by substring then also contained an old variant.
        /// </summary>
        private static bool Implies(byte[][] newer, byte[][] older)
        {
            foreach (byte[] n in newer)
            {
                bool found = false;
                foreach (byte[] o in older)
                {
                    if (Contains(n, o)) { found = true; break; }
                }
                if (!found) return false;
            }
            return true;
        }

        // Narrowing: a prior result (same filters, same snapshot, monotone query) can stand in
        // for the full index since everything new is implied by the old terms.
        private static bool Narrows(Result prev, Query q, Snap s)
        {
            // Only a complete, exact-level result over the same store instance, version and count
            // can be reused; recent-file, cut or fuzzy results cannot.
            if (prev == null || prev.recent || prev.cut || prev.fuzzy || prev.snap == null) return false;
            if (prev.q.inc.Count != q.inc.Count || prev.q.soft.Count != q.soft.Count) return false;
            if (!ReferenceEquals(prev.snap.st, s.st) || prev.snap.version != s.version || prev.snap.count != s.count) return false;
            Query old = prev.q;
            // The filter key must be identical, and content search must be off on both sides,
            // because content hits do not follow term narrowing.
            if (old.filterKey != q.filterKey || old.alsoContent || q.alsoContent || old.content.Count > 0 || q.content.Count > 0) return false;
            if (old.inc.Count + old.cho.Count == 0) return false;
            // Every old term must be implied by some new term, and every old consonant sequence
            // must be contained in some new sequence. A new entry then cannot match without having
            // matched before.
            foreach (byte[][] oldTerm in old.inc)
            {
                bool found = false;
                foreach (byte[][] newTerm in q.inc)
                {
                    if (Implies(newTerm, oldTerm)) { found = true; break; }
                }
                if (!found) return false;
            }
            foreach (int[] oldSeq in old.cho)
            {
                bool found = false;
                foreach (int[] newSeq in q.cho)
                {
                    if (ContainsSeq(newSeq, oldSeq)) { found = true; break; }
                }
                if (!found) return false;
            }
            return true;
        }

        private static bool Contains(byte[] big, byte[] small)
        {
            for (int p = 0; p + small.Length <= big.Length; p++)
            {
                int k = 0;
                while (k < small.Length && big[p + k] == small[k]) k++;
                if (k == small.Length) return true;
            }
            return false;
        }

        private static bool ContainsSeq(int[] big, int[] small)
        {
            for (int p = 0; p + small.Length <= big.Length; p++)
            {
                int k = 0;
                while (k < small.Length && big[p + k] == small[k]) k++;
                if (k == small.Length) return true;
            }
            return false;
        }

        /// <summary>
        /// dp is a lowercase directory path that ends in a backslash, and parts are compared to it
        /// ordinally. An exact part must be a prefix ending at a folder boundary. A part without a
        /// backslash is a plain substring. A part with backslashes is split into segments that must
        /// appear in order, each searched from the next backslash after the previous one. Example:
        /// "src\app" matches "c:\work\src\lib\app\".
        /// </summary>
        private static bool PathOk(string dp, Query q)
        {
            for (int t = 0; t < q.pathIn.Count; t++)
            {
                string part = q.pathIn[t];
                if (q.pathExact[t])
                {
                    if (!dp.StartsWith(part.TrimEnd('\\') + "\\", StringComparison.Ordinal)) return false;
                }
                else if (part.IndexOf('\\') < 0)
                {
                    if (dp.IndexOf(part, StringComparison.Ordinal) < 0) return false;
                }
                else
                {
                    int from = 0;
                    foreach (string seg in part.Split('\\'))
                    {
                        if (seg.Length == 0) continue;
                        int at = dp.IndexOf(seg, from, StringComparison.Ordinal);
                        if (at < 0) return false;
                        int slash = dp.IndexOf('\\', at + seg.Length);
                        from = slash < 0 ? dp.Length : slash;
                    }
                }
            }
            return true;
        }

        public static Result Run(Snap s, Query q, Func<bool> cancel, Result prev)
        {
            return Run(s, q, cancel, prev, null);
        }

        /// <summary>
        /// Returns null whenever cancel reports true. early, when given, receives sorted interim
        /// hits before the slower retry pass starts.
        /// </summary>
        public static Result Run(Snap s, Query q, Func<bool> cancel, Result prev, Action<Result> early)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Ctx cx = new Ctx();
            cx.noise = s.st.Noise();
            if (q.Empty) return Recent(s, q, cancel, cx.noise, sw);
            // Side data is loaded only for the filters that use it, and before any Pass, because
            // Match reads it from the shared Ctx.
            if (q.SizeFilter || q.emptyOnly) cx.fs = FolderStats.Get(s);
            if (q.dupeOnly) cx.du = Dupes.Get(s);
            if (q.recentOnly && RecentLookup != null) cx.recent = RecentLookup(s);
            if ((q.content.Count > 0 || q.alsoContent) && ContentLookup != null)
                cx.content = ContentLookup(s, q, cancel);
            if (cancel()) return null;

            int[] src = null;
            int n = s.count;
            // When the previous result narrows to this query, only its hits are rescanned instead
            // of the whole index.
            if (Narrows(prev, q, s))
            {
                src = prev.idx;
                n = prev.count;
            }
            int[] idx;
            long[] keys;
            int total;
            if (!Pass(s, q, cx, src, n, cancel, out idx, out keys, out total)) return null;

            bool usedFuzzy = false;
            bool hasLoose = q.loose.Exists(f => f != null);
            bool hasFuzzy = q.fuzzy.Exists(f => f != null) && q.regex.Count == 0 && q.glob.Count == 0;
            if (hasLoose)
            {
                // The retry runs when nothing matched, or when fewer than 30 entries matched a
                // two- or three-term query, or a one-term query with soft words.
                if (total == 0 || total < 30 && (q.inc.Count >= 2 && q.inc.Count <= 3 || q.inc.Count == 1 && q.soft.Count > 0))
                {
                    if (early != null && total > 0)
                    {
                        // Sorts the interim hits for the early callback. If the retry does not
                        // find more, these same arrays are kept and sorted again at the end.
                        Array.Sort(keys, idx, 0, total);
                        Result partial = new Result();
                        partial.snap = s;
                        partial.q = q;
                        partial.idx = idx;
                        partial.key = keys;
                        partial.count = total;
                        partial.ms = sw.Elapsed.TotalMilliseconds;
                        early(partial);
                    }
                    // The fuzzy level is used only for a single term with no hits at all, and only
                    // when no regex or glob is present.
                    cx.level = total == 0 && hasFuzzy && q.inc.Count == 1 ? 2 : 1;
                    int[] idx2;
                    long[] keys2;
                    int total2;
                    // The retry always scans the full index, because looser matching can find
                    // entries that are missing from a narrowed source.
                    if (!Pass(s, q, cx, null, s.count, cancel, out idx2, out keys2, out total2)) return null;
                    // The looser result is kept only when it finds more entries. It is then marked
                    // fuzzy, which stops Narrows from reusing it later.
                    if (total2 > total)
                    {
                        idx = idx2;
                        keys = keys2;
                        total = total2;
                        usedFuzzy = true;
                    }
                }
            }
            if (cancel()) return null;
            Array.Sort(keys, idx, 0, total);
            return new Result { snap = s, q = q, idx = idx, key = keys, count = total, ms = sw.Elapsed.TotalMilliseconds, fuzzy = usedFuzzy };
        }

        /// <summary>
        /// Scans n entries, either the whole index or the given src list, in chunks of 32768 run in
        /// parallel. For example, n = 100000 gives 4 chunks, the last one holding 1696 entries.
        /// Each chunk writes only its own slot, so no locking is needed, and results are merged in
        /// chunk order.
        /// </summary>
        private static bool Pass(Snap s, Query q, Ctx cx, int[] src, int n, Func<bool> cancel, out int[] idxOut, out long[] keyOut, out int totalOut)
        {
            idxOut = null;
            keyOut = null;
            totalOut = 0;
            const int Chunk = 32768;
            int chunks = (n + Chunk - 1) / Chunk;
            int[][] outI = new int[chunks][];
            long[][] outK = new long[chunks][];
            int[] outN = new int[chunks];
            bool aborted = false;
            ParallelOptions opts = new ParallelOptions();
            opts.MaxDegreeOfParallelism = Environment.ProcessorCount;
            Parallel.For(0, chunks, opts, (c, state) =>
            {
                // Once one worker sees cancellation, the flag stops the rest, and Pass returns
                // false.
                if (aborted || cancel())
                {
                    aborted = true;
                    state.Stop();
                    return;
                }
                int start = c * Chunk;
                int stop = Math.Min(n, start + Chunk);
                int[] ids = null;
                long[] ks = null;
                int cnt = 0;
                for (int x = start; x < stop; x++)
                {
                    int id = src == null ? x : src[x];
                    int score = Match(s, q, id, cx);
                    if (score < 0) continue;
                    if (ids == null)
                    {
                        // Buffers are created only on a chunk's first hit, start at up to 1024
                        // entries and grow fourfold, never beyond the chunk's size.
                        ids = new int[Math.Min(1024, stop - start)];
                        ks = new long[ids.Length];
                    }
                    if (cnt == ids.Length)
                    {
                        int size = Math.Min(ids.Length * 4, stop - start);
                        Array.Resize(ref ids, size);
                        Array.Resize(ref ks, size);
                    }
                    // Noise entries still surface, just ranked below real hits.
                    if (Store.IsNoise(s, id, cx.noise)) score += 4;
                    uint time = s.time[id];
                    uint used;
                    // A recently used entry moves to score 0 and is sorted by its use time instead
                    // of its stored time.
                    if (cx.recent != null && cx.recent.TryGetValue(id, out used))
                    {
                        time = used;
                        score = 0;
                    }
                    ids[cnt] = id;
                    ks[cnt] = Key(score, time);
                    cnt++;
                }
                outI[c] = ids;
                outK[c] = ks;
                outN[c] = cnt;
            });
            if (aborted) return false;

            int total = 0;
            for (int c = 0; c < chunks; c++) total += outN[c];
            int[] idx = new int[total];
            long[] keys = new long[total];
            int at = 0;
            for (int c = 0; c < chunks; c++)
            {
                if (outN[c] > 0)
                {
                    Array.Copy(outI[c], 0, idx, at, outN[c]);
                    Array.Copy(outK[c], 0, keys, at, outN[c]);
                    at += outN[c];
                }
            }
            // Path filters run after the merge and on the folder path only. Each parent's path is
            // built and lowercased once, cached by folder index, and rows that pass are compacted
            // in place.
            if (q.pathIn.Count > 0)
            {
                Dictionary<int, string> dirPaths = new Dictionary<int, string>();
                int kept = 0;
                for (int x = 0; x < total; x++)
                {
                    // Cancellation is checked every 4096 entries, since building paths is the slow
                    // part here.
                    if ((x & 4095) == 0 && cancel()) return false;
                    int dir = s.par[idx[x]];
                    string path;
                    if (!dirPaths.TryGetValue(dir, out path))
                    {
                        path = Store.FullPath(s, dir).ToLowerInvariant();
                        if (!path.EndsWith("\\")) path += "\\";
                        dirPaths[dir] = path;
                    }
                    if (PathOk(path, q))
                    {
                        idx[kept] = idx[x];
                        keys[kept] = keys[x];
                        kept++;
                    }
                }
                total = kept;
            }
            idxOut = idx;
            keyOut = keys;
            totalOut = total;
            return true;
        }

        // Empty query: newest files, widening the window until enough show up.
        private static Result Recent(Snap s, Query q, Func<bool> cancel, HashSet<int> noise, Stopwatch sw)
        {
            // Tries look-back windows of 14, 90, 730 and 36500 days, stopping at the first one
            // with at least 300 entries, or at the last one. For example, 14 days is a span of
            // 1209600 seconds.
            uint now = Nat.Now();
            int[] windows = new int[] { 14, 90, 730, 36500 };
            const int Chunk = 65536;
            foreach (int days in windows)
            {
                uint span = (uint)days * 86400u;
                uint from = now > span ? now - span : 1u;
                ConcurrentBag<KeyValuePair<int, long>> bag = new ConcurrentBag<KeyValuePair<int, long>>();
                int chunks = (s.count + Chunk - 1) / Chunk;
                Parallel.For(0, chunks, c =>
                {
                    int start = c * Chunk;
                    int stop = Math.Min(s.count, start + Chunk);
                    for (int r = start; r < stop; r++)
                    {
                        // Any entry with one of the low four flag bits set is skipped. Times up to
                        // one day past now are still accepted.
                        if ((s.fl[r] & 15) != 0) continue;
                        uint time = s.time[r];
                        if (time >= from && time <= now + 86400u && !Store.IsNoise(s, r, noise))
                            bag.Add(new KeyValuePair<int, long>(r, Key(0, time)));
                    }
                });
                if (cancel()) return null;
                if (bag.Count >= 300 || days == windows[windows.Length - 1])
                {
                    KeyValuePair<int, long>[] found = bag.ToArray();
                    long[] keys = new long[found.Length];
                    int[] ids = new int[found.Length];
                    for (int x = 0; x < found.Length; x++)
                    {
                        keys[x] = found[x].Value;
                        ids[x] = found[x].Key;
                    }
                    // Every key uses score 0, so the sort orders purely by newest time. At most
                    // 3000 entries are kept.
                    Array.Sort(keys, ids);
                    int take = Math.Min(3000, ids.Length);
                    Result res = new Result();
                    res.snap = s;
                    res.q = q;
                    res.recent = true;
                    res.count = take;
                    res.idx = new int[take];
                    res.key = new long[take];
                    Array.Copy(ids, res.idx, take);
                    Array.Copy(keys, res.key, take);
                    res.ms = sw.Elapsed.TotalMilliseconds;
                    return res;
                }
            }
            return null;
        }

        /// <summary>
        /// Per-run state shared by all Pass workers. Its side-data fields stay null when the query
        /// does not need them, and Run changes level only between passes.
        /// </summary>
        private sealed class Ctx
        {
            public FolderStats fs; public Dupes du; public HashSet<int> content; public HashSet<int> noise;
            public Dictionary<int, uint> recent;
            public int level;   // 0 exact, 1 loose, 2 fuzzy
        }
    }
}
