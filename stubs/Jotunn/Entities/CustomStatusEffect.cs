// Stand-in for Jotunn's CustomStatusEffect (Jotunn.Entities): a status effect the mod adds to ObjectDB.
namespace Jotunn.Entities
{
    /// <summary>
    /// Wraps a status effect; valid only when it is non-null and named.
    /// </summary>
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public bool IsValid()
        {
            return StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);
        }

        public override string ToString()
        {
            return StatusEffect != null ? StatusEffect.name : "(no status effect)";
        }
    }
}
