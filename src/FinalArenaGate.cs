using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// An ice gate that clears once its story key is set.  Checked every
    /// second; when the key turns up after the first check, the ice breaks
    /// with the destroyed-ice effects at the middle point.
    /// </summary>
    internal class FinalArenaGate : MonoBehaviour
    {
        // Burst prefabs spawned when the ice breaks.
        static readonly string[] breaking={"vfx_ice_destroyed","fx_frostcloud","sfx_ice_destroyed","sfx_rock_destroyed"};

        [SerializeField] internal string key;
        [SerializeField] internal Vector3 middle;

        /// <summary>
        /// First check after half a second, then one each second.
        /// </summary>
        void OnEnable() => InvokeRepeating(nameof(Check),.5f,1f);
        void OnDisable() => CancelInvoke(nameof(Check));

        /// <summary>
        /// The first check only sets the ice and spawns no burst, so a gate already open on load
        /// opens silently.
        /// </summary>
        bool open,seen;
        void Check() {
            // Key-less ice never opens.
            bool flag=!string.IsNullOrEmpty(key) && Story.Key(key);
            // After the first check, nothing runs until the key changes.
            if(seen && flag==open) return;
            var ice=transform.Find("Ice");
            // If the key is cleared again, the ice comes back without effects.
            if(ice!=null) ice.gameObject.SetActive(!flag);

            if(seen) {
                if(flag && ZNetScene.instance!=null) {
                    // middle is in the parent's local space. Without a parent it is used as a
                    // world position.
                    var at=transform.parent!=null?transform.parent.TransformPoint(middle):middle;
                    foreach(string fx in breaking) {
                        var prefab=ZNetScene.instance.GetPrefab(fx);
                        if(prefab!=null) Instantiate(prefab,at,Quaternion.identity);
                    }
                }
            }
            open=flag; seen=true;
        }
    }
}
