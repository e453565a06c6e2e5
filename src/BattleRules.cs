using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim {
  /// <summary>
  /// The rules of the court's comradeship. The einherjar may fell one
  /// another, so they can. A blow between two of them lands, but blunted
  /// sharply, and what does land is otherwise as the game would have it, so
  /// armour still answers a sword as it always has. No one outside the
  /// battle can hurt one of them.
  /// <para>The other two are for what a fight is, not for who may be struck:
  /// an einherjar at battle always turns with its aim, and it is dressed in
  /// its kit before the game hands out its default items.</para>
  /// </summary>
  static class BattleRules {
    /// <summary>
    /// Average friendly blow before armour; each hit rolls 0.75 to 1.25 of it, so 19.5 to 32.5.
    /// </summary>
    const float Blow = 26f;
    const float Push = .15f;

    [HarmonyLib.HarmonyPatch(typeof(BaseAI), "IsEnemy",
      new System.Type[] { typeof(Character), typeof(Character) })]
    static class Foes {
      /// <summary>
      /// Who the court is reckoned to be enemies with. Once either side is of
      /// the court, only two of the court can be enemies, and then only as
      /// they themselves say.
      /// </summary>
      static bool Prefix(Character __0, Character __1, ref bool __result) {
        // With no battle running, or a side missing, the game's own answer stands.
        if (EinherjarFighter.Battle.Count == 0 || (Object)__0 == null
            || (Object)__1 == null) {
          return true;
        }
        bool firstInBattle = EinherjarFighter.Battle.TryGetValue(__0, out EinherjarFighter a);
        bool secondInBattle = EinherjarFighter.Battle.TryGetValue(__1, out EinherjarFighter b);
        // Neither side is of the court, so the game decides.
        if (!firstInBattle && !secondInBattle) {
          return true;
        }
        // One side of the court and one outside are never enemies, and neither is a fighter whose
        // entry has been destroyed.
        __result = firstInBattle && secondInBattle && (Object)a != null && (Object)b != null && a.Foes(b);
        return false;
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Blows {
      static bool Prefix(Character __instance, HitData __0) {
        if (EinherjarFighter.Battle.Count == 0 || (object)__0 == null
            || !EinherjarFighter.Battle.ContainsKey(__instance)) {
          return true;
        }
        Character attacker = __0.GetAttacker();
        if ((Object)attacker == null || !EinherjarFighter.Battle.ContainsKey(attacker)) {
          // Returning false skips Damage entirely, so the hit does nothing at all.
          return false; // only the court may hurt the court
        }

        // A court's own blow meets mail's own answer, as every blow does:
        // the raw harm is scaled so that what is left after the armour is
        // about the blow's worth among friends.
        __0.m_pushForce *= Push;
        float full = __0.GetTotalDamage();
        if (full <= 0f) {
          // With nothing to scale, the hit passes as it is, which also avoids dividing by zero.
          return true;
        }
        float blow = Blow * Random.Range(.75f, 1.25f);
        float armour = Mathf.Max(0f, __instance.GetBodyArmor());
        // The two branches meet at armour == blow, both giving 2 * blow. With blow 26 and armour
        // 10 the raw harm is 36; with armour 40 it is sqrt(4160), about 64.5.
        float abs = armour <= blow ? blow + armour : Mathf.Sqrt(4f * blow * armour);
        // Every damage type is scaled alike so the total becomes abs: a full of 80 and an abs of
        // 36 scale each by 0.45.
        __0.m_damage.Modify(abs / full);
        if (Random.value < .35f && (Object)ValhallaPeople.Current != null) {
          ValhallaPeople.Current.Cheer();
        }
        return true;
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.AlwaysRotateCamera))]
    static class Facing {
      /// <summary>
      /// One of the court at battle always turns with its aim. This says
      /// nothing else, so is only felt where the court is at battle.
      /// </summary>
      static void Postfix(Character __instance, ref bool __result) {
        // This only ever raises the result to true; it never turns a true off.
        if (!__result && EinherjarFighter.Battle.Count > 0
            && EinherjarFighter.Battle.ContainsKey(__instance)) {
          __result = true;
        }
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems))]
    static class Dressed {
      /// <summary>
      /// The kit is put on before the game gives its default items.
      /// </summary>
      static void Prefix(Humanoid __instance) {
        if (EinherjarFighter.Battle.Count > 0
            && EinherjarFighter.Battle.TryGetValue(__instance, out EinherjarFighter fighter)
            && (Object)fighter != null) {
          // Runs in the prefix, so the kit is on before the defaults are given.
          fighter.Dress(__instance);
        }
      }
    }
  }
}
