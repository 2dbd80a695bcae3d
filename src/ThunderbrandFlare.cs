using UnityEngine;

namespace MaceThunderbrand {
    // The gear's light-up: a quick ring of arc flashes from the body, a few rising ones,
    // a burst of sparks and a light flash. It plays when a player's gear first lights up
    // while the Thunderbrand is held.
    internal static class ThunderbrandFlare {
        /// <summary>
        /// Does nothing while Volt isn't ready.
        /// </summary>
        internal static void Play(Transform player) {
            if (player == null || !Volt.Ready) return;
            Vector3 c = player.position;

            float phase = UnityEngine.Random.value * 360f;
            // Six arcs spaced 60° apart around a random starting angle, each jittered by ±12°.
            // They run from chest height outward to between 1.5 and 2.4 m from the body.
            for (int i = 0; i < 6; i++) {
                float a = (phase + i * 60f + UnityEngine.Random.Range(-12f, 12f)) * Mathf.Deg2Rad;
                Vector3 ring = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 start = c + Vector3.up * UnityEngine.Random.Range(0.8f, 1.5f) + ring * 0.2f;
                Vector3 end = c + ring * UnityEngine.Random.Range(1.5f, 2.4f) + Vector3.up * UnityEngine.Random.Range(0f, 0.3f);
                BoltFlash.Spawn(start, end, 0.035f, 0.22f, 0.4f, 8);
            }
            // Three more arcs rise from the body, climbing 1.8 to 3 m.
            for (int i = 0; i < 3; i++) {
                Vector3 o = c + Vector3.up * UnityEngine.Random.Range(0.2f, 1.2f) + UnityEngine.Random.insideUnitSphere * 0.25f;
                Vector3 t = o + Vector3.up * UnityEngine.Random.Range(1.8f, 3f) + UnityEngine.Random.insideUnitSphere * 0.5f;
                BoltFlash.Spawn(o, t, 0.03f, 0.2f, 0.35f, 8);
            }

            Volt.SparkBurst(c + Vector3.up * 0.1f, Vector3.up, 60, 2f, 6f, 0.03f, 0.08f, 0.3f, 0.8f, 70f, 0.4f);
            // The flash scales with the light multiplier. A negative multiplier is clamped to 0.
            Volt.Flash(c + Vector3.up * 1.0f, 3f * Mathf.Max(0f, Plugin.LightMultiplier.Value), 7f, 0.4f);
        }
    }
}
