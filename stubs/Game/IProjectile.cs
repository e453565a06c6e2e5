// Stand-in for the host game's IProjectile (global namespace): something launched by a character
// (a projectile, an area effect) that is told who launched it and with what hit.
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}
