/*
 * Draws a ground ring with a LineRenderer and animates it. Make sets the ring up and draws it
 * once. Update then runs a wind-up, in which the ring grows wider, redder and more opaque, until
 * Burst records a time. After that the ring expands and fades for BurstTime seconds, then destroys
 * itself. Every redraw snaps the points to the ground, and if Burst never comes the object removes
 * itself one second after the wind-up ends.
 */
using UnityEngine;

namespace IslandsOfValheim
{
    // Ground telegraph for a ground slam: a ring that winds up with the slam over a fixed radius
    // and bursts out when the slam lands.
    internal class SlamRing : MonoBehaviour
    {
        private const int Points = 72;
        private const float BurstTime = 0.4f;
        private LineRenderer line;
        private Vector3 centre;
        private float radius;
        private float born;
        private float windup;
        /// <summary>
        /// A negative value means no burst yet, which is what Update's branch tests.
        /// </summary>
        private float burstAt = -1f;
        /// <summary>
        /// One material is shared by all rings and is created by the first Make that finds a
        /// shader.
        /// </summary>
        private static Material material;

        internal static SlamRing Make(Vector3 centre, float radius, float windup)
        {
            var go = new GameObject("IoV_SlamRing");
            var ring = go.AddComponent<SlamRing>();
            ring.centre = centre;
            ring.radius = radius;
            ring.windup = windup;
            ring.born = Time.time;
            ring.line = go.AddComponent<LineRenderer>();
            ring.line.useWorldSpace = true;
            ring.line.loop = true;
            ring.line.positionCount = Points;
            ring.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.line.receiveShadows = false;
            if (material == null)
            {
                Shader shader = null;
                // The first shader name that resolves wins; if none resolves, the line keeps its
                // default material.
                foreach (string name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Unlit/Transparent" })
                    if ((shader = Shader.Find(name)) != null) break;
                if (shader != null) material = new Material(shader);
            }
            if (material != null) ring.line.sharedMaterial = material;
            ring.Draw(radius, 0.12f, new Color(1f, 0.8f, 0.3f, 0.3f));
            return ring;
        }

        internal void Burst() => burstAt = Time.time;

        private void Draw(float r, float width, Color colour)
        {
            line.startWidth = line.endWidth = width;
            line.startColor = line.endColor = colour;
            for (int i = 0; i < Points; i++)
            {
                float a = i * Mathf.PI * 2f / Points;
                var p = centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // Casts 5 units down from 2 above each point, so ground within 2 above to 3 below
                // the centre is hit; otherwise the point keeps the centre's height.
                if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out var hit, 5f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore))
                    p.y = hit.point.y;
                // A small lift keeps the line from sinking into the surface.
                line.SetPosition(i, p + Vector3.up * 0.06f);
            }
        }

        private void Update()
        {
            if (burstAt < 0f)
            {
                // wind-up: the line widens and brightens, pulsing a little faster as it charges
                float t = Mathf.Clamp01((Time.time - born) / windup);
                // The frequency rises from 6 rad/s at t=0 to 20 at t=1, and pulse swings between
                // 0.5 and 1.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * (6f + 14f * t));
                var c = Color.Lerp(new Color(1f, 0.82f, 0.3f), new Color(1f, 0.35f, 0.1f), t);
                c.a = Mathf.Lerp(0.3f, 0.95f, t) * pulse;
                Draw(radius, Mathf.Lerp(0.1f, 0.22f, t), c);
                if ((Time.time - born) > windup + 1f) Destroy(gameObject); // safety net if the slam never fires
            }
            else
            {
                // burst: expand + fade
                float t = (Time.time - burstAt) / BurstTime;
                if (t >= 1f) { Destroy(gameObject); return; }
                var c = new Color(1f, 0.75f, 0.35f, 1f - t);
                // With radius 4, at t=0.5 the ring is drawn at Lerp(0.6, 4.6, 0.5) = 2.6 with
                // width 0.325.
                Draw(Mathf.Lerp(0.6f, radius * 1.15f, t), Mathf.Lerp(0.5f, 0.15f, t), c);
            }
        }
    }
}
