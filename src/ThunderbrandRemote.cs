using System.Collections.Generic;
using UnityEngine;

namespace MaceThunderbrand
{
    // Sharing effects with the other players. Effects a player makes on their own screen are sent
    // to the others, who draw them when they happen close enough. Sending and showing can each be
    // switched off in the settings.
    //
    // A thrown mace is shown on the other players' screens where it is on yours, and put away
    // when it stops.
    //
    // Lightning struck onto an enemy is sent with a link to that enemy, and shown on the other
    // players' screens on that enemy.
    //
    // Nothing sent changes anything in the world: it is only drawing.

    internal static class ThunderbrandNet
    {
        internal const int KindSpark = 1;
        internal const int KindBlast = 2;
        internal const int KindMace = 3;
        internal const int KindShock = 4;

        private const string FxRpc = "MaceThunderbrand_FX";
        // Effects are shown only when they happen within this distance of the player watching.
        private const float ShowRange = 140f;

        private static object rpcOwner;
        private static bool failLogged;
        private static readonly HashSet<int> shownLogged = new HashSet<int>();
        private static readonly Dictionary<int, float> shockSent = new Dictionary<int, float>();

        // ----- setting up -----

        internal static void Tick()
        {
            // The routed call object is replaced when a new session starts, so the handler is
            // registered again whenever a different instance appears, and only once per instance.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != rpcOwner)
            {
                rpcOwner = ZRoutedRpc.instance;
                try
                {
                    ZRoutedRpc.instance.Register<ZPackage>(FxRpc, RPC_Fx);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[Net] could not listen for other players' effects: "
                                          + e.GetType().Name + ": " + e.Message);
                }
            }
            ThrowNet.Tick();
        }

        // ----- sending -----

        internal static void Spark(Vector3 point, Vector3 normal)
        {
            SendFx(KindSpark, point, normal, 0f, ZDOID.None, "");
        }

        internal static void Blast(Vector3 point, float radius)
        {
            SendFx(KindBlast, point, Vector3.up, radius, ZDOID.None, "");
        }

        internal static void Mace(string item, Vector3 point, Vector3 normal, bool onWorld)
        {
            // The value slot carries the world-hit flag.
            SendFx(KindMace, point, normal, onWorld ? 1f : 0f, ZDOID.None, item ?? "");
        }

        // Lightning struck onto an enemy: sent with the enemy's link, at most once in a short while.
        internal static void Shock(Character target, float seconds)
        {
            if (target == null) return;
            int id = target.GetInstanceID();
            float last;
            // At most one shock per enemy every 0.7 seconds is sent; for example a second shock
            // 0.4 seconds after the first is dropped.
            if (shockSent.TryGetValue(id, out last) && Time.time - last < 0.7f)
                return;
            // Past 80 entries the whole table is cleared instead of aged out, which at worst lets
            // one extra shock through per enemy.
            if (shockSent.Count > 80) shockSent.Clear();

            ZNetView view = target.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            if (z == null) return;

            // The time is recorded only once the enemy has a valid record, so an enemy without one
            // is tried again next time.
            shockSent[id] = Time.time;
            SendFx(KindShock, target.GetCenterPoint(), Vector3.up, seconds, z.m_uid, "");
        }

