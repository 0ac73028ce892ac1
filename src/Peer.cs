/*
 * Peer records how to reach another running copy, directly by IP and port or through a relay path,
 * and attaches the matching credential to outgoing requests; Item holds one result entry and
 * converts it to and from a string-keyed dictionary for JSON.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Garrario
{
    /// <summary>
    /// 같은 망의 노드. id는 설치별 임의 값이다 — IP로는 같은 PC의 중복 실행을 못 거른다.
    /// 릴레이로 만나는 노드는 릴레이 주소를 기준 주소로 쓴다.
    /// </summary>
    internal sealed class Peer
    {
        public string id;
        public string name;
        public string ip;
        public int port;
        public bool match;
        public bool manual;
        public bool online;
        public DateTime seen;
        public int count;
        public bool relayOn;
        public string mac;
        public bool viaRelay;
        public string relayId;
        public string rkey;

        public string Base
        {
            get { return viaRelay ? Relay.Base + "/d/" + relayId : "http://" + ip + ":" + port; }
        }

        /// <summary>
        /// 노드에 요청 하나를 인증해 싣는다. 직통은 PIN, 릴레이는 키로 인증한다.
        /// 직통 요청은 프록시를 쓰지 않는다.
        /// </summary>
        public void Auth(HttpWebRequest r, App app)
        {
            // Exactly one credential header is set: relayed requests carry rkey, direct ones the
            // pin from app.cfg.
            if (viaRelay)
            {
                r.Headers["X-CZ-RKey"] = rkey;
            }
            else
            {
                r.Headers["X-CZ-Key"] = app.cfg.pin;
                r.Proxy = null;
            }
        }
    }

    /// <summary>노드와 자기 자신의 결과 항목(서버).</summary>
    internal sealed class Item
    {
        public string n;
        public string p;
        public string dv;
        public string dn;
        public long s;
        public long t;
        public bool d;
        public double k;

        public string Full
        {
            // Adds a backslash between p and n only when p does not already end with one (or with '/').
            get { return p.EndsWith("\\") || p.EndsWith("/") ? p + n : p + "\\" + n; }
        }

        public Dictionary<string, object> ToJson()
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["n"] = n; o["p"] = p; o["s"] = s; o["t"] = t; o["d"] = d; o["k"] = k; o["dv"] = dv; o["dn"] = dn;
            return o;
        }

        /// <summary>
        /// Reads the same eight keys ToJson writes; a missing key makes the dictionary indexer
        /// throw KeyNotFoundException.
        /// </summary>
        public static Item FromJson(Dictionary<string, object> o)
        {
            return new Item
            {
                n = Convert.ToString(o["n"]),
                p = Convert.ToString(o["p"]),
                s = Convert.ToInt64(o["s"]),
                t = Convert.ToInt64(o["t"]),
                d = Convert.ToBoolean(o["d"]),
                k = Convert.ToDouble(o["k"]),
                dv = Convert.ToString(o["dv"]),
                dn = Convert.ToString(o["dn"])
            };
        }
    }
}
