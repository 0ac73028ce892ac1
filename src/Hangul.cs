/*
 * Converts typed keys on the two-set Korean layout into composed Hangul and back, and builds
 * patterns for initial-consonant search. EngToKor maps keys to jamo through KeyToJamo, then runs a
 * slot state machine that writes each syllable as 0xAC00 + (cho*21 + jung)*28 + jong. KorToEng
 * inverts that formula and maps jamo back to keys through JamoToKeys. Both directions share the
 * pair tables for compound vowels and finals, and the positions in Cho, Jung and Jong are the
 * indices the formula uses.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Garrario
{
    /// <summary>
    /// 두벌식 한글 조합/분해. 영한변환과 초성패턴검색(자동완성)을 담당한다. 순수 로직.
    /// </summary>
    internal static class Hangul
    {
        // 자판(qwerty) 키와 자모의 대응. 두벌식 표준 배열이다.
        private const string Keys = "qwertyuiopasdfghjklzxcvbnm";
        /// <summary>
        /// KeyJamo[i] is the jamo typed by Keys[i], so both strings must keep the same length and
        /// order; for example 'r' gives ㄱ and 'k' gives ㅏ.
        /// </summary>
        private const string KeyJamo = "ㅂㅈㄷㄱㅅㅛㅕㅑㅐㅔㅁㄴㅇㄹㅎㅗㅓㅏㅣㅋㅌㅊㅍㅠㅜㅡ";
        // Shift 조합이 필요한 쌍자음/ㅒ/ㅖ. 키(대문자)와 자모가 같은 위치로 대응한다.
        private const string ShiftKeys = "QWERTOP";
        private const string ShiftJamo = "ㅃㅉㄸㄲㅆㅒㅖ";

        // 호환 자모로 쓴 초성 순서(ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ, 19개). 검색 패턴에 쓴다.
        public const string Cho = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";
        private const string Jung = "ㅏㅐㅑㅒㅓㅔㅕㅖㅗㅘㅙㅚㅛㅜㅝㅞㅟㅠㅡㅢㅣ";
        // 종성에서 0은 "종성 없음"이다.
        private const string Jong = "\0ㄱㄲㄳㄴㄵㄶㄷㄹㄺㄻㄼㄽㄾㄿㅀㅁㅂㅄㅅㅆㅇㅈㅊㅋㅌㅍㅎ";

        // 중성 겹모음: 두 모음이 이어지면 하나로 합친다.
        private static readonly string[][] JungPairs = new string[][] {
            new string[]{"ㅗㅏ","ㅘ"}, new string[]{"ㅗㅐ","ㅙ"}, new string[]{"ㅗㅣ","ㅚ"},
            new string[]{"ㅜㅓ","ㅝ"}, new string[]{"ㅜㅔ","ㅞ"}, new string[]{"ㅜㅣ","ㅟ"},
            new string[]{"ㅡㅣ","ㅢ"} };
        // 종성 겹받침.
        private static readonly string[][] JongPairs = new string[][] {
            new string[]{"ㄱㅅ","ㄳ"}, new string[]{"ㄴㅈ","ㄵ"}, new string[]{"ㄴㅎ","ㄶ"},
            new string[]{"ㄹㄱ","ㄺ"}, new string[]{"ㄹㅁ","ㄻ"}, new string[]{"ㄹㅂ","ㄼ"},
            new string[]{"ㄹㅅ","ㄽ"}, new string[]{"ㄹㅌ","ㄾ"}, new string[]{"ㄹㅍ","ㄿ"},
            new string[]{"ㄹㅎ","ㅀ"}, new string[]{"ㅂㅅ","ㅄ"} };

        private static char KeyToJamo(char c)
        {
            // Shifted keys are matched on the exact uppercase character first; any other letter
            // falls back to its lowercase form, so 'A' types ㅁ just like 'a'.
            int i = ShiftKeys.IndexOf(c);
            if (i >= 0)
            {
                return ShiftJamo[i];
            }
            i = Keys.IndexOf(char.ToLowerInvariant(c));
            return i < 0 ? '\0' : KeyJamo[i];
        }

        /// <summary>
        /// Returns the keys for one compatibility jamo, or null when it has none; compound jamo
        /// expand by recursion, so ㅘ becomes "hk" and ㄺ becomes "fr".
        /// </summary>
        private static string JamoToKeys(char j)
        {
            int i = KeyJamo.IndexOf(j);
            if (i >= 0)
            {
                return Keys[i].ToString();
            }
            i = ShiftJamo.IndexOf(j);
            if (i >= 0)
            {
                return ShiftKeys[i].ToString().ToLowerInvariant();
            }
            // 조합된 겹모음은 기본 모음으로, 겹받침은 기본 받침으로 펼친다.
            foreach (string[] p in JungPairs)
            {
                if (p[1][0] == j)
                {
                    return JamoToKeys(p[0][0]) + JamoToKeys(p[0][1]);
                }
            }
            foreach (string[] p in JongPairs)
            {
                if (p[1][0] == j)
                {
                    return JamoToKeys(p[0][0]) + JamoToKeys(p[0][1]);
                }
            }
            return null;
        }

        /// <summary>
        /// Order matters in the lookup: ㅗ then ㅏ gives ㅘ, but ㅏ then ㅗ gives '\0'.
        /// </summary>
        private static char Pair(string[][] pairs, char a, char b)
        {
            foreach (string[] p in pairs)
            {
                if (p[0][0] == a && p[0][1] == b)
                {
                    return p[1][0];
                }
            }
            return '\0';
        }

        /// <summary>
        /// 영문을 한글로 바꾼다. 모든 글자가 자판 키여야 하며, 아니면 null을 둔다.
        ///
        /// requireFull이 false면 조합을 마치지 못한 자모는 그대로 남긴다. true면 그런 자모가
        /// 하나라도 남을 때 null을 둔다.
        /// </summary>
        public static string EngToKor(string s, bool requireFull)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 60)
            {
                return null;
            }
            List<char> jamo = new List<char>();
            foreach (char c in s)
            {
                char j = KeyToJamo(c);
                if (j == 0)
                {
                    return null;
                }
                jamo.Add(j);
            }
            StringBuilder sb = new StringBuilder();
            // An empty initial or medial slot is -1, while jong uses 0 for no final because
            // Jong[0] is the no-final marker.
            int cho = -1, jung = -1, jong = 0;
            bool stray = false;
            // With both an initial and a medial it writes a syllable, e.g. cho 0 (ㄱ), jung 0 (ㅏ),
            // jong 4 (ㄴ) gives 0xAC04, 간. Otherwise the lone jamo are written as they are and
            // stray is set.
            Action pendingFlush = delegate
            {
                if (cho >= 0 && jung >= 0)
                {
                    sb.Append((char)(0xAC00 + (cho * 21 + jung) * 28 + jong));
                }
                else
                {
                    if (cho >= 0)
                    {
                        sb.Append(Cho[cho]);
                        stray = true;
                    }
                    if (jung >= 0)
                    {
                        sb.Append(Jung[jung]);
                        stray = true;
                    }
                }
                cho = -1;
                jung = -1;
                jong = 0;
            };
            foreach (char j in jamo)
            {
                bool isVowel = Jung.IndexOf(j) >= 0;
                if (!isVowel)
                {
                    // 자음.
                    if (cho >= 0 && jung < 0)
                    {
                        pendingFlush();
                        cho = Cho.IndexOf(j);
                    }
                    else if (cho < 0 && jung >= 0)
                    {
                        pendingFlush();
                        cho = Cho.IndexOf(j);
                    }
                    else if (cho < 0)
                    {
                        cho = Cho.IndexOf(j);
                    }
                    else if (jong == 0)
                    {
                        // Doubled consonants such as ㄸ, ㅃ and ㅉ are absent from Jong, so IndexOf
                        // gives -1 and they start a new syllable instead of becoming a final.
                        int jj = Jong.IndexOf(j);
                        if (jj > 0)
                        {
                            jong = jj;
                        }
                        else
                        {
                            pendingFlush();
                            cho = Cho.IndexOf(j);
                        }
                    }
                    else
                    {
                        // A second final merges only into a listed compound, e.g. ㄹ then ㄱ gives
                        // ㄺ; otherwise it opens the next syllable.
                        char pair = Pair(JongPairs, Jong[jong], j);
                        if (pair != 0)
                        {
                            jong = Jong.IndexOf(pair);
                        }
                        else
                        {
                            pendingFlush();
                            cho = Cho.IndexOf(j);
                        }
                    }
                }
                else
                {
                    // 모음.
                    int v = Jung.IndexOf(j);
                    if (jung < 0)
                    {
                        jung = v;
                    }
                    else if (jong == 0)
                    {
                        // Before any final, two vowels merge when listed, so "rhk" gives 과 rather
                        // than 고 followed by a lone ㅏ.
                        char pair = Pair(JungPairs, Jung[jung], j);
                        if (pair != 0)
                        {
                            jung = Jung.IndexOf(pair);
                        }
                        else
                        {
                            pendingFlush();
                            jung = v;
                        }
                    }
                    else
                    {
                        // 받침이 모음을 만나 두 음절로 갈라진다. 겹받침이면 끝 자음만 넘어온다.
                        char jj = Jong[jong];
                        // "rkfrk" had built ㄺ, so newJong becomes ㄹ and carry ㄱ, giving 갈 then 가;
                        // a single final, as in "rksk", moves whole, giving 가나.
                        char carry = jj;
                        int newJong = 0;
                        foreach (string[] p in JongPairs)
                        {
                            if (p[1][0] == jj)
                            {
                                newJong = Jong.IndexOf(p[0][0]);
                                carry = p[0][1];
                                break;
                            }
                        }
                        // The reduced final must be set before the flush writes this syllable, and
                        // the carried consonant may take the initial slot only after the flush
                        // clears it.
                        jong = newJong;
                        pendingFlush();
                        cho = Cho.IndexOf(carry);
                        jung = v;
                    }
                }
            }
            // Flushes what the last key left pending; "rkrr" gives 각 plus a lone ㄱ, so it returns
            // "각ㄱ", or null when requireFull is set.
            pendingFlush();
            return requireFull && stray ? null : sb.ToString();
        }

        /// <summary>
        /// 한글을 두벌식 자판의 영문 키로 되돌린다.
        /// 한글 조합도 자모도 없으면 null을 둔다.
        /// </summary>
        public static string KorToEng(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            bool any = false;
            foreach (char c in s)
            {
                // Composed syllables are split with the inverse formula: for 한 (0xD55C), i is
                // 10588, so cho is 18 (ㅎ), jung 0 (ㅏ) and jong 4 (ㄴ), producing "gks".
                if (c >= 0xAC00 && c <= 0xD7A3)
                {
                    int i = c - 0xAC00;
                    int cho = i / 588, jung = i % 588 / 28, jong = i % 28;
                    string ck = JamoToKeys(Cho[cho]);
                    string jk = JamoToKeys(Jung[jung]);
                    string tk = jong > 0 ? JamoToKeys(Jong[jong]) : "";
                    if (ck == null || jk == null || tk == null)
                    {
                        return null;
                    }
                    sb.Append(ck).Append(jk).Append(tk);
                    any = true;
                }
                else if (c >= 0x3131 && c <= 0x3163)
                {
                    string k = JamoToKeys(c);
                    if (k == null)
                    {
                        return null;
                    }
                    sb.Append(k);
                    any = true;
                }
                else if (c < 128 && char.IsLetterOrDigit(c))
                {
                    // ASCII letters and digits pass through lowercased but do not set any, so text
                    // with no Korean at all returns null.
                    sb.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    return null;
                }
            }
            return any ? sb.ToString() : null;
        }

        /// <summary>
        /// 호환 자모 한 글자의 초성 인덱스를 돌려준다. 초성이 아닌 글자면 -1이다.
        /// </summary>
        public static int ChoIndex(char c)
        {
            // Only 0x3131 to 0x314E, the compatibility consonants, is looked up in
            // Search.ChoOfCompat; every other character gives -1.
            return c >= 0x3131 && c <= 0x314E ? Search.ChoOfCompat[c - 0x3131] : -1;
        }

        /// <summary>
        /// 검색어를 '패턴'으로 분해한다. 초성은 초성 인덱스, 그 밖의 글자는 유니코드 값
        /// 그대로 담는다(영숫자는 소문자로). 초성이 하나도 없으면 null을 둔다 — 초성검색을
        /// 쓰지 않는 경우이다.
        /// </summary>
        public static int[] Pattern(string t)
        {
            if (string.IsNullOrEmpty(t) || t.Length > 40)
            {
                return null;
            }
            bool chosung = false;
            // Each slot holds ChoIndex of a bare initial, a syllable code of 0xAC00 or more, or a
            // lowercase ASCII code of 48 or more, so "ㄱ가a" becomes {ChoIndex('ㄱ'), 0xAC00, 97}.
            int[] p = new int[t.Length];
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                int ci = ChoIndex(c);
                if (ci >= 0)
                {
                    p[i] = ci;
                    chosung = true;
                }
                else if (c >= 0xAC00 && c <= 0xD7A3)
                {
                    p[i] = c;
                }
                else if (c < 128 && char.IsLetterOrDigit(c))
                {
                    p[i] = char.ToLowerInvariant(c);
                }
                else
                {
                    return null;
                }
            }
            // Terms like "abc" or "가나" fill every slot yet still return null, because chosung
            // stays false.
            return chosung ? p : null;
        }
    }
}
