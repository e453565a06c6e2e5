// Stand-in for Jotunn's CustomPrefab (Jotunn.Entities): a prefab the mod adds to the game's prefab table.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>Kept as given; the stand-in's prefabs hold real references, nothing to fix.</summary>
        public bool FixReference { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public bool IsValid()
        {
            return Prefab != null && !string.IsNullOrEmpty(Prefab.name);
        }

        public override string ToString()
        {
            return Prefab != null ? Prefab.name : "(no prefab)";
        }
    }
}
