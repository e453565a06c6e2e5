/*
 * Builds a character prefab from a clone of the game's player body and runs each copy of it as a
 * dressed figure that stands, sits, holds items, swings, blocks and emotes, drawn solid or as one
 * of two ghost styles. Register strips the clone down to its network view and equipment visuals.
 * Settings reach a new copy through the static Next fields, which Awake reads and resets, so they
 * must be set just before instantiating. A networked copy keeps them in ZDO keys, while a local
 * copy made with MakeLocal or SitOn has no ZDO and keeps its Look. Each frame Update drives the
 * animator, emotes and the swing and block sounds, and for ghosts replaces materials with
 * see-through ones on painted textures. Detail, called from outside with a distance, sets shadows,
 * cloth, rendering and animation by range.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    // A person made from the player's own body: dressed, posing, sitting, and
    // drawn either solid or as a ghost.
    internal class SpiritHuman : MonoBehaviour
    {
        /// <summary>
        /// The one name used to register the prefab and to look it up again in MakeLocal and
        /// SpawnTest.
        /// </summary>
        internal const string PrefabName = "IoV_Spirit";

        /// <summary>
        /// Appearance handed to Dress; item, hair and beard names become stable hashes there, and
        /// an empty name becomes 0, so nothing is worn in that slot.
        /// </summary>
        internal class Look
        {
            /// <summary>
            /// Index into the equipment's model list; BodyTexture checks it against that list
            /// before use.
            /// </summary>
            internal int Model;
            internal string Hair = "", Beard = "";
            internal string Helmet = "", Chest = "", Legs = "", Shoulder = "";
            internal bool GhostHairColour;            // a ghost's hair and beard keep their own colour
            /// <summary>
            /// Red, green and blue in x, y and z, given to SetHairColor and also used to tint ghost
            /// hair.
            /// </summary>
            internal Vector3 HairColor = new Vector3(0.6f, 0.45f, 0.3f);  // browns
            internal Vector3 SkinColor = Vector3.one;
            /// <summary>
            /// Fraction of the way from the darkened hair colour toward Wash; 0 keeps the hair
            /// colour, 1 gives the wash colour.
            /// </summary>
            internal float GhostHairPale = 0.35f;
            internal float GhostHairAlpha = 0.62f;
        }
        /// <summary>
        /// Read and cleared by the Awake of the next copy made; null there means the default hair
        /// and beard.
        /// </summary>
        internal static Look NextLook;

        /// <summary>
        /// Stand or Sit; reset to Stand once read.
        /// </summary>
        internal static int NextPose;
        internal static string NextSitAnimation = "";
        internal const int Stand = 0, Sit = 1;
        /// <summary>
        /// KeySet marks that the owner has already written the other keys, so a copy loaded again
        /// keeps its stored settings rather than taking whatever the Next fields hold then.
        /// </summary>
        private const string KeySet = "IoVSpirit.set", KeyPose = "IoVSpirit.pose",
                             KeySitAnim = "IoVSpirit.sitanim", KeyGhost = "IoVSpirit.ghost";
        /// <summary>
        /// Name of an animator bool held on every frame while the pose is Sit.
        /// </summary>
        private string sitAnim = "";

        // How it is drawn: solid (the body unchanged), soft (see-through, with a
        // depth shell behind it), shade (a flat tint).
        internal const int Solid = 0, GhostSoft = 1, GhostShade = 3;
        internal int GhostStyle => ghost;
        /// <summary>
        /// Reset to GhostSoft after each read, so a caller that sets nothing gets a soft ghost.
        /// </summary>
        internal static int NextGhost = GhostSoft;
        private int ghost;
        /// <summary>
        /// Renderers already given ghost materials, depth shells included; Ghostly skips them, and
        /// Fade and GhostDetail go over them.
        /// </summary>
        private readonly HashSet<Renderer> ghosted = new HashSet<Renderer>();
        /// <summary>
        /// Time of the first ghost pass, -1 before it; passes stop 10 seconds later and Settle
        /// waits 11.
        /// </summary>
        private float ghostSince = -1f;
        /// <summary>
        /// Only local copies take it; both branches of Awake clear it.
        /// </summary>
        internal static Color? NextTint;
        /// <summary>
        /// When set, its alpha replaces the ghost's see-through alpha and its colour replaces the
        /// glow colour and the shade colour.
        /// </summary>
        private Color? tint;

        /// <summary>
        /// Both the distance where detail level 0 ends and the culling length given to MagicaCloth
        /// capes, so capes stop where shadows and cloth stop.
        /// </summary>
        private const float CapeStill = 14f;
        /// <summary>
        /// Fade ratio written into the MagicaCloth culling settings next to the length.
        /// </summary>
        private const float CapeFade = 0.2f;
        private const float HairAlpha = 0.62f;

        private ZNetView nview;
        private VisEquipment vis;
        private Animator animator;
        private Light glow;
        private int pose;
        /// <summary>
        /// Set only on the local path of Awake; networked copies leave it null, so Settle never
        /// freezes them and BodyTexture reads their ZDO instead.
        /// </summary>
        private Look look;                // the dressed look of a local one

        /// <summary>
        /// Given to the animator as forward_speed every frame it runs.
        /// </summary>
        internal float walking;           // forward speed in the walk animation

        /// <summary>
        /// Awake sets it one second ahead, so the first ghost pass waits a second.
        /// </summary>
        private float nextGhostCheck;
        /// <summary>
        /// Materials this copy created; OnDestroy destroys them.
        /// </summary>
        private readonly List<Material> made = new List<Material>();
        /// <summary>
        /// False until the first ghost pass; until then Update hides every renderer not yet
        /// ghosted, and GhostDetail does nothing.
        /// </summary>
        private bool shown;
        private bool up;                  // has had its first animator frame
        internal static bool KeepDressing; // when set, the equipment is never frozen
        /// <summary>
        /// The reflection lookup for MagicaCloth runs once per process and its result is shared by
        /// all copies.
        /// </summary>
        private static bool magicaLooked;
        private static Type magicaType;
        private static PropertyInfo magicaData;
        private static FieldInfo magicaCulling, cullingLength, cullingFade, sliderUse, sliderValue;
        private static MethodInfo magicaChanged;
        /// <summary>
        /// Throttles cape checks in Settle to one each half second.
        /// </summary>
        private float nextCapeLook;
        /// <summary>
        /// Cape components already given culling settings; one that failed is left out and tried
        /// again next time.
        /// </summary>
        private readonly HashSet<Component> capesTold = new HashSet<Component>();
        /// <summary>
        /// -1 until Settle first runs, then the time eight seconds later when the equipment may be
        /// frozen.
        /// </summary>
        private float settleAt = -1f;
        /// <summary>
        /// Glow intensity at full strength, which Fade scales.
        /// </summary>
        private float glowFull;
        /// <summary>
        /// The last factor given to Fade; materials made later by Ghostly start at this fraction of
        /// their alpha.
        /// </summary>
        private float fade = 1f;
        /// <summary>
        /// The emote's name without its prefix; Emoting looks for a parameter "emote_" plus this
        /// name.
        /// </summary>
        internal string emote = "";
        /// <summary>
        /// Seconds since the trigger was fired; -1 means it is still to be fired, or fired again
        /// after it failed to start.
        /// </summary>
        private float emoteTime = -1f;
        /// <summary>
        /// Hash of the state the animator was in before the trigger, so Holding can tell whether
        /// the emote began.
        /// </summary>
        private int emoteIdle;
        /// <summary>
        /// Once true, a trigger emote is neither fired nor checked again.
        /// </summary>
        private bool emoteHeld;
        /// <summary>
        /// Set by the first call to Fade; after that Ghostly gives hair and beard no depth shell.
        /// </summary>
        private bool fades;
        /// <summary>
        /// Static across copies: each message key goes in once, so each missing or held emote is
        /// logged once per process; held ones are keyed with a leading "~".
        /// </summary>
        private static readonly HashSet<string> emoteMissing = new HashSet<string>();

        // The player prefab cloned, stripped of all but its network view and
        // equipment visuals, with this added.
        internal static void Register()
        {
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            if (player == null) { Plugin.Log.LogWarning("Spirits: no Player prefab"); return; }
            // The clone starts with every component of the player prefab; the loop below removes
            // all scripts but two.
            GameObject body = PrefabManager.Instance.CreateClonedPrefab(PrefabName, player);

            // Scripts that others depend on go only once those are gone, so this is repeated.
            for (int pass = 0; pass < 6; pass++)
            {
                // A script another one depends on can't go while that one is there; going
                // backwards removes later components and deeper children first, and a pass that
                // removed something is followed by another, up to six.
                bool removed = false;
                MonoBehaviour[] scripts = body.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = scripts.Length - 1; i >= 0; i--)
                    if (!(scripts[i] is ZNetView) && !(scripts[i] is VisEquipment))
                    {
                        DestroyImmediate(scripts[i]);
                        removed = true;
                    }
                if (!removed) break;
            }
            // Physics parts go entirely; MakeLocal adds a capsule back only for solid local
            // copies.
            foreach (Rigidbody rb in body.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
            foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
            // With root motion off, animations move the bones but never the object itself.
            foreach (Animator a in body.GetComponentsInChildren<Animator>(true)) a.applyRootMotion = false;

            // Persistent, so networked copies are kept with the world and their ZDO keys survive a
            // reload.
            body.GetComponent<ZNetView>().m_persistent = true;
            VisEquipment equipment = body.GetComponent<VisEquipment>();
            // The Player script was among those removed above, so the equipment's link to it is
            // cleared.
            if (equipment != null) equipment.m_playerComponent = null;
            body.AddComponent<SpiritHuman>();
            // Registered with Jotunn so the network scene can find it by name, as SpawnTest does.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(body, false));
            Plugin.Log.LogInfo("Spirits: IoV_Spirit made from the player's body (" + body.GetComponentsInChildren<Renderer>(true).Length + " renderers)");
        }

        // The held items: their animation stance, swing and sounds.
        internal void Holding(string right, string left)
        {
            // Names are looked up in ObjectDB; an empty or unknown name gives null.
            ItemDrop.ItemData.SharedData r = Shared(right);
            ItemDrop.ItemData.SharedData l = Shared(left);
            rightShared = r; leftShared = l;
            // The left item decides the stance when there is one, a torch there giving 6; only
            // with nothing in the left hand does the right item decide; with neither, the stance
            // is left as it was.
            if (l != null) stance = l.m_itemType == ItemDrop.ItemData.ItemType.Torch ? 6 : (int)l.m_animationState;
            else if (r != null) stance = (int)r.m_animationState;
            // The attack animation and its chain length are taken only from a right item with an
            // attack, and Strike uses them.
            if (r?.m_attack != null) { attack = r.m_attack.m_attackAnimation ?? ""; chain = r.m_attack.m_attackChainLevels; }
        }

        /// <summary>
        /// Static: filled once from the animator of whichever copy asks first, then used by every
        /// copy.
        /// </summary>
        private static Dictionary<string, AnimatorControllerParameterType> parameters;

        // Set when the animator comes back on, so a bool emote is played through again.
        private bool settle;

        // Only parameters the controller has are set.
        private void SetBool(string name, bool value)
        {
            if (Has(name, AnimatorControllerParameterType.Bool)) animator.SetBool(name, value);
        }
        private void SetFloat(string name, float value)
        {
            if (Has(name, AnimatorControllerParameterType.Float)) animator.SetFloat(name, value);
        }
        private void SetInt(string name, int value)
        {
            if (Has(name, AnimatorControllerParameterType.Int)) animator.SetInteger(name, value);
        }

        // The emote, as a bool held on, or as a trigger played once and frozen.
        private void Emoting(bool first)
        {
            // With no emote set, nothing is done.
            if (string.IsNullOrEmpty(emote)) return;
            string wanted = "emote_" + emote;

            // A bool emote is simply held on every frame; when GhostDetail has just turned the
            // animator back on, two steps of 2.5 seconds carry it straight into the held pose.
            if (Has(wanted, AnimatorControllerParameterType.Bool))
            {
                animator.SetBool(wanted, true);
                if (settle) { settle = false; animator.Update(2.5f); animator.Update(2.5f); }
                return;
            }
            // Cleared here so it can't linger for an emote that is not a bool.
            settle = false;

            // A trigger emote is fired once, then Holding freezes it or lets it loop.
            if (Has(wanted, AnimatorControllerParameterType.Trigger))
            {
                if (emoteHeld) return;
                if (emoteTime < 0f)
                {
                    // The state before firing is kept, so Holding can tell whether the animator
                    // has left it.
                    emoteIdle = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
                    animator.ResetTrigger("emote_stop");
                    animator.SetTrigger(wanted);
                    emoteTime = 0f;
                    // On the animator's first frame the emote is run ahead in steps of 0.1
                    // seconds, up to 60 steps or six seconds, stopping as soon as it is held, so
                    // the copy is first seen already posed.
                    if (first) for (int i = 0; i < 60 && !emoteHeld; i++)
                    {
                        animator.Update(0.1f); emoteTime += 0.1f; Holding();
                    }
                    return;
                }
                // On later frames the time grows by each frame's length and Holding is asked
                // again.
                emoteTime += Time.deltaTime;
                Holding();
                return;
            }
            // Neither a bool nor a trigger by that name: logged once per emote.
            if (emoteMissing.Add(emote)) Plugin.Debug("Spirits: the body has no emote " + emote);
        }

        // How long an emote plays before it is frozen.
        private static float HoldAt(string emote)
        {
            // A bow is frozen at 0.9 seconds, every other emote at 1.8.
            return emote == "bow" ? 0.9f : 1.8f;
        }
        private void Holding()
        {
            // During a transition the state info is not yet the target's, so nothing is decided.
            if (animator.IsInTransition(0)) return;
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            // Still in the state from before the trigger: after 1.5 seconds emoteTime goes back to
            // -1, so Emoting fires the trigger again next frame.
            if (state.fullPathHash == emoteIdle) { if (emoteTime > 1.5f) emoteTime = -1f; return; }
            // A looping animation is left to loop.
            if (state.loop) { emoteHeld = true; if (emoteMissing.Add("~" + emote)) Plugin.Debug("Spirits: emote " + emote + " held by its own loop"); return; }
            // A state that does not loop is frozen by setting the animator's speed to 0 once
            // emoteTime reaches HoldAt, so at 1.8 seconds for most emotes.
            if (emoteTime < HoldAt(emote)) return;
            animator.speed = 0f;
            emoteHeld = true;
            if (emoteMissing.Add("~" + emote)) Plugin.Debug("Spirits: emote " + emote + " held still at " + emoteTime.ToString("0.0") + " s (" + (state.normalizedTime * 100f).ToString("0") + "% in)");
        }
        internal void Trigger(string name)
        {
            // A copy whose animator is off, being far away, ignores triggers.
            if (animator == null || !animator.enabled) return;
            if (Has(name, AnimatorControllerParameterType.Trigger)) animator.SetTrigger(name);
        }

        /// <summary>
        /// -1 until Holding gives a stance; while -1, Update sets no stance parameters.
        /// </summary>
        private int stance = -1;
        private string attack = "";               // the animation one swing asks for
        /// <summary>
        /// Number of chained swing animations; Strike cycles through them by a numeric suffix.
        /// </summary>
        private int chain;

        private ItemDrop.ItemData.SharedData rightShared, leftShared;
        /// <summary>
        /// The copy whose shield the pending blow rings on; null rings it in the air.
        /// </summary>
        private SpiritHuman swingGuard;
        /// <summary>
        /// Time the pending blow lands, or -1 when none is pending.
        /// </summary>
        private float swingLands = -1f;
        private float clangAt = -1f;
        /// <summary>
        /// Block sounds still to play; while above 0, Clang ignores new requests.
        /// </summary>
        private int clangsLeft;
        /// <summary>
        /// Until this time the blocking bool stays on, giving a short knock after each clang.
        /// </summary>
        private float knockUntil = -1f;
        /// <summary>
        /// Static, read once from the player prefab by the first Eat that is heard.
        /// </summary>
        private static EffectList eating;

        /// <summary>
        /// An item's shared data by prefab name, or null for an empty name, a missing ObjectDB or a
        /// prefab without ItemDrop.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.m_shared : null;
        }

        // One swing of the held weapon; near, its sound, and the blow landing a
        // moment later on the guard's shield or in the air.
        internal void Strike(int n, SpiritHuman guard = null)
        {
            // No attack animation, no swing.
            if (attack.Length == 0) return;
            // With a chain of 3, swing n = 4 asks for the attack name with suffix 1 (4 % 3); with
            // a chain of 0 or 1 the bare name is used.
            Trigger(chain > 1 ? attack + (n % chain) : attack);
            // The animation plays at any range, but sound and the landing blow only when Near and
            // the right item has an attack.
            if (!Near || rightShared?.m_attack == null) return;
            Sound(rightShared.m_attack.m_startEffect, Hand());
            // Land, run each frame from Update, plays the landing sound 0.38 seconds later.
            swingLands = Time.time + 0.38f;
            swingGuard = guard;
        }

        // Block sounds, a number of times, starting after a delay.
        internal void Clang(float after, int times = 1)
        {
            // Far copies and copies with clangs still pending ignore it.
            if (!Near || clangsLeft > 0) return;
            clangAt = Time.time + after;
            clangsLeft = times;
        }

        private void Clanging()
        {
            // One clang per due time; the next comes 0.55 to 0.8 seconds later, chosen at random.
            if (clangsLeft <= 0 || Time.time < clangAt) return;
            --clangsLeft;
            clangAt = Time.time + UnityEngine.Random.Range(0.55f, 0.8f);
            // Keeps the blocking pose for 0.32 seconds after each clang.
            knockUntil = Time.time + 0.32f;
            // The left item's block effect is used first, then the right item's.
            ItemDrop.ItemData.SharedData blockedWith = leftShared ?? rightShared;
            if (blockedWith != null) Sound(blockedWith.m_blockEffect, transform.position + Vector3.up * 1.2f + transform.forward * 0.4f);
        }

        private void Land()
        {
            // Fires once per swing: swingLands goes back to -1 before anything else.
            if (swingLands < 0f || Time.time < swingLands) return;
            swingLands = -1f;
            if (rightShared?.m_attack == null) return;
            Sound(rightShared.m_attack.m_triggerEffect, Hand());

            // A blow rings on the guard's shield when there is a guard, otherwise
            // in front of the one swinging.
            if (swingGuard != null)
            {
                ItemDrop.ItemData.SharedData blockedWith = swingGuard.leftShared ?? swingGuard.rightShared;
                if (blockedWith != null)
                    Sound(blockedWith.m_blockEffect, swingGuard.transform.position + Vector3.up * 1.2f + swingGuard.transform.forward * 0.4f);
            }
            else Sound(rightShared.m_hitEffect, transform.position + Vector3.up * 1.1f + transform.forward * 1.6f);
        }

        internal void Eat()
        {
            Trigger("eat");
            if (!Near) return;
            // Read once from the player prefab's Humanoid; an empty list stands in when there is
            // none, and Sound plays nothing for it.
            if (eating == null)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab("Player");
                Humanoid human = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                // The list is kept, not copied, so the static field refers to the prefab's own
                // effect list.
                eating = human != null && human.m_consumeItemEffects != null ? human.m_consumeItemEffects : new EffectList();
            }
            Sound(eating, transform.position + Vector3.up * 1.4f);
        }

        internal void Burp()
        {
            if (!Near) return;
            GameObject burpSound = PrefabManager.Instance.GetPrefab("sfx_MeadBurp");
            // The burp sound prefab is spawned directly at head height when the game has it.
            if (burpSound != null) UnityEngine.Object.Instantiate(burpSound, transform.position + Vector3.up * 1.5f, Quaternion.identity);
        }

        private Vector3 Hand()
        {
            // A point 1.3 metres up and 0.6 metres ahead, roughly where the swing is.
            return transform.position + Vector3.up * 1.3f + transform.forward * 0.6f;
        }

        private static void Sound(EffectList effects, Vector3 at)
        {
            // Lists that are null or empty play nothing.
            if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0) return;
            effects.Create(at, Quaternion.identity, null, 1f);
        }

        // Close enough to be heard.
        private bool Near => !(detail < 0) && !(detail > 1);

        // Hidden altogether, colliders included.
        internal bool Unseen
        {
            get { return unseen; }
            set
            {
                // Setting the same value again does nothing.
                if (unseen == value) return;
                unseen = value;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r != null && !(r is ParticleSystemRenderer)) r.forceRenderingOff = value || detail == 3;
                foreach (Collider c in GetComponentsInChildren<Collider>(true))
                    if (c != null) c.enabled = !value;
            }
        }
        private bool unseen;

        /// <summary>
        /// Shaders are looked up once per process.
        /// </summary>
        private static bool looked;
        private static Shader sprite, blend, invisible;
        private static Material painter, washer;
        /// <summary>
        /// Static cache of painted textures by a key built from input texture ids and wash colour;
        /// entries are shared by all copies and not released here.
        /// </summary>
        private static readonly Dictionary<string, Texture> painted = new Dictionary<string, Texture>();
        /// <summary>
        /// The default pale blue wash; Paint uses all four parts, ghost hair only the colour.
        /// </summary>
        private static readonly Color Wash = new Color(0.62f, 0.82f, 1f, 0.4f);
        private readonly List<Renderer> parts = new List<Renderer>();
        private readonly List<Cloth> capes = new List<Cloth>();
        /// <summary>
        /// Time of the first Detail call; for six seconds after it the parts are scanned again at
        /// most once a second, picking up renderers that appear in that time.
        /// </summary>
        private float born = -1f;
        /// <summary>
        /// -1 until Detail runs; then 0 under 14 metres, 1 under 38, 2 under 70, and 3 beyond.
        /// </summary>
        private int detail = -1;
        private float scanned;
        /// <summary>
        /// Private fields of VisEquipment reached by reflection; a null FieldInfo is handled by
        /// both helpers below as no hair or beard.
        /// </summary>
        private static readonly FieldInfo hairWorn = AccessTools.Field(typeof(VisEquipment), "m_hairItemInstance");
        private static readonly FieldInfo beardWorn = AccessTools.Field(typeof(VisEquipment), "m_beardItemInstance");

        private bool HairUnshadowed(Renderer r)
        {
            // Only when the equipment is set to keep hair shadows off; then a renderer under the
            // worn hair or beard counts.
            if (vis == null || !vis.m_disableHairShadows) return false;
            GameObject hair = hairWorn != null ? hairWorn.GetValue(vis) as GameObject : null;
            GameObject beard = beardWorn != null ? beardWorn.GetValue(vis) as GameObject : null;
            return hair != null && r.transform.IsChildOf(hair.transform) || beard != null && r.transform.IsChildOf(beard.transform);
        }

        private bool HairOrBeard(Renderer r)
        {
            // True for a renderer under the worn hair or beard object, whatever the shadow
            // setting.
            if (vis == null) return false;
            GameObject hair = hairWorn != null ? hairWorn.GetValue(vis) as GameObject : null;
            GameObject beard = beardWorn != null ? beardWorn.GetValue(vis) as GameObject : null;
            return hair != null && r.transform.IsChildOf(hair.transform) || beard != null && r.transform.IsChildOf(beard.transform);
        }

        // The see-through alpha of a ghost's materials.
        private float FullAlpha => tint.HasValue ? tint.Value.a : (ghost == GhostShade ? 0.32f : 0.42f);

        // Each made material's full alpha, kept for the fade.
        private readonly Dictionary<Material, float> fullAlpha = new Dictionary<Material, float>();

        // The ghost's materials and glow at k of their full strength.
        internal void Fade(float k)
        {
            // Example: k = 0.5 on an untinted soft ghost gives materials alpha 0.21 (0.42 × 0.5)
            // and a glow of 0.45 (0.9 × 0.5).
            k = Mathf.Clamp01(k);
            fade = k;
            fades = true;
            foreach (Renderer r in ghosted)
            {
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    // Only materials on the sprite shader are ghost materials; depth shells use
                    // another shader and are skipped.
                    if (m == null || sprite == null || m.shader != sprite) continue;
                    // A material not in the table falls back to the style's alpha.
                    float full = fullAlpha.TryGetValue(m, out float f) ? f : FullAlpha;
                    float a = full * k;
                    Color c = m.color;
                    // Colour is written only when it changes.
                    if (!Mathf.Approximately(c.a, a)) { c.a = a; m.color = c; }
                }
            }
            if (glow != null) glow.intensity = glowFull * k;
        }

        // The materials made for the ghost go with it.
        private void OnDestroy()
        {
            // Ghost-shader materials on the ghosted renderers are destroyed first, skipping those
            // in made so none is destroyed twice.
            foreach (Renderer r in ghosted)
                if (r != null)
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && sprite != null && m.shader == sprite && !made.Contains(m)) Destroy(m);
            foreach (Material m in made) if (m != null) Destroy(m);
            made.Clear();
        }
        // The controller's parameters, read once.
        private bool Has(string name, AnimatorControllerParameterType type)
        {
            // Filled on first use from this copy's animator; a name that exists with another type
            // counts as missing.
            if (parameters == null)
            {
                parameters = new Dictionary<string, AnimatorControllerParameterType>();
                foreach (AnimatorControllerParameter p in animator.parameters) parameters[p.name] = p.type;
            }
            return parameters.TryGetValue(name, out AnimatorControllerParameterType t) && t == type;
        }

        private void Awake()
        {
            // Ghost passes start one second after waking.
            nextGhostCheck = Time.time + 1f;
            nview = GetComponent<ZNetView>();
            vis = GetComponent<VisEquipment>();
            animator = GetComponentInChildren<Animator>(true);

            // Off screen, the animator keeps its state but stops moving the bones.
            if (animator != null) animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

            if (nview == null || nview.GetZDO() == null)
            {
                // No ZDO: a local one, set up from the Next fields.
                look = NextLook ?? new Look { Hair = "Hair3", Beard = "Beard5" };
                pose = NextPose;
                sitAnim = NextSitAnimation ?? "";
                ghost = NextGhost;
                tint = NextTint;
                // Reset at once so the next copy made does not inherit these settings.
                NextLook = null; NextPose = Stand; NextSitAnimation = ""; NextGhost = GhostSoft;
                NextTint = null;
                Dress(look);
                // Only ghosts get a glow.
                if (ghost != Solid) AddGlow();
                return;
            }

            ZDO zdo = nview.GetZDO();
            // Only the owner of a ZDO not yet marked writes the settings, and only once; other
            // machines and reloaded copies read them below.
            if (nview.IsOwner() && !zdo.GetBool(KeySet, false))
            {
                zdo.Set(KeySet, true);
                zdo.Set(KeyPose, NextPose);
                zdo.Set(KeySitAnim, NextSitAnimation ?? "");
                zdo.Set(KeyGhost, NextGhost);
                Look chosen = NextLook ?? new Look { Hair = "Hair3", Beard = "Beard5" };

                // Dressed here once by the owner when first made; look stays null, so Settle never
                // freezes a networked copy.
                Dress(chosen);
                NextLook = null; NextPose = Stand; NextSitAnimation = ""; NextGhost = GhostSoft;
            }

            // Networked copies take no tint, so a tint set for them is dropped.
            NextTint = null;
            // Owner and others alike read the stored settings; without them, a standing soft
            // ghost.
            pose = zdo.GetInt(KeyPose, Stand);
            sitAnim = zdo.GetString(KeySitAnim, "");
            ghost = zdo.GetInt(KeyGhost, GhostSoft);
            if (ghost != Solid) AddGlow();
        }

        private void Dress(Look look)
        {
            // Without equipment visuals nothing is dressed.
            if (vis == null) return;
            vis.SetModel(look.Model);
            vis.SetSkinColor(look.SkinColor);
            vis.SetHairColor(look.HairColor);
            vis.SetHairItem(Hash(look.Hair));
            vis.SetBeardItem(Hash(look.Beard));
            vis.SetHelmetItem(Hash(look.Helmet));
            vis.SetChestItem(Hash(look.Chest));
            vis.SetLegItem(Hash(look.Legs));
            // Every slot is set, so an empty name clears that slot through hash 0.
            vis.SetShoulderItem(Hash(look.Shoulder), 0, 1);
        }

        private static int Hash(string name)
        {
            // An empty name gives 0; others give the game's stable hash, the same hash
            // ArmorTexture looks items up by.
            return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        }

        private void AddGlow()
        {
            // A point light as a child, 1.2 metres up, so it follows the figure.
            GameObject g = new GameObject("IoV_SpiritGlow");
            g.transform.SetParent(transform, false);
            g.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            glow = g.AddComponent<Light>();
            glow.type = LightType.Point;
            // A tint lends its colour without its alpha; otherwise a pale blue.
            glow.color = tint.HasValue ? new Color(tint.Value.r, tint.Value.g, tint.Value.b) : new Color(0.65f, 0.85f, 1f);
            glow.range = 3.5f;
            // A tinted ghost glows at 0.35, an untinted one at 0.9, and glowFull keeps whichever
            // it was for Fade.
            glow.intensity = tint.HasValue ? 0.35f : 0.9f;
            glowFull = glow.intensity;
            glow.shadows = LightShadows.None;
        }

        private void Update()
        {
            // Settling, the landing blow and the clangs run every frame, even while the animator
            // is off.
            Settle();
            Land();
            Clanging();
            // An animator that is off leaves a solid copy with nothing more to do; a ghost still
            // goes on to its ghost passes.
            if (animator == null || !animator.enabled)
            {
                if (ghost == Solid) return;
            }
            else
            {
                // The first frame with the animator on sets it up once.
                bool first = !up;
                if (first)
                {
                    SetBool("wakeup", false);
                    up = true;
                }
                SetBool("onGround", true);
                SetFloat("forward_speed", walking);
                SetFloat("sideway_speed", 0f);
                // A sitting copy holds its seat's animation bool on every frame.
                if (pose == Sit && sitAnim.Length > 0) SetBool(sitAnim, true);
                // The stance goes to both an int and a float parameter, whichever the controller
                // has.
                if (stance >= 0) { SetInt("statei", stance); SetFloat("statef", stance); }
                // Blocking shows while asked for or while a clang's knock lasts.
                SetBool("blocking", blocking || Time.time < knockUntil);
                Emoting(first);
                // Two steps of 2.5 seconds settle the pose before the first frame is drawn.
                if (first) { animator.Update(2.5f); animator.Update(2.5f); }
            }

            if (ghost == Solid) return;
            // Until the first ghost pass, any renderer not yet ghosted is hidden each frame, so
            // the solid body never shows.
            if (!shown) foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r != null && !ghosted.Contains(r)) r.forceRenderingOff = true;
            if (Time.time >= nextGhostCheck)
            {
                // A pass runs every half second for 10 seconds after the first, catching renderers
                // that appear later; Ghostly skips those already done.
                if (ghostSince < 0f || Time.time - ghostSince < 10f)
                {
                    nextGhostCheck = Time.time + 0.5f;
                    if (ghostSince < 0f) ghostSince = Time.time;
                    Ghostly();
                    shown = true;
                }
            }
        }

        // After a while the equipment visuals of a local one are switched off,
        // so it stays as dressed; a ghost waits until its materials are done.
        private void Settle()
        {
            // Only local copies settle, once, and not while KeepDressing is set.
            if (KeepDressing || look == null || vis == null || !vis.enabled) return;
            if (settleAt < 0f) settleAt = Time.time + 8f;
            // Capes are checked every half second until the equipment is frozen.
            if (Time.time >= nextCapeLook)
            {
                nextCapeLook = Time.time + 0.5f;
                CapesSettleFar();
            }
            // The freeze comes eight seconds after the first call.
            if (Time.time < settleAt) return;
            if (ghost != Solid)
            {
                // A ghost waits until 11 seconds after its first pass, one second after the last
                // one at 10.
                if (ghostSince < 0f || Time.time - ghostSince < 11f) return;
            }
            // Turning the equipment visuals off keeps the dressed parts as they are; the capes are
            // checked a last time.
            vis.enabled = false;
            CapesSettleFar();
        }

        // MagicaCloth capes, when that library is loaded, stop simulating past a distance.
        private void CapesSettleFar()
        {
            // Soft ghosts leave their capes as they are.
            if (ghost == GhostSoft) return;
            // The library is looked for by assembly name once per process; the reflected members
            // live on as statics.
            if (!magicaLooked)
            {
                magicaLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "MagicaClothV2")
                    {
                        magicaType = a.GetType("MagicaCloth2.MagicaCloth");
                        break;
                    }
                if (magicaType != null)
                {
                    magicaData = magicaType.GetProperty("SerializeData");
                    magicaChanged = magicaType.GetMethod("SetParameterChange", Type.EmptyTypes);
                    magicaCulling = magicaData != null ? magicaData.PropertyType.GetField("cullingSettings") : null;
                    cullingLength = magicaCulling != null ? magicaCulling.FieldType.GetField("distanceCullingLength") : null;
                    cullingFade = magicaCulling != null ? magicaCulling.FieldType.GetField("distanceCullingFadeRatio") : null;
                    sliderUse = cullingLength != null ? cullingLength.FieldType.GetField("use") : null;
                    sliderValue = cullingLength != null ? cullingLength.FieldType.GetField("value") : null;
                }
                // All members must be found; if any is missing, magicaType is cleared and capes
                // are never touched again.
                bool found = magicaChanged != null && sliderUse != null && sliderValue != null && cullingFade != null;
                Plugin.Debug("Spirits: MagicaCloth capes " + (found ? "settle past " + CapeStill + " m" : "left as they are (not found)"));
                if (!found) magicaType = null;
            }
            if (magicaType == null) return;
            // Each cape component is set once; one that throws is logged and tried again on a
            // later call.
            foreach (Component c in GetComponentsInChildren(magicaType, true))
            {
                if (c == null || capesTold.Contains(c)) continue;
                try
                {
                    object data = magicaData.GetValue(c, null);
                    object culling = data != null ? magicaCulling.GetValue(data) : null;
                    object length = culling != null ? cullingLength.GetValue(culling) : null;
                    // A cape with no culling length to set is skipped for now and tried again
                    // later.
                    if (length == null) continue;
                    sliderUse.SetValue(length, true);
                    sliderValue.SetValue(length, CapeStill);
                    cullingFade.SetValue(culling, CapeFade);
                    // Called once the length, its use flag and the fade ratio are written.
                    magicaChanged.Invoke(c, null);
                    capesTold.Add(c);
                }
                catch (Exception e)
                {
                    Plugin.Debug("Spirits: a cape left as it is (" + e.Message + ")");
                }
            }
        }

        // How much is drawn and animated, by distance.
        internal bool keepMoving;
        internal bool blocking;
        internal void Detail(float distance)
        {
            // With no animator, nothing changes by distance.
            if (animator == null) return;
            // Ghosts take their own path and never reach level 0.
            if (ghost != Solid) { GhostDetail(distance); return; }
            if (born < 0f) born = Time.time;
            // Example: 10 metres gives 0, 20 gives 1, 50 gives 2 and 80 gives 3.
            int level = distance < CapeStill ? 0 : distance < 38f ? 1 : distance < 70f ? 2 : 3;
            bool rescan = Time.time - born < 6f && Time.time - scanned > 1f;
            // Same level and no rescan due: nothing to do.
            if (level == detail && !rescan) return;
            if (rescan || parts.Count == 0)
            {
                scanned = Time.time; parts.Clear(); capes.Clear();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r != null && !(r is ParticleSystemRenderer)) parts.Add(r);
                foreach (Cloth c in GetComponentsInChildren<Cloth>(true)) capes.Add(c);
            }
            detail = level;
            foreach (Renderer r in parts)
                if (r != null)
                {
                    // Level 3 or Unseen hides each part.
                    r.forceRenderingOff = level == 3 || unseen;

                    // Shadows only up close, and none from hair the game keeps unshadowed.
                    r.shadowCastingMode = level == 0 && !HairUnshadowed(r) ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            // Unity cloth simulates only at level 0.
            foreach (Cloth c in capes) if (c != null) c.enabled = level == 0;
            // The animator runs at levels 0 and 1, and at level 2 only with keepMoving.
            animator.enabled = level <= 1 || keepMoving && level == 2;
        }

        private void GhostDetail(float distance)
        {
            // The glow shines only within 25 metres, whatever the level.
            if (glow != null) glow.enabled = distance < 25f;
            int level = distance < 38f ? 1 : distance < 70f ? 2 : 3;
            // Nothing changes until the first ghost pass, so detail stays -1 until then.
            if (level == detail || !shown) return;
            detail = level;
            foreach (Renderer r in ghosted) if (r != null) r.forceRenderingOff = level == 3;
            bool was = animator.enabled;
            // The animator keeps its state when switched off, and a bool emote is carried back to
            // its pose once it is on again.
            animator.keepAnimatorStateOnDisable = true;
            animator.enabled = level <= 1 || keepMoving && level == 2;
            if (!was && animator.enabled && !string.IsNullOrEmpty(emote)) settle = true;
        }

        private void Ghostly()
        {
            Look4Shaders();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Particles and renderers already done, depth shells included, are skipped.
                if (r == null || r is ParticleSystemRenderer || ghosted.Contains(r)) continue;
                ghosted.Add(r);
                // Undoes the hiding Update applied before this renderer was done.
                r.forceRenderingOff = false;
                // A renderer named "shorts" is simply turned off.
                if (r.name == "shorts") { r.enabled = false; continue; }

                Material[] slots = r.materials;
                Mesh shared = r is SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null;
                // Extra material slots beyond the mesh's submeshes are dropped: two submeshes and
                // three slots leave two.
                int submeshes = shared != null ? Mathf.Max(1, shared.subMeshCount) : slots.Length;
                if (slots.Length > submeshes) Array.Resize(ref slots, submeshes);
                for (int i = 0; i < slots.Length; i++)
                {
                    // GhostMaterial hands back the source itself when it can't make one, and such
                    // a material is not counted as made.
                    Material made = GhostMaterial(slots[i], ghost, BodyTexture(slots[i]), tint);
                    if (made != slots[i] && made != null)
                    {
                        this.made.Add(made);
                        // A tinted ghost's materials all draw in the ghost queue, shade ones
                        // included.
                        if (tint.HasValue) made.renderQueue = GhostQueue;

                        // Hair and beard keep their own texture, in a paler wash of the hair colour.
                        if (look != null && look.GhostHairColour && HairOrBeard(r))
                        {
                            if (slots[i] != null && slots[i].HasProperty("_MainTex")
                                && slots[i].mainTexture != null) made.mainTexture = slots[i].mainTexture;
                            Color brown = new Color(look.HairColor.x * 0.88f, look.HairColor.y * 0.85f, look.HairColor.z * 0.8f);
                            Color pale = Color.Lerp(brown, new Color(Wash.r, Wash.g, Wash.b), look.GhostHairPale);
                            made.color = new Color(pale.r, pale.g, pale.b, look.GhostHairAlpha);
                            Plugin.Debug("Ghost hair: " + r.name + " in its own colour");
                        }

                        // The full alpha is kept for the fade.
                        fullAlpha[made] = made.color.a;
                        // When the ghost is already faded, a material made now starts at that
                        // fraction of its full alpha.
                        if (fade < 1f) { Color c = made.color; c.a *= fade; made.color = c; }
                    }
                    slots[i] = made;
                }
                // Assigning the array is what puts the new materials on the renderer.
                r.materials = slots;

                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;

                // A soft ghost gets an invisible shell drawn first, so only its front surface shows.
                Renderer depth = fades && HairOrBeard(r) ? null : DepthTwin(r, shared, submeshes, tint.HasValue ? GhostSoft : ghost);
                // The shell is marked as done so later passes skip it, and its material is
                // destroyed with the rest.
                if (depth != null) { ghosted.Add(depth); if (depth.sharedMaterial != null) made.Add(depth.sharedMaterial); }
            }

        }

        private static Shader Loaded(string name)
        {
            // The first loaded shader with exactly that name that this machine supports, or null.
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                if (s != null && s.name == name && s.isSupported) return s;
            return null;
        }

        private static void Look4Shaders()
        {
            // Any shader not found stays null: without the see-through one no ghost materials are
            // made, without the wash one no wash is painted, and without the depth one no shells
            // are made.
            if (looked) return;
            looked = true;

            sprite = Loaded("Sprites/Default");
            blend = Loaded("Legacy Shaders/Particles/Alpha Blended");
            invisible = Loaded("Unlit/Invis");
            Plugin.Debug("Spirits: shaders: see-through " + Name(sprite) + ", wash " + Name(blend) + ", depth " + Name(invisible));
        }

        private static string Name(Shader s) { return s != null ? s.name : "none"; }

        private static Material GhostMaterial(Material source, int style, Texture body, Color? tint = null)
        {
            // A null source gives null; with no see-through shader the source is kept.
            if (source == null) return source;
            Look4Shaders();
            if (sprite == null) return source;

            Material m = new Material(sprite);
            if (style == GhostShade)
            {
                // Shade is a flat colour without texture: the tint, or pale blue at alpha 0.32.
                m.color = tint ?? new Color(0.62f, 0.8f, 1f, 0.32f);
            }
            else
            {
                // The body's texture with the wash painted into it, drawn see-through.
                Texture wearing = body != null ? body : source.HasProperty("_MainTex") ? source.mainTexture : null;
                m.mainTexture = Paint(wearing != null ? wearing : Texture2D.whiteTexture, true, tint);
                // White leaves the painted texture's colour as it is, and only the alpha makes it
                // see-through.
                m.color = new Color(1f, 1f, 1f, tint.HasValue ? tint.Value.a : 0.42f);
            }

            // Shade draws at 3000, soft after the shells at 3501.
            m.renderQueue = style == GhostShade ? 3000 : GhostQueue;
            return m;
        }

        /// <summary>
        /// Shells draw at 3500, just before ghost surfaces at 3501, so a shell is always drawn
        /// before the ghost it belongs to.
        /// </summary>
        private const int TwinQueue = 3500;
        private const int GhostQueue = 3501;

        private static Renderer DepthTwin(Renderer r, Mesh mesh, int parts, int style)
        {
            // Only soft ghosts get a shell, and only with the depth shader and a mesh.
            if (style != GhostSoft || invisible == null || mesh == null) return null;

            // A skinned or a plain mesh, matching whichever this is.
            Material m = new Material(invisible);
            m.renderQueue = TwinQueue;
            // The same material goes in every submesh slot.
            Material[] slots = new Material[parts];
            for (int i = 0; i < parts; i++) slots[i] = m;
            GameObject t = new GameObject("IoV_GhostDepth");
            // A child of the renderer at no offset, so it stays on the body.
            t.transform.SetParent(r.transform, false);
            Renderer twin;
            // A skinned shell shares the mesh, bones and bounds, so it bends with the body.
            if (r is SkinnedMeshRenderer skin)
            {
                SkinnedMeshRenderer shell = t.AddComponent<SkinnedMeshRenderer>();
                shell.sharedMesh = skin.sharedMesh;
                shell.rootBone = skin.rootBone;
                shell.bones = skin.bones;
                shell.localBounds = skin.localBounds;
                shell.updateWhenOffscreen = skin.updateWhenOffscreen;
                twin = shell;
            }
            else
            {
                t.AddComponent<MeshFilter>().sharedMesh = mesh;
                twin = t.AddComponent<MeshRenderer>();
            }
            twin.sharedMaterials = slots;
            twin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            twin.receiveShadows = false;
            return twin;
        }

        // For the body's material: the model's skin texture, with the worn legs
        // and chest painted over it.
        private Texture BodyTexture(Material source)
        {
            // Only a material with a chest texture property, the body's, gets a painted texture;
            // every other material gets null.
            if (source == null || !source.HasProperty("_ChestTex")) return null;
            ZDO z = nview != null ? nview.GetZDO() : null;
            // Neither a ZDO nor a Look: nothing to read the model or armour from.
            if (z == null && look == null) return null;
            Texture body = source.mainTexture;

            // Networked copies read the model from their ZDO, local ones from their Look.
            int model = z != null ? z.GetInt(ZDOVars.s_modelIndex, 0) : look.Model;
            // The model's base texture replaces the material's own when the index is valid and it
            // has one.
            if (vis != null && vis.m_models != null && model >= 0 && model < vis.m_models.Length
                && vis.m_models[model].m_baseMaterial != null
                && vis.m_models[model].m_baseMaterial.mainTexture != null)
                body = vis.m_models[model].m_baseMaterial.mainTexture;
            if (body == null) return null;
            // A hash of 0, from an empty slot, gives no texture.
            Texture legs = ArmorTexture(z != null ? z.GetInt(ZDOVars.s_legItem, 0) : Hash(look.Legs), "_LegsTex");
            Texture chest = ArmorTexture(z != null ? z.GetInt(ZDOVars.s_chestItem, 0) : Hash(look.Chest), "_ChestTex");
            // With no armour textures the plain skin texture is used unpainted.
            if (legs == null && chest == null) return body;
            // Legs are painted first, then the chest over them, without a wash.
            return Paint(body, false, null, legs, chest);
        }

        // The texture an item's armour material gives the body under a property.
        private static Texture ArmorTexture(int hash, string property)
        {
            // A hash of 0 or no ObjectDB gives null, as does an item whose armour material lacks
            // the property.
            if (hash == 0 || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Material worn = item != null ? item.m_itemData.m_shared.m_armorMaterial : null;
            return worn != null && worn.HasProperty(property) ? worn.GetTexture(property) : null;
        }

        // A copy of a texture with others laid over it and, if asked, a pale
        // wash; kept by its inputs.
        private static Texture Paint(Texture under, bool wash, Color? washWith, params Texture[] over)
        {
            // A given wash colour is used at alpha 0.7; otherwise the default wash at 0.4.
            Color tint = washWith.HasValue
                ? new Color(washWith.Value.r, washWith.Value.g, washWith.Value.b, 0.7f) : Wash;
            // The key joins the base texture's id, "w" for a wash plus the hex colour when a
            // custom one is given, and "/" with each overlay's id, 0 for a null overlay.
            string key = under.GetInstanceID() + (wash ? "w" + (washWith.HasValue ? ColorUtility.ToHtmlStringRGB(tint) : "") : "");
            foreach (Texture overlay in over) key += "/" + (overlay != null ? overlay.GetInstanceID() : 0);
            // A cached texture that has been destroyed no longer matches, so it is made again.
            if (painted.TryGetValue(key, out Texture made) && made != null) return made;
            // Without the needed shaders the input texture is handed back unchanged.
            if (wash && blend == null) return under;
            if (sprite == null) return under;

            // Size is the widest input, kept between 16 and 2048: a 1024 base with a 2048 overlay
            // gives 2048.
            int wide = under.width;
            foreach (Texture overlay in over) if (overlay != null) wide = Mathf.Max(wide, overlay.width);

            wide = Mathf.Clamp(wide, 16, 2048);
            // With overlays the target is square at that width; without any, it keeps the base's
            // height, also clamped.
            int high = over.Length == 0 ? Mathf.Clamp(under.height, 16, 2048) : wide;
            RenderTexture target = new RenderTexture(wide, high, 0, RenderTextureFormat.ARGB32);
            target.Create();
            // The base is copied in first, scaled to the target's size.
            Graphics.Blit(under, target);
            // The active render target is saved here and put back after drawing.
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = target;
            GL.PushMatrix();
            // Orthographic from 0 to 1, so each quad covers the whole target.
            GL.LoadOrtho();
            foreach (Texture overlay in over)
                if (overlay != null)
                {
                    // Overlays are drawn one after another over the base, in the order given.
                    if (painter == null) painter = new Material(sprite);
                    painter.mainTexture = overlay;
                    painter.color = Color.white;
                    Quad(painter);
                }
            if (wash)
            {
                if (washer == null) washer = new Material(blend);
                washer.mainTexture = Texture2D.whiteTexture;

                // Halved, as the shader doubles its tint colour.
                washer.SetColor("_TintColor", new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, tint.a * 0.5f));
                Quad(washer);
            }
            GL.PopMatrix();
            RenderTexture.active = was;
            // The painted texture is cached under its key and returned.
            painted[key] = target;
            return target;
        }

        private static void Quad(Material m)
        {
            // One full quad with UVs from 0 to 1, so the overlay lands on the base in the same UV
            // layout.
            m.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            GL.TexCoord2(0, 0); GL.Vertex3(0, 0, 0);
            GL.TexCoord2(0, 1); GL.Vertex3(0, 1, 0);
            GL.TexCoord2(1, 1); GL.Vertex3(1, 1, 0);
            GL.TexCoord2(1, 0); GL.Vertex3(1, 0, 0);
            GL.End();
        }

        // A local one, without a ZDO, made under its parent.
        internal static SpiritHuman MakeLocal(Look look, int pose, string sitAnimation, int ghost, Transform under, Vector3 at, Quaternion turn, string rightHand = "", string leftHand = "")
        {
            // Without the registered prefab, nothing is made.
            GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabName);
            if (prefab == null) return null;
            // Set right before instantiating, so this copy's Awake reads and clears them.
            NextLook = look;
            NextPose = pose;
            NextSitAnimation = sitAnimation;
            NextGhost = ghost;

            // While this flag is set the network view makes no ZDO, so Awake takes the local path;
            // the finally clears it even if instantiating fails.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = Instantiate(prefab, at, turn, under); }
            finally { ZNetView.m_forceDisableInit = false; }
            go.name = "IoV_Spirit_local";
            SpiritHuman person = go.GetComponent<SpiritHuman>();
            VisEquipment vis = go.GetComponent<VisEquipment>();
            if (vis != null)
            {
                // Held items are given to the equipment visuals by hash, and then to Holding for
                // stance, swing and sounds.
                if (rightHand.Length > 0) vis.SetRightItem(Hash(rightHand), 1);
                if (leftHand.Length > 0) vis.SetLeftItem(Hash(leftHand), 0, 1);
            }
            if (person != null) person.Holding(rightHand, leftHand);

            // Solid only: a collider on the character layer.
            if (ghost == Solid)
            {
                CapsuleCollider col = go.AddComponent<CapsuleCollider>();
                bool sits = pose == Sit;
                // A sitting body gets a lower and shorter capsule than a standing one.
                col.center = sits ? new Vector3(0f, 0.45f, 0.1f) : new Vector3(0f, 0.95f, 0f);
                col.height = sits ? 1.3f : 1.9f;
                col.radius = 0.33f;
                // Solid local copies are placed on the character layer.
                go.layer = LayerMask.NameToLayer("character");
            }

            return person;
        }

        // The model sits on the seat of the piece's prefab, with the animation
        // the seat asks for.
        internal static SpiritHuman SitOn(Look look, Transform piece, float along, int ghost, Transform under, string rightHand = "")
        {
            if (piece == null) return null;
            string name = piece.name;
            // A placed piece named "piece_bench01(Clone)" becomes "piece_bench01", the name its
            // prefab is found by.
            int paren = name.IndexOf('(');
            if (paren >= 0) name = name.Substring(0, paren);
            GameObject pieceP = PrefabManager.Instance.GetPrefab(name.Trim());
            // The seat is read from the prefab, not from the placed piece.
            Chair seat = pieceP != null ? pieceP.GetComponentInChildren<Chair>(true) : null;
            if (seat == null || seat.m_attachPoint == null) { Plugin.Debug("Spirits: " + piece.name + " has no seat"); return null; }

            // The seat's point and turn relative to the piece, moved along its long axis.
            Vector3 atAnchor = pieceP.transform.InverseTransformPoint(seat.m_attachPoint.position);
            Quaternion turn = Quaternion.Inverse(pieceP.transform.rotation) * seat.m_attachPoint.rotation;
            // Along moves the seat in the prefab's own space along its longer axis: 0.6 on a piece
            // longer in x moves it 0.6 along local x.
            if (along != 0f) atAnchor = atAnchor + SeatAxis(pieceP) * along;
            // The placed piece's transform turns the prefab-space seat into a world point and
            // turn.
            return MakeLocal(look, Sit, seat.m_attachAnimation, ghost, under,
                piece.TransformPoint(atAnchor),
                piece.rotation * turn, rightHand);
        }

        // The longer horizontal axis of a piece's meshes.
        internal static Vector3 SeatAxis(GameObject prefab)
        {
            // Bounds of all mesh corners in the prefab's own space.
            Bounds b = default;
            bool any = false;
            Matrix4x4 upright = prefab.transform.worldToLocalMatrix;
            foreach (MeshFilter f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds box = f.sharedMesh.bounds;
                Matrix4x4 m = upright * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Each bit of i picks a side per axis: i = 5 sets bits 1 and 4, so the corner
                    // (+x, −y, +z).
                    Vector3 corner = box.center + Vector3.Scale(box.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 v = m.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(v, Vector3.zero); any = true; }
                    else b.Encapsulate(v);
                }
            }
            // A tie, or no meshes at all, gives the x axis.
            return b.size.x >= b.size.z ? Vector3.right : Vector3.forward;
        }

        // Removes nearby spirits, then places a solid, a soft and a shade one
        // ahead of the player, facing him, and one seated on a bench.
        internal static void SpawnTest(Terminal context)
        {
            // Needs a local player and the registered prefab in the network scene.
            Player me = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (me == null || prefab == null) { context.AddString("No spirit prefab."); return; }

            Vector3 at = me.transform.position;
            Vector3 ahead = me.transform.forward;
            ahead.y = 0f; ahead.Normalize();
            Vector3 side = me.transform.right;
            side.y = 0f; side.Normalize();
            // The new spirits face back toward the player.
            Quaternion face = Quaternion.LookRotation(-ahead);

            // Only networked copies within 25 metres are removed, with ownership claimed first;
            // local copies have no valid network view and stay.
            int removed = 0;
            foreach (SpiritHuman old in FindObjectsOfType<SpiritHuman>())
                if (Vector3.Distance(old.transform.position, at) <= 25f && old.nview != null && old.nview.IsValid())
                { old.nview.ClaimOwnership(); ZNetScene.instance.Destroy(old.gameObject); ++removed; }

            Look dressed = new Look { Hair = "Hair3", Beard = "Beard5", Helmet = "IoV_CaptainHat", Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "IoV_SeafarerCape" };
            int[] styles = { Solid, GhostSoft, GhostShade };
            // Four metres ahead and spread sideways at −3.75, −1.25 and 1.25 metres: solid, soft,
            // then shade.
            for (int k = 0; k < styles.Length; k++)
            {
                NextLook = dressed;
                NextPose = Stand;
                NextGhost = styles[k];
                // Networked copies: each Awake writes its Next settings into its new ZDO.
                Instantiate(prefab, Ground(at + ahead * 4f + side * (k * 2.5f - 3.75f)), face);
            }

            // And one on a bench of its own, soft.
            Look sitter = new Look { Model = 1, Hair = "Hair12", Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", HairColor = new Vector3(0.85f, 0.75f, 0.55f) };
            GameObject benchP = ZNetScene.instance.GetPrefab("piece_bench01");
            Chair seat = benchP != null ? benchP.GetComponentInChildren<Chair>(true) : null;
            if (benchP != null && seat != null && seat.m_attachPoint != null)
            {
                // The bench goes four metres ahead and four to the side, snapped to the ground.
                Vector3 benchAt = Ground(at + ahead * 4f + side * 4f);
                Quaternion benchFace = Quaternion.LookRotation(-ahead);
                Instantiate(benchP, benchAt, benchFace);
                // The seat point in bench space, turned by the bench's facing and added to its
                // position.
                Vector3 sitAt = benchAt + benchFace * benchP.transform.InverseTransformPoint(seat.m_attachPoint.position);
                Quaternion sitTurn = benchFace * (Quaternion.Inverse(benchP.transform.rotation) * seat.m_attachPoint.rotation);
                NextLook = sitter;
                NextPose = Sit;
                NextSitAnimation = seat.m_attachAnimation;
                NextGhost = GhostSoft;
                Instantiate(prefab, sitAt, sitTurn);
                Plugin.Log.LogInfo("Spirits: seated on piece_bench01 with " + seat.m_attachAnimation);
            }
            else context.AddString("No bench with a seat found.");

            // The bench message above, if any, comes before this summary.
            context.AddString("Spirits (" + removed + " old ones removed), left to right: solid, soft, shade, and seated on a bench (soft).");
        }

        private static Vector3 Ground(Vector3 p)
        {
            // Only the height changes: set to the solid ground at that spot when the zone system
            // exists.
            if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetSolidHeight(p);
            return p;
        }
    }
}
