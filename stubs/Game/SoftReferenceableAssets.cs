// Stand-in for the host game's SoftReferenceableAssets (AssetID, SoftReference<T>): an asset named by an id; here the reference holds the asset itself.
using System;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public uint u0;
        public uint u1;
        public uint u2;
        public uint u3;

        public AssetID(uint u0, uint u1, uint u2, uint u3)
        {
            this.u0 = u0;
            this.u1 = u1;
            this.u2 = u2;
            this.u3 = u3;
        }

        public bool Equals(AssetID other) => u0 == other.u0 && u1 == other.u1 && u2 == other.u2 && u3 == other.u3;

        public override bool Equals(object obj) => obj is AssetID other && Equals(other);

        public override int GetHashCode() => (int)(u0 ^ (u1 * 31u) ^ (u2 * 961u) ^ (u3 * 29791u));

        public static bool operator ==(AssetID a, AssetID b) => a.Equals(b);

        public static bool operator !=(AssetID a, AssetID b) => !a.Equals(b);

        public override string ToString() => u0.ToString("x8") + u1.ToString("x8") + u2.ToString("x8") + u3.ToString("x8");
    }

    public class SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public T m_asset;

        public SoftReference(AssetID assetID, T asset)
        {
            m_assetID = assetID;
            m_asset = asset;
        }

        // The id is taken from the asset's name.
        public SoftReference(T asset) : this(new AssetID((uint)asset.name.GetStableHashCode(), 0u, 0u, 0u), asset)
        {
        }

        public T Asset => m_asset;

        // The asset is held already; nothing to load.
        public void Load()
        {
        }
    }
}
