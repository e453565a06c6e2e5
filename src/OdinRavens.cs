using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Odin's ravens, Hugin and Munin, as local figures: the game's black bird with its scripts,
    /// bodies and colliders stripped, so it only looks and flaps. Ægir's hall steers its Hugin
    /// itself; Circle sends a few of them round a spot for a while and then away.
    /// </summary>
    internal static class OdinRavens
    {
        /// <summary>
        /// The bird the ravens are made from, the same the large swamp islets keep in their air.
        /// </summary>
        const string Bird = "Crow";
        static GameObject holder;

        /// <summary>
        /// A raven at a world point, facing the world's forward, or null when the game has no such
        /// bird. It has no parent; the caller places, moves and destroys it.
        /// </summary>
        internal static GameObject Make(Vector3 at)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Bird);
            if (prefab == null)
            {
                Plugin.Debug("Odin's ravens: no " + Bird + " to make them from");
                return null;
            }

            // Made under an inactive holder, so the bird's scripts never wake (no AI, no network
            // object) before they are stripped.
            if (holder == null)
            {
                holder = new GameObject("IoV_RavenHolder");
                holder.SetActive(false);
            }

            GameObject raven = Object.Instantiate(prefab, holder.transform, false);
            raven.name = "IoV_OdinRaven";
            // Scripts go in passes, last first, since a component can't be destroyed while another
            // still needs it; at most six passes. Its sounds and animation events stay.
            for (int pass = 0; pass < 6; pass++)
            {
                bool removed = false;
                MonoBehaviour[] scripts = raven.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    if (scripts[i] is ZSFX || scripts[i] is AnimationEffect) continue;

                    Object.DestroyImmediate(scripts[i]);
                    removed = true;
                }
                if (!removed) break;
            }
            foreach (Rigidbody body in raven.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
            foreach (Collider collider in raven.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);

            raven.transform.SetParent(null, false);
            raven.transform.SetPositionAndRotation(at, Quaternion.identity);
            raven.transform.localScale = prefab.transform.localScale;
            return raven;
        }

        /// <summary>
        /// count ravens come with feathers and a caw, circle radius metres round a point height
        /// metres above centre, a lap every lap seconds, spread evenly round the circle and a
        /// little apart in height, and after seconds go the way they came. Run as a coroutine;
        /// stopped early, it still takes them away.
        /// </summary>
        internal static IEnumerator Circle(Vector3 centre, float seconds, int count, float radius, float height, float lap)
        {
            List<GameObject> ravens = new List<GameObject>();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    GameObject raven = Make(centre + Vector3.up * height);
                    if (raven == null) break;

                    Flap(raven);
                    ravens.Add(raven);
                }
                if (ravens.Count == 0) yield break;

                Vector3 over = centre + Vector3.up * height;
                RanPrice.LocalFx("vfx_raven_feathers", over);
                RanPrice.LocalFx("sfx_raven_kaw", over);
                for (float t = 0f; t < seconds; t += Time.deltaTime)
                {
                    for (int i = 0; i < ravens.Count; i++)
                    {
                        if (ravens[i] == null) continue;

                        // Each keeps its own place on the circle, 0.35 m above the one before,
                        // and bobs 0.2 m out of step with the others.
                        float a = (i / (float)ravens.Count + t / Mathf.Max(0.1f, lap)) * Mathf.PI * 2f;
                        Vector3 at = centre + new Vector3(Mathf.Cos(a) * radius,
                            height + i * 0.35f + 0.2f * Mathf.Sin(t * 1.7f + i), Mathf.Sin(a) * radius);
                        Vector3 ahead = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                        ravens[i].transform.SetPositionAndRotation(at, Quaternion.LookRotation(ahead));
                    }
                    yield return null;
                }
            }
            finally
            {
                foreach (GameObject raven in ravens)
                {
                    if (raven == null) continue;

                    Vector3 gone = raven.transform.position;
                    Object.Destroy(raven);
                    RanPrice.LocalFx("fx_raven_despawn", gone);
                    RanPrice.LocalFx("vfx_raven_feathers", gone);
                }
            }
        }

        // Every bool switch of the bird's animator that speaks of flying or flapping is set.
        static void Flap(GameObject raven)
        {
            Animator animator = raven.GetComponentInChildren<Animator>(true);
            if (animator == null) return;

            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (p.type != AnimatorControllerParameterType.Bool) continue;

                string name = p.name.ToLowerInvariant();
                if (name.Contains("fly") || name.Contains("flap")) animator.SetBool(p.name, true);
            }
        }
    }
}
