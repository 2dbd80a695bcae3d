// Stand-in for the game's network (assembly_valheim): a recording network, one peer's traffic kept in a file and played back as another peer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimStandIn
{
    /// <summary>Out-file: this peer's routed calls, its writes to the ZDOs it owns (its equipment among them) and its
    /// player's position, one timed line each. In-file: plays them back as that peer, through a remote player.</summary>
    public static class Recording
    {
        static StreamWriter writer;
        static string lastPos;
        static readonly List<string[]> lines = new List<string[]>();
        static int next;
        static float start;
        static long remotePeer, originalPeer = -1;
        static string remoteName;
        /// <summary>The played-back peer's player (made once the local player is there).</summary>
        public static Player Remote { get; private set; }

        /// <summary>Stops any recording or playback, then starts recording to netOut and/or playing netIn (either
        /// may be null; times count from here). Call before World.Start: a playing run takes a peer id other than the recorded one.</summary>
        public static void Start(string netOut, string netIn)
        {
            Stop();
            start = Time.time;
            if (netIn != null)
            {
                foreach (string l in File.ReadAllLines(netIn))
                    if (l.Length > 0) lines.Add(l.Split('\t'));
                bool head = lines.Count > 0 && lines[0][0] == "peer";
                remotePeer = head ? long.Parse(lines[0][1], CultureInfo.InvariantCulture) : 1;
                remoteName = head ? lines[0][2] : "Player";
                next = head ? 1 : 0;
                if (Net.LocalPeerID == remotePeer) Net.LocalPeerID = remotePeer + 1;
                Engine.BeforeUpdate += Play;
            }
            if (netOut != null)
            {
                writer = new StreamWriter(netOut, false, new UTF8Encoding(false)) { AutoFlush = true };
                writer.WriteLine("peer\t" + Net.LocalPeerID + "\t" + (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Player"));
                Net.RpcSent += OnRpc;
                Net.ZdoChanged += OnZdo;
                Engine.BeforeUpdate += RecordPosition;
            }
        }

        public static void Stop()
        {
            Engine.BeforeUpdate -= Play;
            Engine.BeforeUpdate -= RecordPosition;
            Net.RpcSent -= OnRpc;
            Net.ZdoChanged -= OnZdo;
            if (writer != null) writer.Dispose();
            writer = null;
            lastPos = null;
            lines.Clear();
            next = 0;
            if (Remote != null) UnityEngine.Object.Destroy(Remote.gameObject);
            Remote = null;
            if (originalPeer >= 0) Net.LocalPeerID = originalPeer;
            originalPeer = Net.LocalPeerID;
        }

        // ---------------------------------------------------------------- recording

        static void Write(string kind, params string[] fields)
        {
            writer.WriteLine(N(Time.time - start) + "\t" + kind + "\t" + string.Join("\t", fields));
        }

        static void OnRpc(long target, string method, object[] args)
        {
            string[] f = new string[args.Length + 2];
            f[0] = target.ToString(CultureInfo.InvariantCulture);
            f[1] = method;
            for (int i = 0; i < args.Length; i++) f[i + 2] = Value(args[i]);
            Write("rpc", f);
        }

        static void OnZdo(ZDO zdo, string key, object value)
        {
            if (!zdo.IsOwner()) return;
            Player me = Player.m_localPlayer;
            ZNetView view = me != null ? me.GetComponent<ZNetView>() : null;
            bool mine = view != null && view.GetZDO() == zdo;
            Write("zdo", mine ? "player" : zdo.m_uid.m_userID + ":" + zdo.m_uid.m_id, key, Value(value));
        }

        static void RecordPosition()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            Quaternion r = me.transform.rotation;
            string pos = Value(me.transform.position) + "\t" + N(r.x) + "," + N(r.y) + "," + N(r.z) + "," + N(r.w);
            if (pos == lastPos) return;
            lastPos = pos;
            Write("pos", pos);
        }

        static string N(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        static string Value(object v)
        {
            if (v is ZPackage) return "p:" + Convert.ToBase64String(((ZPackage)v).GetArray());
            if (v is string) return "s:" + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)v));
            if (v is int) return "i:" + ((int)v).ToString(CultureInfo.InvariantCulture);
            if (v is long) return "l:" + ((long)v).ToString(CultureInfo.InvariantCulture);
            if (v is float) return "f:" + N((float)v);
            if (v is Vector3) { Vector3 p = (Vector3)v; return "v:" + N(p.x) + "," + N(p.y) + "," + N(p.z); }
            throw new NotSupportedException("the recording network cannot keep a " + v.GetType().Name);
        }

        // ---------------------------------------------------------------- playback

        static object Parse(string s)
        {
            string v = s.Substring(2);
            switch (s[0])
            {
                case 'p': return new ZPackage(Convert.FromBase64String(v));
                case 's': return Encoding.UTF8.GetString(Convert.FromBase64String(v));
                case 'i': return int.Parse(v, CultureInfo.InvariantCulture);
                case 'l': return long.Parse(v, CultureInfo.InvariantCulture);
                case 'f': return float.Parse(v, CultureInfo.InvariantCulture);
                default: return Vec(v);
            }
        }

        static float[] Floats(string s)
        {
            return Array.ConvertAll(s.Split(','), x => float.Parse(x, CultureInfo.InvariantCulture));
        }

        static Vector3 Vec(string s) { float[] f = Floats(s); return new Vector3(f[0], f[1], f[2]); }

        // Each frame before Update: every line whose time (from the start of the playback) has come.
        static void Play()
        {
            if (Remote == null)
            {
                if (!World.Running || Player.m_localPlayer == null) return;
                Vector3 at = Player.m_localPlayer.transform.position;
                foreach (string[] l in lines)
                    if (l[1] == "pos") { at = Vec(l[2].Substring(2)); break; }
                Remote = World.MakePlayer(remoteName, at);
                Remote.GetComponent<ZNetView>().GetZDO().SetOwner(remotePeer);
                Remote.GetComponent<Rigidbody>().isKinematic = true;
            }
            while (next < lines.Count && float.Parse(lines[next][0], CultureInfo.InvariantCulture) <= Time.time - start + 1e-4f)
            {
                string[] l = lines[next++];
                if (l[1] == "pos")
                {
                    float[] r = Floats(l[3]);
                    Remote.transform.position = Vec(l[2].Substring(2));
                    Remote.transform.rotation = new Quaternion(r[0], r[1], r[2], r[3]);
                }
                else if (l[1] == "zdo") SetZdo(l[2], l[3], Parse(l[4]));
                else if (l[1] == "rpc" && ZRoutedRpc.instance != null)
                {
                    long target = long.Parse(l[2], CultureInfo.InvariantCulture);
                    if (target != 0 && target != Net.LocalPeerID) continue;
                    object[] args = new object[l.Length - 4];
                    for (int i = 0; i < args.Length; i++) args[i] = Parse(l[i + 4]);
                    ZRoutedRpc.instance.HandleRoutedRPC(remotePeer, l[3], args);
                }
            }
        }

        // The player's ZDO is the remote player's here; another ZDO of that peer is the one with the same id, unless
        // this peer owns it.
        static void SetZdo(string who, string key, object value)
        {
            ZDO zdo = null;
            if (who == "player") zdo = Remote.GetComponent<ZNetView>().GetZDO();
            else if (ZNetScene.instance != null)
            {
                string[] id = who.Split(':');
                GameObject go = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(id[0]), uint.Parse(id[1])));
                ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                zdo = view != null && !view.IsOwner() ? view.GetZDO() : null;
            }
            if (zdo == null) return;
            if (value is int) zdo.Set(key, (int)value);
            else if (value is float) zdo.Set(key, (float)value);
            else if (value is string) zdo.Set(key, (string)value);
            else if (value is Vector3) zdo.Set(key, (Vector3)value);
        }
    }
}