        private static void SendFx(int kind, Vector3 point, Vector3 normal,
                                   float value, ZDOID target, string text)
        {
            if (!Plugin.ShareMyEffects.Value) return;
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(LocalId());
                pkg.Write(kind);
                pkg.Write(point);
                pkg.Write(normal);
                pkg.Write(value);
                pkg.Write(target);
                pkg.Write(text ?? "");
                // Target 0 sends the call to every peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, new object[] { pkg });
            }
            catch (System.Exception e)
            {
                // Sending and receiving share one flag, so only the first failure of either is
                // logged.
                if (!failLogged)
                {
                    failLogged = true;
                    Plugin.Log.LogWarning("[Net] could not send an effect to the other players: "
                                          + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        private static long LocalId()
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.GetPlayerID() : 0L;
        }

        // ----- receiving -----

        private static void RPC_Fx(long sender, ZPackage pkg)
        {
            try
            {
                // Fields are read in the same order SendFx writes them, and all are read before
                // any early return so a bad package fails inside the try.
                long senderId = pkg.ReadLong();
                int kind = pkg.ReadInt();
                Vector3 point = pkg.ReadVector3();
                Vector3 normal = pkg.ReadVector3();
                float value = pkg.ReadSingle();
                ZDOID target = pkg.ReadZDOID();
                string text = pkg.ReadString();
                if (!Plugin.ShowOthersEffects.Value) return;

                Player me = Player.m_localPlayer;
                // Routed calls sent to everyone also reach the sender, so the player id in the
                // package is compared to drop our own effects.
                if (me == null || senderId == me.GetPlayerID()) return;   // our own effects are skipped
                // Compared as squares to avoid a square root: 140 squared is 19600.
                if ((point - me.transform.position).sqrMagnitude > ShowRange * ShowRange) return;

                if (kind == KindSpark) ThunderbrandFX.SpawnImpact(point, normal);
                else if (kind == KindBlast) ThunderbrandStrike.SpawnVisuals(point, value);
                else if (kind == KindMace) MaceImpact.PlayLocal(text, point, normal, value > 0.5f);
                else if (kind == KindShock)
                {
                    // The enemy is found by its shared record id, since instance ids differ
                    // between machines; an enemy not loaded here is skipped.
                    GameObject go = ZNetScene.instance != null
                                   ? ZNetScene.instance.FindInstance(target) : null;
                    Character c = go != null ? go.GetComponent<Character>() : null;
                    if (c != null) ThunderbrandShock.Shock(c, value);
                }

                // Each kind is logged only the first time it is shown.
                if (shownLogged.Add(kind))
                    Plugin.Verbose("[Net] showing an effect (kind " + kind + ") from another player");
            }
            catch (System.Exception e)
            {
                if (!failLogged)
                {
                    failLogged = true;
                    Plugin.Log.LogWarning("[Net] could not play an effect from another player: "
                                          + e.GetType().Name + ": " + e.Message);
                }
            }
        }
    }


    // ----- thrown maces -----
    //
    // A mace a player has thrown is shown on the other players' screens: the same head, in the
    // same place, flying the same way. Everything is carried in that player's own record.

    internal static class ThrowNet
    {
        private const string KState = "MaceThunderbrand_State";
        private const string KItem = "MaceThunderbrand_Item";
        private const string KPos = "MaceThunderbrand_Pos";
        private const string KDir = "MaceThunderbrand_Dir";
        private const string KSpin = "MaceThunderbrand_Spin";
        // Thrown maces more than this far from the player are not shown.
        private const float SeeRange = 200f;

        private static readonly Dictionary<Player, RemoteThrown> shown = new Dictionary<Player, RemoteThrown>();
        private static readonly List<Player> gone = new List<Player>();
        private static bool failLogged;

        private static ZDO ZdoOf(Player p)
        {
            if (p == null) return null;
            ZNetView view = p.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        // ----- the throwing side -----

        internal static void Publish(Player p, string item, int state, Vector3 pos, Vector3 dir, float spin)
        {
            if (!Plugin.ShareMyEffects.Value) return;
            try
            {
                ZDO z = ZdoOf(p);
                // Only the owner's own player record is written.
                if (z == null || !z.IsOwner()) return;
                z.Set(KItem, item);
                // State is written last so a watcher that sees a positive state also finds the
                // item, position, direction and spin written with it.
                z.Set(KPos, pos);
                z.Set(KDir, dir);
                z.Set(KSpin, spin);
                z.Set(KState, state);
            }
            catch (System.Exception e)
            {
                LogFailure("share the thrown mace", e);
            }
        }

        internal static void Clear(Player p)
        {
            try
            {
                ZDO z = ZdoOf(p);
                if (z != null && z.IsOwner()) z.Set(KState, 0);
            }
            catch (System.Exception e)
            {
                LogFailure("clear the thrown mace", e);
            }
        }

        // Whether the player has a thrown mace out, either on this screen or as shared by them.
        internal static bool InFlight(Player p)
        {
            if (p == null) return false;
            // The local player's own throw is known directly, without waiting for the shared
            // record to update.
            if (p == Player.m_localPlayer && ThrowSystem.Active != null) return true;
            ZDO z = ZdoOf(p);
            return z != null && z.GetInt(KState, 0) > 0;
        }

        // ----- showing, on the watching side -----

        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            List<Player> all = me != null && Plugin.ShowOthersEffects.Value
                               ? Player.GetAllPlayers() : null;
            if (all == null)
            {
                // With no local player or showing turned off, every copy on screen is put away at
                // once.
                if (shown.Count > 0) RemoveAll();
                return;
            }

            foreach (Player p in all)
            {
                if (p == null || p == me) continue;
                try { Follow(me, p); }
                catch (System.Exception e) { LogFailure("show another player's thrown mace", e); }
            }

            // Any that are no longer there are put away.
            gone.Clear();
            // Players that left, or copies already destroyed, are collected first and removed
            // after, because the dictionary cannot be changed while it is enumerated.
            foreach (KeyValuePair<Player, RemoteThrown> kv in shown)
                if (kv.Key == null || kv.Value == null || !all.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (Player p in gone)
            {
                RemoteThrown t;
                if (shown.TryGetValue(p, out t) && t != null) t.Remove();
                shown.Remove(p);
            }
        }

        private static void Follow(Player me, Player p)
        {
            ZDO z = ZdoOf(p);
            int state = z != null ? z.GetInt(KState, 0) : 0;

            RemoteThrown cur;
            shown.TryGetValue(p, out cur);

            // A zero or missing state means the throw ended: the copy is finished, which may leave
            // a spark.
            if (state <= 0)
            {
                if (cur != null) { cur.Finish(); shown.Remove(p); }
                return;
            }

            Vector3 pos = z.GetVec3(KPos, p.transform.position);
            // A mace out of range is removed without a spark; it is created again if it comes back
            // within 200 units.
            if ((pos - me.transform.position).sqrMagnitude > SeeRange * SeeRange)
            {
                if (cur != null) { cur.Remove(); shown.Remove(p); }
                return;
            }

            Vector3 dir = z.GetVec3(KDir, Vector3.forward);
            float spin = z.GetFloat(KSpin, 0f);

            if (cur == null)
            {
                cur = RemoteThrown.Create(z.GetString(KItem, ""), pos, dir, spin);
                // Create returns null for items with no head model here; nothing is stored, so it
                // is tried again next tick.
                if (cur == null) return;
                shown[p] = cur;
                Plugin.Verbose("[Net] showing " + p.GetPlayerName() + "'s thrown mace");
            }

            cur.Feed(state, pos, dir, spin);
        }

        private static void RemoveAll()
        {
            foreach (KeyValuePair<Player, RemoteThrown> kv in shown)
                if (kv.Value != null) kv.Value.Remove();
            shown.Clear();
        }

        private static void LogFailure(string what, System.Exception e)
        {
            if (failLogged) return;
            failLogged = true;
            Plugin.Log.LogWarning("[Net] could not " + what + ": " + e.GetType().Name + ": " + e.Message);
        }
    }

    // One thrown Thunderbrand mace of another player being shown - a copy of its head, aimed the
    // way it is flying.
    public class RemoteThrown : MonoBehaviour
    {
        private const int Flying = 1;
        private const int Stuck = 3;
        private const int Returning = 4;

        private ThunderbrandHead head;
        private Vector3 centerLocal;
        private Vector3 headDirLocal = Vector3.up;

        // Where it is headed, and how fast it was last seen moving, so it can be carried on
        // between updates.
        private Vector3 target;
        private Vector3 shown;
        private Vector3 lastFed;
        private Vector3 estVelocity;
        private float spin, spinTarget;
        private float lastFeedTime;
        private bool hasFed;
        private bool ended;

        private Vector3 dirTarget = Vector3.forward, dirShown = Vector3.forward;
        private int state = Flying;

        internal static RemoteThrown Create(string itemName, Vector3 pos, Vector3 dir, float spin)
        {
            if (string.IsNullOrEmpty(itemName) || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
            Transform attach = prefab != null ? Plugin.AttachRoot(prefab) : null;
            // Only an item this game has a Thunderbrand head for is shown; anything else is
            // logged once and skipped.
            if (prefab == null || attach == null || attach == prefab.transform ||
                attach.GetComponent<ThunderbrandHead>() == null)
            {
                if (missingLogged.Add(itemName))
                    Plugin.Verbose("[Net] another player threw " + itemName +
                                   ", which this game has no Thunderbrand model for; not shown");
                return null;
            }

            GameObject go = Object.Instantiate(attach.gameObject);
            go.name = "ThunderbrandThrownRemote";
            go.SetActive(true);

            RemoteThrown rt = go.AddComponent<RemoteThrown>();
            rt.Init(pos, dir, spin);
            return rt;
        }

        private static readonly HashSet<string> missingLogged = new HashSet<string>();

        private void Init(Vector3 pos, Vector3 dir, float spinStart)
        {
            head = GetComponent<ThunderbrandHead>();
            if (head != null)
            {
                // The head middle is halfway between base and tip; a near-zero length leaves the
                // direction as up.
                centerLocal = (head.BaseLocal + head.TipLocal) * 0.5f;
                Vector3 d = head.TipLocal - head.BaseLocal;
                if (d.sqrMagnitude > 0.0001f) headDirLocal = d.normalized;
                head.ForceEmit = true;
            }

            target = pos;
            shown = pos;
            lastFed = pos;
            lastFeedTime = Time.time;
            if (dir.sqrMagnitude > 0.01f) { dirTarget = dir.normalized; dirShown = dirTarget; }
            spin = spinStart;
            spinTarget = spinStart;
            hasFed = true;
            Pose();
        }

        internal void Feed(int newState, Vector3 pos, Vector3 dir, float spinValue)
        {
            if (ended) return;
            float now = Time.time;

            // Velocity is worked out only when the position actually changed, so repeated copies
            // of the same position do not read as a stop.
            if ((pos - lastFed).sqrMagnitude > 0.0001f)
            {
                float dt = now - lastFeedTime;
                // Gaps outside 5 to 500 ms give no velocity, since they are too noisy or too
                // stale; the estimate is capped at 80 units a second.
                if (hasFed && dt > 0.005f && dt < 0.5f)
                    estVelocity = Vector3.ClampMagnitude((pos - lastFed) / dt, 80f);
                lastFed = pos;
                lastFeedTime = now;
                target = pos;
            }
            // A mace that has stopped stays where it stopped.
            if (newState == Stuck) { estVelocity = Vector3.zero; target = pos; }

            state = newState;
            if (dir.sqrMagnitude > 0.01f) dirTarget = dir.normalized;
            spinTarget = spinValue;
        }

        private void Update()
        {
            if (ended) return;
            float dt = Time.deltaTime;

            if (state == Stuck)
            {
                // A stuck mace closes on its place quickly: at 60 frames a second each frame
                // covers about 39% of the gap, against about 21% while flying.
                shown = Vector3.Lerp(shown, target, 1f - Mathf.Exp(-30f * dt));
                spin = spinTarget;
            }
            else
            {
                // Until the next update, it is carried on at the speed it was last seen making.
                if (Time.time - lastFeedTime < 0.3f) target += estVelocity * dt;
                shown = Vector3.Lerp(shown, target, 1f - Mathf.Exp(-14f * dt));
                spin += Plugin.SpinSpeed.Value * dt;
            }
            dirShown = Vector3.Slerp(dirShown, dirTarget, 1f - Mathf.Exp(-18f * dt));

            // The head keeps emitting while it moves and stops once stuck.
            if (head != null) head.ForceEmit = state != Stuck;

            Pose();
        }

        private void Pose()
        {
            Vector3 dir = dirShown.sqrMagnitude > 0.0001f ? dirShown.normalized : Vector3.forward;
            Quaternion align = Quaternion.FromToRotation(headDirLocal, dir);
            // The spin axis is at right angles to the flight and to up; flying straight up or down
            // makes it degenerate, so world right is used instead.
            Vector3 axis = Vector3.Cross(dir, Vector3.up);
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.right;
            axis.Normalize();
            transform.rotation = Quaternion.AngleAxis(spin, axis) * align;
            // Whatever part the model is standing on, the head is placed by its own middle.
            transform.position = shown;
            // The model is first placed at the shown point with the new rotation, then moved back
            // by how far its head middle lands from that point, so the head middle ends up exactly
            // on the shown point whatever the model's pivot is.
            transform.position = shown - (transform.TransformPoint(centerLocal) - shown);
        }

        // Puts it away, leaving a spark where it was if it was still coming back.
        internal void Finish()
        {
            // The ended flag makes Finish and Remove safe to call more than once and stops Feed
            // and Update after destroying.
            if (ended) return;
            ended = true;
            if (state == Returning) ThunderbrandFX.SpawnImpact(shown, Vector3.up);
            Object.Destroy(gameObject);
        }

        internal void Remove()
        {
            if (ended) return;
            ended = true;
            Object.Destroy(gameObject);
        }
    }

    // Where the Thunderbrand head is on a mace model, and which way along the mace it points.
    internal sealed class MaceShape
    {
        private const int Slices = 24;

        public bool Valid;
        public Plugin.Span Span;
        public float TipSign = 1f;
        public float Start = 0.55f;
        public bool Measured;
        private List<Vector3> verts = new List<Vector3>();

        // Reads the model under the given attach point.
        public static MaceShape Read(Transform attach, float fallbackStart)
        {
            MaceShape m = new MaceShape { Start = fallbackStart };
            if (attach == null) return m;

            Plugin.Span s = Plugin.Measure(attach, -1);
            if (!s.Valid) return m;

            m.Valid = true;
            m.Span = s;
            m.verts = Collect(attach);

            // The model decides which end is the head: the handle is thin along its length and
            // the head is wide there. Only when that is unclear is the weapon's trail used.
            float sign = 0f, start = -1f;
            // At least one point per slice is needed on average before the width profile is
            // trusted.
            if (m.verts.Count >= Slices) m.Analyze(out sign, out start);

            if (sign == 0f)
            {
                Vector3 h0, h1;
                if (Plugin.TrailHead(attach, out h0, out h1))
                {
                    // Only trusted when the trail is near enough lined up with the mace's long
                    // dimension to mean anything about it.
                    if (Mathf.Abs((h1 - h0)[s.Axis]) > 0.5f * (h1 - h0).magnitude)
                        sign = (h1 - h0)[s.Axis] >= 0f ? 1f : -1f;
                }
            }

            // With no decision from the model or the trail, the head is taken to be at the high
            // end.
            m.TipSign = sign >= 0f ? 1f : -1f;
            if (start > 0f)
            {
                // A measured start is kept within sensible bounds.
                m.Start = Mathf.Clamp(start, 0.30f, 0.80f);
                m.Measured = true;
            }

            Plugin.Verbose("[Head] " + attach.parent.name + ": long axis " + s.Axis +
                           ", head at the " + (m.TipSign > 0f ? "high" : "low") + " end, starts at " +
                           m.Start.ToString("0.000") + (m.Measured ? " (from the model)" : " (estimated)"));
            return m;
        }

        // The model's points, seen from the mace's own attach point.
        private static List<Vector3> Collect(Transform attach)
        {
            List<Vector3> pts = new List<Vector3>();
            MeshFilter[] filters = attach.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh mesh = filters[i].sharedMesh;
                if (mesh == null) continue;
                // Meshes under particle systems are left out so effects do not count as part of
                // the model.
                if (filters[i].GetComponentInParent<ParticleSystem>() != null) continue;
                if (!mesh.isReadable)
                {
                    mesh = MeshReadback.MakeReadable(mesh);
                    if (mesh == null) continue;
                }
                Matrix4x4 toLocal = attach.worldToLocalMatrix * filters[i].transform.localToWorldMatrix;
                Vector3[] v = mesh.vertices;
                // Each mesh is sampled down to about 3000 points; for example 9000 vertices take
                // every third one.
                int skip = Mathf.Max(1, v.Length / 3000);
                for (int j = 0; j < v.Length; j += skip) pts.Add(toLocal.MultiplyPoint3x4(v[j]));
            }
            return pts;
        }

        // Which way along the long axis it widens, and roughly how far along the head begins,
        // from the model's width in slices along the axis.
        private void Analyze(out float sign, out float start)
        {
            sign = 0f;
            start = -1f;
            int axis = Span.Axis;
            float length = Span.Max - Span.Min;
            if (length < 0.001f) return;

            Vector3[] sum = new Vector3[Slices];
            int[] cnt = new int[Slices];
            int[] slab = new int[verts.Count];
            for (int i = 0; i < verts.Count; i++)
            {
                int s = Mathf.Clamp((int)((verts[i][axis] - Span.Min) / length * Slices), 0, Slices - 1);
                slab[i] = s;
                sum[s] += verts[i];
                cnt[s]++;
            }
            float[] rad = new float[Slices];
            for (int i = 0; i < verts.Count; i++)
            {
                int s = slab[i];
                // Every slice used here has at least one point, since its index came from one, so
                // the count is never zero.
                Vector3 mid = sum[s] / cnt[s];
                Vector3 d = verts[i] - mid;
                // The along-axis part is dropped so the radius is just the width across the axis.
                d[axis] = 0f;
                float r = d.magnitude;
                if (r > rad[s]) rad[s] = r;
            }

            int window = 7;
            float low = Mean(rad, 0, window);
            float high = Mean(rad, Slices - window, Slices);
            if (low <= 0f && high <= 0f) return;
            // One end has to be more than 12% wider than the other; otherwise the ends are too
            // alike and the trail decides.
            if (high > low * 1.12f) sign = 1f;
            else if (low > high * 1.12f) sign = -1f;
            else return;

            // Measured from the end opposite to the head.
            float[] fromHandle = new float[Slices];
            for (int i = 0; i < Slices; i++) fromHandle[i] = sign > 0f ? rad[i] : rad[Slices - 1 - i];

            List<float> baseline = new List<float>();
            // The shaft width is the median of slices 2 to 9 from the handle end, skipping the
            // very end and empty slices.
            for (int i = 2; i < 10; i++) if (fromHandle[i] > 0f) baseline.Add(fromHandle[i]);
            if (baseline.Count == 0) return;
            baseline.Sort();
            float shaft = baseline[baseline.Count / 2];

            // The head begins at the first slice from slice 4 on that is 1.6 times the shaft width
            // and whose next slice stays above 1.4 times it; slice 12 of 24 gives a start of 0.5.
            for (int i = 4; i < Slices; i++)
            {
                bool headLike = fromHandle[i] > shaft * 1.6f;
                bool holds = i + 1 >= Slices || fromHandle[i + 1] > shaft * 1.4f || fromHandle[i + 1] <= 0f;
                if (headLike && holds)
                {
                    start = i / (float)Slices;
                    return;
                }
            }
        }

        private static float Mean(float[] a, int from, int to)
        {
            float s = 0f;
            int n = 0;
            // Empty slices, with radius zero, are left out of the average.
            for (int i = from; i < to && i < a.Length; i++) if (a[i] > 0f) { s += a[i]; n++; }
            return n > 0 ? s / n : 0f;
        }

        // The head portion of the mace from a given start fraction, in the mace's own space.
        public Plugin.HeadInfo Head(float start)
        {
            Plugin.HeadInfo h = new Plugin.HeadInfo();
            if (!Valid) return h;
            h.Valid = true;
            h.Span = Span;
            h.TipSign = TipSign;
            h.Start = start;

            int axis = Span.Axis;
            float length = Span.Max - Span.Min;
            float hStart = TipSign >= 0f ? Span.Min + start * length : Span.Max - start * length;
            float hEnd = TipSign >= 0f ? Span.Max : Span.Min;

            List<Vector3> inHead = new List<Vector3>();
            foreach (Vector3 v in verts)
                if (TipSign >= 0f ? v[axis] >= hStart : v[axis] <= hStart) inHead.Add(v);

            Vector3 center = Span.Center;
            float radius = Mathf.Max(0.03f, Span.Width * 0.5f);
            if (inHead.Count >= 4)
            {
                Vector3 lo = inHead[0], hi = inHead[0];
                foreach (Vector3 v in inHead) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
                center = (lo + hi) * 0.5f;
                Vector3 e = hi - lo;
                float across = 0f;
                for (int i = 0; i < 3; i++) if (i != axis) across = Mathf.Max(across, e[i]);
                // The radius takes the larger of the head's width and its length, at least 0.03.
                radius = Mathf.Max(0.03f, Mathf.Max(across, e[axis]) * 0.5f);

                int n = Mathf.Min(40, inHead.Count);
                h.Points = new Vector3[n];
                // Up to 40 points are picked evenly across the head points; the long cast stops
                // the index product from overflowing.
                for (int i = 0; i < n; i++) h.Points[i] = inHead[(int)((long)i * inHead.Count / n)];
            }

            Vector3 baseP = center; baseP[axis] = hStart;
            Vector3 tipP = center; tipP[axis] = hEnd;
            Vector3 mid = center; mid[axis] = (hStart + hEnd) * 0.5f;

            h.Base = baseP;
            h.Tip = tipP;
            h.Center = mid;
            h.Radius = radius;
            return h;
        }
    }

    // A mace given a Thunderbrand version: the item it is based on, its name, where it is made,
    // and how far along the mace the head begins.
    internal sealed class MaceDef
    {
        public readonly string BaseName;
        public readonly string DisplayName;
        public readonly string Station;
        public readonly int StationLevel;
        public readonly float HeadStart;
        public readonly bool Known;

        private MaceDef(string baseName, string displayName, string station, int stationLevel,
                        float headStart, bool known = true)
        {
            BaseName = baseName;
            DisplayName = displayName;
            Station = station;
            StationLevel = stationLevel;
            HeadStart = headStart;
            Known = known;
        }

        // A mace not in the list below, made at the forge with the usual head start.
        internal static MaceDef Auto(string baseName, string displayName)
        {
            return new MaceDef(baseName, displayName, "forge", 3, 0.55f, false);
        }

        public static readonly MaceDef[] All = new MaceDef[]
        {
            new MaceDef("Club", "Thunderbrand Club", "piece_workbench", 1, 0.5f, true),
            new MaceDef("MaceBronze", "Thunderbrand Bronze Mace", "forge", 1, 0.55f, true),
            new MaceDef("MaceIron", "Thunderbrand Iron Mace", "forge", 3, 0.55f, true),
            new MaceDef("MaceSilver", "Thunderbrand Frostner", "forge", 4, 0.55f, true),
            new MaceDef("MaceNeedle", "Thunderbrand Porcupine", "forge", 4, 0.55f, true),
            new MaceDef("MaceGold", "Thunderbrand Nord Mace", "blackforge", 2, 0.55f, true),
            new MaceDef("SledgeStagbreaker", "Thunderbrand Stagbreaker", "forge", 2, 0.62f, true),
            new MaceDef("SledgeIron", "Thunderbrand Iron Sledge", "forge", 3, 0.62f, true),
            new MaceDef("SledgeDemolisher", "Thunderbrand Demolisher", "blackforge", 1, 0.62f, true),
            new MaceDef("SledgeGold", "Thunderbrand Nord Sledge", "blackforge", 2, 0.62f, true),
        };
    }

    // What was changed on the weapons for a secondary swap, kept so it can be put back.
    internal sealed class SecondarySwap
    {
        public ItemDrop.ItemData.SharedData Shared;
        public Attack Primary;
        public object AttackBefore;
        public bool Done;
    }
}
