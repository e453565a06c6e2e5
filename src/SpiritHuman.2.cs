using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    // A character copied from the player's own body: same skeleton, same animation controller.
    // The copy is persistent and shows its clothes and gear through VisEquipment.
    internal class SpiritHuman : MonoBehaviour
    {
        internal const string PrefabName = "IoV_Spirit";
        /// <summary>
        /// Appearance handed to Dress: the string fields are item or hair prefab names, turned into
        /// hashes by Hash, and an empty name becomes hash 0.
        /// </summary>
        internal class Look
        {
            internal int Model;                 // VisEquipment model: 0 male, 1 female
            internal string Hair = "", Beard = "", Helmet = "", Chest = "", Legs = "", Shoulder = "";
            internal Vector3 HairColor = new Vector3(0.6f, 0.45f, 0.3f);
            internal Vector3 SkinColor = Vector3.one;
        }

        /// <summary>
        /// Pose values are stored in the ZDO under KeyPose, and ghost styles under KeyGhost; Solid
        /// skips every ghost step in Update and Detail.
        /// </summary>
        internal const int Stand = 0;
        internal const int Sit = 1;
        internal const int Solid = 0;
        internal const int GhostSoft = 1;
        internal const int GhostShade = 3;
        private const string KeySet = "IoVSpirit.set";
        private const string KeyPose = "IoVSpirit.pose";
        private const string KeySitAnim = "IoVSpirit.sitanim";
        private const string KeyGhost = "IoVSpirit.ghost";
        /// <summary>
        /// Handoff into Awake: Unity runs Awake inside Instantiate, so these must be set just
        /// before it, and Awake resets them so the next spawn does not inherit them.
        /// </summary>
        internal static Look NextLook;
        internal static int NextPose;
        internal static string NextSitAnimation = "";
        internal static int NextGhost = GhostSoft;
        /// <summary>
        /// The depth twin (3500) draws one queue step ahead of the soft ghost body (3501), because
        /// Unity draws lower queues first.
        /// </summary>
        private const int GhostQueue = 3501;
        private const int TwinQueue = 3500;
        private ZNetView nview;
        private VisEquipment vis;
        private Animator animator;
        private Light glow;               // a weak light around the head
        private int pose;                 // Stand or Sit
        private int ghost;                // Solid or one of the Ghost* styles
        private Look look;
        private string sitAnim = "";
        /// <summary>
        /// Fed to the animator's forward_speed each frame; the class only reads it, so movement
        /// speed comes from outside.
        /// </summary>
        internal float walking;
        private float nextGhostCheck;
        /// <summary>
        /// Time of the first Ghostly pass, or -1 before it; Update stops re-running Ghostly 10 s
        /// after this.
        /// </summary>
        private float ghostSince = -1f;
        /// <summary>
        /// False until the first Ghostly pass; until then Update keeps every unghosted renderer
        /// hidden and GhostDetail makes no changes.
        /// </summary>
        private bool shown;
        private bool up;                  // the wake-up transition has been played once
        /// <summary>
        /// Parameter names and types of the animator controller, filled by the first Has call and
        /// shared by every instance.
        /// </summary>
        private static Dictionary<string, AnimatorControllerParameterType> parameters;

        /// <summary>
        /// Runs once at startup to add the IoV_Spirit prefab; MakeLocal, SpawnTest and any
        /// networked spawn depend on it.
        /// </summary>
        internal static void Register()
        {
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            if (player == null)
            {
                Plugin.Log.LogWarning("Spirits: no Player prefab");
                return;
            }
            // Everything below changes only this clone, and the Player prefab it was copied from
            // stays as it was.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, player);
            // components may require one another, so strip in passes until none goes
            for (int pass = 0; pass < 6; pass++)
            {
                bool removed = false;
                MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
                // Walking the array backwards removes components added later first; if a component
                // is still required by another, it survives and the next pass tries again once the
                // one that needs it is gone.
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    if (!(behaviours[i] is ZNetView) && !(behaviours[i] is VisEquipment))
                    {
                        DestroyImmediate(behaviours[i]);
                        removed = true;
                    }
                }
                // A pass that removes nothing ends the loop early; otherwise it stops after six
                // passes.
                if (!removed) break;
            }
            // With bodies and colliders gone the copy cannot be pushed or hit; MakeLocal adds its
            // own capsule back for solid copies.
            foreach (Rigidbody body in prefab.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
            // Without root motion, animation clips move the bones but never the object, so a
            // walking animation plays in place.
            foreach (Animator a in prefab.GetComponentsInChildren<Animator>(true)) a.applyRootMotion = false;
            ZNetView view = prefab.GetComponent<ZNetView>();
            // Persistent, so the copy's ZDO and the pose stored in it stay in the world when the
            // area unloads.
            view.m_persistent = true;
            VisEquipment equipment = prefab.GetComponent<VisEquipment>();
            // Clears the VisEquipment's link to the Player component, which the strip loop has
            // just destroyed.
            if (equipment != null) equipment.m_playerComponent = null;
            prefab.AddComponent<SpiritHuman>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            Plugin.Log.LogInfo("Spirits: IoV_Spirit made from the player's body (" + prefab.GetComponentsInChildren<Renderer>(true).Length + " renderers)");
        }

        /// <summary>
        /// Chooses between two setups: a copy without a ZDO takes its settings directly from the
        /// Next* fields, and a networked copy reads them from its ZDO.
        /// </summary>
        private void Awake()
        {
            nextGhostCheck = Time.time + 1f;   // let the model settle before turning it into a ghost
            nview = GetComponent<ZNetView>();
            vis = GetComponent<VisEquipment>();
            animator = GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Bone transforms are not updated while no renderer is visible, which saves
                // skinning work for copies off screen.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            if (nview == null || nview.GetZDO() == null)   // a local copy: decide everything here
            {
                // Without a look from the caller, a default of hair and beard only is used.
                look = NextLook ?? new Look { Hair = "Hair3", Beard = "Beard5" };
                pose = NextPose;
                sitAnim = NextSitAnimation ?? "";
                ghost = NextGhost;
                // Reset right away, so a later Instantiate that does not set the fields gets the
                // defaults.
                NextLook = null; NextPose = 0; NextSitAnimation = ""; NextGhost = GhostSoft;
                Dress(look);
                if (ghost != Solid) AddGlow();
                return;
            }
            ZDO zdo = nview.GetZDO();
            // The KeySet flag makes this a one-time write: when the copy loads again, or when a
            // client that does not own it loads it, the branch is skipped and the stored values
            // are used.
            if (nview.IsOwner() && !zdo.GetBool(KeySet, false))
            {
                zdo.Set(KeySet, true);   // only the copy's owner may write into its ZDO
                zdo.Set(KeyPose, NextPose);
                zdo.Set(KeySitAnim, NextSitAnimation ?? "");
                zdo.Set(KeyGhost, NextGhost);
                // Dress only goes through VisEquipment; BodyTexture later reads the model and
                // armour back from the ZDO keys ZDOVars.s_modelIndex, s_legItem and s_chestItem.
                Dress(NextLook ?? new Look { Hair = "Hair3", Beard = "Beard5" });
                NextLook = null; NextPose = 0; NextSitAnimation = ""; NextGhost = GhostSoft;
            }
            // Every networked copy, owner or not, takes its pose, sit animation and style from the
            // ZDO; if the owner has not written them yet, the defaults Stand, empty and GhostSoft
            // apply.
            pose = zdo.GetInt(KeyPose, 0);
            sitAnim = zdo.GetString(KeySitAnim, "");
            ghost = zdo.GetInt(KeyGhost, GhostSoft);
            if (ghost != Solid) AddGlow();
        }

        /// <summary>
        /// Sets the model first, then colours and the worn items; a null VisEquipment leaves the
        /// copy undressed.
        /// </summary>
        private void Dress(Look look)
        {
            if (vis == null) return;
            vis.SetModel(look.Model);
            vis.SetSkinColor(look.SkinColor);
            vis.SetHairColor(look.HairColor);
            vis.SetHairItem(Hash(look.Hair));
            vis.SetBeardItem(Hash(look.Beard));
            vis.SetHelmetItem(Hash(look.Helmet));
            vis.SetChestItem(Hash(look.Chest));
            vis.SetLegItem(Hash(look.Legs));
            vis.SetShoulderItem(Hash(look.Shoulder), 0, 1);
        }

        /// <summary>
        /// Hash 0 is the value ArmorTexture treats as no item; any other name goes through
        /// Valheim's GetStableHashCode, so the hash matches the item's prefab hash.
        /// </summary>
        private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

        /// <summary>
        /// The light is a child of the copy, 1.2 m above its root, so it moves with it; GhostDetail
        /// switches it off beyond 25 m.
        /// </summary>
        private void AddGlow()
        {
            GameObject go = new GameObject("IoV_SpiritGlow");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.65f, 0.85f, 1f);
            glow.range = 3.5f;
            glow.intensity = 0.9f;
            glow.shadows = LightShadows.None;
        }

        /// <summary>
        /// Land and Clanging run before the animator checks, so pending sounds still play while the
        /// animator is off.
        /// </summary>
        private void Update()
        {
            Land();
            Clanging();
            if (animator == null || !animator.enabled)
            {
                // A solid copy with no running animator has nothing left to do; a ghost goes on,
                // because its materials still have to be swapped.
                if (ghost == Solid) return;
            }
            else
            {
                bool wake = !up;
                if (wake)
                {
                    // Set once, on the first frame the animator runs, so the wake-up state the
                    // cloned player controller starts in can end.
                    SetBool("wakeup", false);
                    up = true;
                }
                SetBool("onGround", true);
                SetFloat("forward_speed", walking);
                SetFloat("sideway_speed", 0f);
                // The sit animation is a bool parameter named after the chair's attach animation;
                // it is set again every frame, never cleared.
                if (pose == Sit && sitAnim.Length > 0) SetBool(sitAnim, true);
                // stance stays -1 until Holding finds an item, so an empty-handed copy leaves the
                // controller's state parameters alone.
                if (stance >= 0)
                {
                    SetInt("statei", stance);
                    SetFloat("statef", stance);
                }
                // Blocking also holds for the 0.32 s knock window that Clanging opens on each
                // parried blow.
                SetBool("blocking", blocking || Time.time < knockUntil);
                if (wake)
                {
                    // two passes, so the wake-up state has handed over to idle
                    animator.Update(2.5f);
                    // Each call advances the animator by 2.5 s, so the wake-up is skipped this
                    // frame instead of being played on screen.
                    animator.Update(2.5f);
                }
            }

            // Everything below applies only to ghost styles.
            if (ghost == Solid) return;

            if (!shown)
            {
                // the solid model must never flash before the ghost materials are in place
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already in ghosted are left alone; the first Ghostly pass clears
                    // this flag on the ones it converts.
                    if (r != null && !ghosted.Contains(r)) r.forceRenderingOff = true;
                }
            }
            if (Time.time >= nextGhostCheck)
            {
                // After 10 s of passes the scan stops, and any renderer added later keeps its
                // normal material.
                if (ghostSince >= 0f && Time.time - ghostSince >= 10f) return;
                // Until then Ghostly runs every 0.5 s and converts only renderers it has not seen,
                // which catches equipment VisEquipment attaches after the first pass.
                nextGhostCheck = Time.time + 0.5f;
                if (ghostSince < 0f) ghostSince = Time.time;
                Ghostly();
                shown = true;
            }
        }

        // the animator's parameters, read once — all copies share one controller
        private bool Has(string name, AnimatorControllerParameterType type)
        {
            // Built from whichever instance calls first; this relies on every copy sharing one
            // controller, and it needs a non-null animator, which every caller checks first.
            if (parameters == null)
            {
                parameters = new Dictionary<string, AnimatorControllerParameterType>();
                foreach (AnimatorControllerParameter p in animator.parameters) parameters[p.name] = p.type;
            }
            // A name known under another type counts as missing, so SetFloat on a bool parameter
            // does nothing.
            return parameters.TryGetValue(name, out AnimatorControllerParameterType t) && t == type;
        }

        // a parameter the controller does not declare is dropped silently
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

        internal void Trigger(string name)
        {
            // Triggers, unlike the setters above, can come from outside, so this one checks the
            // animator itself.
            if (animator != null && animator.enabled && Has(name, AnimatorControllerParameterType.Trigger)) animator.SetTrigger(name);
        }

        // ── swinging ──────────────────────────────────────────────────
        private int chain;
        internal bool blocking;
        private ItemDrop.ItemData.SharedData rightShared, leftShared;

        /// <summary>
        /// Looks the item names up in ObjectDB and sets stance, attack and chain; when both hands
        /// are empty, stance, attack and chain keep their last values.
        /// </summary>
        internal void Holding(string right, string left)
        {
            ItemDrop.ItemData.SharedData r = Shared(right), l = Shared(left);
            rightShared = r;
            leftShared = l;
            // The left hand wins: a torch there selects stance 6, any other left item its own
            // animation state, and the right item decides only when the left hand is empty.
            if (l != null) stance = l.m_itemType == ItemDrop.ItemData.ItemType.Torch ? LeftTorchStance : (int)l.m_animationState;
            else if (r != null) stance = (int)r.m_animationState;
            if (r != null && r.m_attack != null)
            {
                attack = r.m_attack.m_attackAnimation ?? "";
                // attack is the trigger name Strike fires, and chain is the number of numbered
                // variants in the combo.
                chain = r.m_attack.m_attackChainLevels;
            }
        }

        private static ItemDrop.ItemData.SharedData Shared(string name)
        {
            // Returns null for an empty name, an unknown prefab, a prefab without ItemDrop, or
            // when ObjectDB is not loaded yet.
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared : null;
        }

        private string attack = "";
        private int stance = -1;
        private const int LeftTorchStance = 6;
        private float swingLands = -1f, clangAt = -1f, knockUntil = -1f;
        private SpiritHuman swingGuard;

        /// <summary>
        /// n numbers the blow in a sequence; guard is the copy being struck, or null for a swing at
        /// nothing.
        /// </summary>
        internal void Strike(int n, SpiritHuman guard)
        {
            if (attack.Length == 0) return;
            // With a chain, the variant is picked by n modulo chain: for chain 3 and n 4, the
            // trigger is the attack name followed by 1; with chain 0 or 1 the plain name is fired.
            Trigger(chain > 1 ? attack + (n % chain) : attack);
            // The animation always plays; the start sound and the scheduled landing happen only
            // for a Near copy with a known attack.
            if (!Near || rightShared == null || rightShared.m_attack == null) return;
            Sound(rightShared.m_attack.m_startEffect, Hand());
            // Land plays the impact 0.38 s after the swing starts.
            swingLands = Time.time + 0.38f;
            swingGuard = guard;
        }

        // the blow lands: on the guard's shield if he holds one, otherwise in front of the striker
        private void Land()
        {
            // Runs every frame; -1 means no blow is pending, and the field is reset before any
            // sound so each swing lands once.
            if (swingLands < 0f || Time.time < swingLands) return;
            swingLands = -1f;
            if (rightShared == null || rightShared.m_attack == null) return;
            Sound(rightShared.m_attack.m_triggerEffect, Hand());   // the blade's own arrival
            if (swingGuard != null)
            {
                // The guard's left item, usually a shield, supplies the block sound; with nothing
                // in the left hand, the right item does.
                ItemDrop.ItemData.SharedData g = swingGuard.leftShared ?? swingGuard.rightShared;
                if (g != null)
                {
                    Sound(g.m_blockEffect, swingGuard.transform.position + Vector3.up * 1.2f + swingGuard.transform.forward * 0.4f);
                    return;
                }
            }
            else
            {
                // A swing with no guard plays the weapon's hit effect 1.6 m ahead of the striker
                // at chest height.
                Sound(rightShared.m_hitEffect, transform.position + Vector3.up * 1.1f + transform.forward * 1.6f);
            }
        }

        /// <summary>
        /// Schedules a run of parries on this copy; a call while a run is still pending, or when
        /// the copy is not Near, is ignored.
        /// </summary>
        internal void Clang(float after, int times = 1)
        {
            if (!Near || clangsLeft > 0) return;
            clangAt = Time.time + after;
            clangsLeft = times;
        }

        private int clangsLeft;

        private void Clanging()
        {
            // Plays one parry per due time, then schedules the next 0.55 to 0.8 s later; for times
            // 3 that is three block sounds about two seconds apart in all.
            if (clangsLeft <= 0 || Time.time < clangAt) return;
            clangsLeft--;
            clangAt = Time.time + Random.Range(0.55f, 0.8f);
            knockUntil = Time.time + 0.32f;
            ItemDrop.ItemData.SharedData guard = leftShared ?? rightShared;
            if (guard != null) Sound(guard.m_blockEffect, transform.position + Vector3.up * 1.2f + transform.forward * 0.4f);
        }

        // sounds only for copies close enough to be heard
        private bool Near => detail >= 0 && detail <= 1;
        /// <summary>
        /// Shared by every copy; loaded once from the Player prefab's Humanoid, and an empty list
        /// stands in when none is found, so the lookup is not repeated.
        /// </summary>
        private static EffectList eating;

        internal void Eat()
        {
            // The animation plays at any distance; the sound only when Near.
            Trigger("eat");
            if (!Near) return;
            if (eating == null)
            {
                GameObject p = PrefabManager.Instance.GetPrefab("Player");   // the player's
                Humanoid h = p != null ? p.GetComponent<Humanoid>() : null;  // m_consumeItemEffects
                eating = h != null && h.m_consumeItemEffects != null ? h.m_consumeItemEffects : new EffectList();
            }
            Sound(eating, transform.position + Vector3.up * 1.4f);
        }

        internal void Burp()
        {
            if (!Near) return;
            GameObject burp = PrefabManager.Instance.GetPrefab("sfx_MeadBurp");
            if (burp != null) Instantiate(burp, transform.position + Vector3.up * 1.5f, Quaternion.identity);
        }

        /// <summary>
        /// Roughly where the right hand is during a swing: 1.3 m up and 0.6 m ahead of the copy.
        /// </summary>
        private Vector3 Hand() => transform.position + Vector3.up * 1.3f + transform.forward * 0.6f;

        private static void Sound(EffectList effects, Vector3 at)
        {
            // Lists without prefabs are skipped before Create is called.
            if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0) return;
            effects.Create(at, Quaternion.identity, null, 1f, -1, default);
        }

        // ── distance detail ───────────────────────────────────────────
        // Shadows, renderers and the capes' cloth are turned off past the distances below, and
        // the animator with the last of them. Renderers are rescanned during the first 6 s.
        private readonly List<Renderer> parts = new List<Renderer>();
        /// <summary>
        /// Cloth components on worn capes, which run only at detail 0.
        /// </summary>
        private readonly List<Cloth> capes = new List<Cloth>();
        private float born = -1f, scanned;
        private int detail = -1;   // 0 near, 1 good, 2 far, 3 hidden
        /// <summary>
        /// Set from outside; for a walker the animator also runs at detail 2, out to 70 m.
        /// </summary>
        internal bool keepMoving;   // walkers keep their animator one ring further out

        /// <summary>
        /// Solid copies use four rings: under 14 m is 0, under 38 m is 1, under 70 m is 2, beyond
        /// is 3; for example 50 m gives 2, which turns off shadows, cloth and, unless keepMoving is
        /// set, the animator.
        /// </summary>
        internal void Detail(float distance)
        {
            if (animator == null) return;
            // Ghosts use their own rules in GhostDetail.
            if (ghost != Solid) { GhostDetail(distance); return; }
            if (born < 0f) born = Time.time;
            int wanted = distance < 14f ? 0 : distance < 38f ? 1 : distance < 70f ? 2 : 3;
            // During the first 6 s the renderer lists are rebuilt at most once a second, even when
            // the ring has not changed, so equipment attached late is picked up.
            bool recheck = Time.time - born < 6f && Time.time - scanned > 1f;
            if (wanted == detail && !recheck) return;
            if (recheck || parts.Count == 0)
            {
                scanned = Time.time;
                parts.Clear();
                capes.Clear();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r != null && !(r is ParticleSystemRenderer)) parts.Add(r);
                foreach (Cloth c in GetComponentsInChildren<Cloth>(true)) capes.Add(c);
            }
            detail = wanted;
            foreach (Renderer r in parts)
            {
                if (r == null) continue;
                r.forceRenderingOff = wanted == 3;
                r.shadowCastingMode = wanted == 0 ? UnityEngine.Rendering.ShadowCastingMode.On
                                                  : UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            foreach (Cloth c in capes) if (c != null) c.enabled = wanted == 0;
            // A disabled animator freezes the pose where it is; Update then leaves the parameters
            // alone.
            animator.enabled = wanted <= 1 || (keepMoving && wanted == 2);
        }

        /// <summary>
        /// Ghosts never cast shadows, so they have no 0 ring: anything under 38 m is 1.
        /// </summary>
        private void GhostDetail(float distance)
        {
            if (glow != null) glow.enabled = distance < 25f;
            int wanted = distance < 38f ? 1 : distance < 70f ? 2 : 3;
            // Nothing happens before the first Ghostly pass, so the hiding Update does then is not
            // undone; once shown is set, the next call applies the ring.
            if (wanted == detail || !shown) return;
            detail = wanted;
            // Only renderers Ghostly has handled, depth twins included, are hidden at ring 3.
            foreach (Renderer r in ghosted) if (r != null) r.forceRenderingOff = wanted == 3;
            animator.enabled = wanted <= 1 || (keepMoving && wanted == 2);
        }

        // ── ghosts ────────────────────────────────────────────────────
        private readonly HashSet<Renderer> ghosted = new HashSet<Renderer>();
        /// <summary>
        /// Set on the first Look4Shaders call; the shader search is never repeated, even when it
        /// finds nothing.
        /// </summary>
        private static bool looked;
        private static Shader sprite, blend, invisible;
        private static Material painter, washer;
        /// <summary>
        /// Painted textures keyed by the instance IDs of their inputs, shared by every copy.
        /// </summary>
        private static readonly Dictionary<string, Texture> painted = new Dictionary<string, Texture>();
        private static readonly Color Wash = new Color(0.62f, 0.82f, 1f, 0.4f);

        /// <summary>
        /// Converts each renderer not yet in ghosted to ghost materials; called again by Update, it
        /// only picks up renderers added since.
        /// </summary>
        private void Ghostly()
        {
            Look4Shaders();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || ghosted.Contains(r)) continue;
                ghosted.Add(r);
                r.forceRenderingOff = false;
                // The renderer named shorts is switched off, not ghosted.
                if (r.name == "shorts")
                {
                    r.enabled = false;
                    continue;
                }
                // Reading materials gives this renderer its own copies, so the shared prefab
                // materials are left as they are.
                Material[] materials = r.materials;
                Mesh mesh = r is SkinnedMeshRenderer ? ((SkinnedMeshRenderer)r).sharedMesh
                          : r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null;
                int count = mesh != null ? Mathf.Max(1, mesh.subMeshCount) : materials.Length;
                // Materials beyond the sub-mesh count would draw the last sub-mesh again, which
                // shows as darker layers on a translucent body, so the extra entries are dropped.
                if (materials.Length > count) System.Array.Resize(ref materials, count);
                for (int i = 0; i < materials.Length; i++)
                    materials[i] = GhostMaterial(materials[i], ghost, BodyTexture(materials[i]));
                r.materials = materials;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                Renderer twin = DepthTwin(r, mesh, count, ghost);
                // The twin is added to ghosted so Ghostly never converts it and GhostDetail hides
                // it together with the body.
                if (twin != null) ghosted.Add(twin);
            }
        }

        private static Shader Loaded(string name)
        {
            // Searches every loaded shader by name and takes the first one the current graphics
            // device supports; returns null if none.
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (s != null && s.name == name && s.isSupported) return s;
            }
            return null;
        }

        private static void Look4Shaders()
        {
            if (looked) return;
            looked = true;
            sprite = Loaded("Sprites/Default");
            blend = Loaded("Legacy Shaders/Particles/Alpha Blended");
            invisible = Loaded("Unlit/Invis");
            Plugin.Debug("Spirits: shaders: see-through " + Name(sprite) + ", wash " + Name(blend) + ", depth " + Name(invisible));
        }

        private static string Name(Shader s) => s != null ? s.name : "none";

        /// <summary>
        /// Without the Sprites/Default shader it returns the original material, and the copy keeps
        /// its solid look.
        /// </summary>
        private static Material GhostMaterial(Material source, int style, Texture body)
        {
            if (source == null) return source;
            Look4Shaders();
            if (sprite == null) return source;
            Material m = new Material(sprite);
            // Shade is a flat, untextured blue tint drawn in the standard transparent queue, 3000.
            if (style == GhostShade)
            {
                m.color = new Color(0.62f, 0.8f, 1f, 0.32f);
            }
            else
            {
                // Soft keeps the body's detail: the painted body texture if there is one, else the
                // material's own main texture, else plain white, then washed blue.
                Texture texture = body != null ? body : source.HasProperty("_MainTex") ? source.mainTexture : null;
                m.mainTexture = Washed(texture != null ? texture : Texture2D.whiteTexture);
                m.color = new Color(1f, 1f, 1f, 0.42f);
            }
            m.renderQueue = style == GhostShade ? 3000 : GhostQueue;
            return m;
        }

        // an invisible copy of the mesh that writes depth before the translucent body draws
        private static Renderer DepthTwin(Renderer r, Mesh mesh, int parts, int style)
        {
            // Only GhostSoft gets a twin, and only when the Unlit/Invis shader and a mesh were
            // found.
            if (style != GhostSoft || invisible == null || mesh == null) return null;
            Material depth = new Material(invisible);
            depth.renderQueue = TwinQueue;
            Material[] materials = new Material[parts];
            // One depth material fills every sub-mesh slot, so the twin covers the whole mesh.
            for (int i = 0; i < parts; i++) materials[i] = depth;
            GameObject go = new GameObject("IoV_GhostDepth");
            go.transform.SetParent(r.transform, false);
            Renderer twin;
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            if (skinned != null)
            {
                SkinnedMeshRenderer copy = go.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = skinned.sharedMesh;
                // A skinned twin uses the same bones, so it deforms exactly like the body it
                // covers.
                copy.rootBone = skinned.rootBone;
                copy.bones = skinned.bones;
                copy.localBounds = skinned.localBounds;
                copy.updateWhenOffscreen = skinned.updateWhenOffscreen;
                twin = copy;
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                twin = go.AddComponent<MeshRenderer>();
            }
            twin.sharedMaterials = materials;
            twin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            twin.receiveShadows = false;
            return twin;
        }

        // The body's own texture with the worn armour painted on it
        private Texture BodyTexture(Material source)
        {
            // Only a material with a _ChestTex property, the body material, gets a painted
            // texture; all other materials return null and keep their own.
            if (source == null || !source.HasProperty("_ChestTex")) return null;
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null && look == null) return null;
            Texture body = source.mainTexture;
            // A networked copy reads its model and armour from the ZDO; a local copy reads them
            // from its Look.
            int model = zdo != null ? zdo.GetInt(ZDOVars.s_modelIndex, 0) : look.Model;
            if (vis != null && vis.m_models != null && model >= 0 && model < vis.m_models.Length
                && vis.m_models[model].m_baseMaterial != null && vis.m_models[model].m_baseMaterial.mainTexture != null)
            {
                // The model's base material from VisEquipment comes before the renderer's own
                // texture, so model 1 gets the female body texture even if the mesh still has the
                // other one.
                body = vis.m_models[model].m_baseMaterial.mainTexture;
            }
            if (body == null) return null;
            Texture legs = ArmorTexture(zdo != null ? zdo.GetInt(ZDOVars.s_legItem, 0) : Hash(look.Legs), "_LegsTex");
            Texture chest = ArmorTexture(zdo != null ? zdo.GetInt(ZDOVars.s_chestItem, 0) : Hash(look.Chest), "_ChestTex");
            if (legs == null && chest == null) return body;
            // Legs are painted first and chest on top, where both cover the same texels.
            return Paint(body, false, legs, chest);
        }

        /// <summary>
        /// Only the blue wash over the texture, without overlays; for example, a texture with
        /// instance ID 100 gets cache key 100w.
        /// </summary>
        private static Texture Washed(Texture texture) => Paint(texture, true);

        private static Texture ArmorTexture(int hash, string property)
        {
            // Hash 0, an unknown item, or an item without an armour material or without the given
            // property gives null.
            if (hash == 0 || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Material armor = item != null ? item.m_itemData.m_shared.m_armorMaterial : null;
            if (armor == null || !armor.HasProperty(property)) return null;
            return armor.GetTexture(property);
        }

        private static Texture Paint(Texture under, bool wash, params Texture[] over)
        {
            // The key joins the instance IDs of the base and of each overlay, 0 for a missing one:
            // base 100 with overlays 200 and none gives 100/200/0.
            string key = under.GetInstanceID() + (wash ? "w" : "");
            foreach (Texture t in over) key += "/" + (t != null ? t.GetInstanceID() : 0);
            if (painted.TryGetValue(key, out Texture cached) && cached != null) return cached;   // destroyed with the scene: rebuild
            // Without the needed shader, the base texture is returned unchanged and nothing is
            // cached.
            if (wash && blend == null) return under;
            if (sprite == null) return under;
            int width = under.width;
            foreach (Texture t in over) if (t != null) width = Mathf.Max(width, t.width);
            width = Mathf.Clamp(width, 16, 2048);
            // With overlays the target is square, sized by the widest input: a 1024 body under a
            // 2048 chest gives 2048 by 2048; a wash alone keeps the base texture's size, clamped
            // to 16..2048.
            int height = over.Length == 0 ? Mathf.Clamp(under.height, 16, 2048) : width;
            RenderTexture rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            rt.Create();
            Graphics.Blit(under, rt);              // the body's own texture is the backdrop
            // The active target is saved and put back after drawing, so the camera's rendering is
            // unaffected.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.PushMatrix();
            GL.LoadOrtho();                        // quads then cover the 0..1 x 0..1 target
            foreach (Texture t in over)
            {
                if (t == null) continue;
                if (painter == null) painter = new Material(sprite);
                painter.mainTexture = t;
                painter.color = Color.white;
                Quad(painter);                     // alpha lets the skin show through the cloth
            }
            if (wash)
            {
                if (washer == null) washer = new Material(blend);
                washer.mainTexture = Texture2D.whiteTexture;
                // The legacy particle shader doubles _TintColor, so halving each channel makes the
                // effective tint equal to Wash.
                washer.SetColor("_TintColor", new Color(Wash.r * 0.5f, Wash.g * 0.5f, Wash.b * 0.5f, Wash.a * 0.5f));
                Quad(washer);
            }
            GL.PopMatrix();
            RenderTexture.active = prev;
            // The RenderTexture is kept only in this cache and reused by every copy with the same
            // inputs.
            painted[key] = rt;
            return rt;
        }

        /// <summary>
        /// Draws one full-target quad with the material's first pass; it needs GL.LoadOrtho and an
        /// active target set by the caller.
        /// </summary>
        private static void Quad(Material m)
        {
            m.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            GL.TexCoord2(0, 0); GL.Vertex3(0, 0, 0);
            GL.TexCoord2(0, 1); GL.Vertex3(0, 1, 0);
            GL.TexCoord2(1, 1); GL.Vertex3(1, 1, 0);
            GL.TexCoord2(1, 0); GL.Vertex3(1, 0, 0);
            GL.End();
        }

        // ── building copies ───────────────────────────────────────────
        // a copy with no ZDO, parented under a local transform
        internal static SpiritHuman MakeLocal(Look look, int pose, string sitAnimation, int ghost, Transform under, Vector3 at, Quaternion turn, string rightHand = "", string leftHand = "")
        {
            // Returns null if Register has not added the prefab.
            GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabName);
            if (prefab == null) return null;
            NextLook = look;
            NextPose = pose;
            NextSitAnimation = sitAnimation;
            NextGhost = ghost;
            // Set only around Instantiate, with finally putting it back even if Instantiate
            // throws, so that only this copy gets no ZDO and Awake takes its local branch.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try
            {
                go = Instantiate(prefab, at, turn, under);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            go.name = "IoV_Spirit_local";
            SpiritHuman spirit = go.GetComponent<SpiritHuman>();
            VisEquipment equipment = go.GetComponent<VisEquipment>();
            if (equipment != null)
            {
                // Hand items are set after Instantiate, so the Next* handoff is not needed for
                // them.
                if (rightHand.Length > 0) equipment.SetRightItem(Hash(rightHand), 1);
                if (leftHand.Length > 0) equipment.SetLeftItem(Hash(leftHand), 0, 1);
            }
            if (spirit != null) spirit.Holding(rightHand, leftHand);
            // Only solid copies get a collider, which makes them block movement; ghosts stay
            // without one.
            if (ghost == Solid)
            {
                CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
                bool sitting = pose == Sit;
                // A seated copy gets a shorter capsule set back 0.1 m, matching the lower body.
                collider.center = sitting ? new Vector3(0f, 0.45f, 0.1f) : new Vector3(0f, 0.95f, 0f);
                collider.height = sitting ? 1.3f : 1.9f;
                collider.radius = 0.33f;
                go.layer = LayerMask.NameToLayer("character");
            }
            return spirit;
        }

        // seats a copy on a placed piece, using the seat of the piece's prefab
        internal static SpiritHuman SitOn(Look look, Transform piece, float along, int ghost, Transform under, string rightHand = "")
        {
            if (piece == null) return null;
            // An instance name like piece_bench01(Clone) loses everything from the bracket on, so
            // it matches the prefab name.
            string name = piece.name;
            int bracket = name.IndexOf('(');
            if (bracket >= 0) name = name.Substring(0, bracket);
            GameObject prefab = PrefabManager.Instance.GetPrefab(name.Trim());
            Chair chair = prefab != null ? prefab.GetComponentInChildren<Chair>(true) : null;
            if (chair == null || chair.m_attachPoint == null)
            {
                Plugin.Debug("Spirits: " + piece.name + " has no seat");
                return null;
            }
            // The seat is taken in the prefab's own frame, then placed with the instance's
            // transform, so a rotated or moved piece gives the right seat.
            Vector3 seat = prefab.transform.InverseTransformPoint(chair.m_attachPoint.position);
            Quaternion turn = Quaternion.Inverse(prefab.transform.rotation) * chair.m_attachPoint.rotation;
            // along shifts the copy sideways along the piece's long axis, so several copies can
            // share one bench.
            if (along != 0f) seat += SeatAxis(prefab) * along;
            return MakeLocal(look, Sit, chair.m_attachAnimation, ghost, under, piece.TransformPoint(seat), piece.rotation * turn, rightHand, "");
        }

        // the longer horizontal axis of the piece's meshes, in the piece's own frame
        internal static Vector3 SeatAxis(GameObject prefab)
        {
            // Merges the eight corners of each mesh's bounds, moved into the prefab root's frame,
            // into one box.
            Bounds bounds = default(Bounds);
            bool any = false;
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Bounds mesh = filter.sharedMesh.bounds;
                Matrix4x4 m = toLocal * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mesh.center + Vector3.Scale(mesh.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 point = m.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            // A bench 2 m wide in x and 0.6 m in z gives Vector3.right; a prefab with no meshes
            // gives a zero box, which also gives right.
            return bounds.size.x >= bounds.size.z ? Vector3.right : Vector3.forward;
        }

        // console test: removes nearby copies, then puts one of each style in front of the player
        internal static void SpawnTest(Terminal context)
        {
            // Needs a local player and the prefab registered in ZNetScene; otherwise it only
            // prints a message.
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (player == null || prefab == null)
            {
                context.AddString("No spirit prefab.");
                return;
            }
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            forward.y = 0f;
            forward.Normalize();
            right.y = 0f;
            right.Normalize();
            // Every test copy faces back toward the player.
            Quaternion facing = Quaternion.LookRotation(-forward);
            int removed = 0;
            foreach (SpiritHuman old in FindObjectsOfType<SpiritHuman>())
            {
                // Only networked copies within 25 m are removed; local copies without a valid
                // ZNetView are skipped.
                if (Vector3.Distance(old.transform.position, origin) > 25f || old.nview == null || !old.nview.IsValid()) continue;
                // Taking ownership first lets this client destroy copies another client owns.
                old.nview.ClaimOwnership();
                ZNetScene.instance.Destroy(old.gameObject);
                removed++;
            }
            Look dressed = new Look { Hair = "Hair3", Beard = "Beard5", Helmet = "IoV_CaptainHat", Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "IoV_SeafarerCape" };
            int[] styles = { Solid, GhostSoft, GhostShade };
            // These copies are networked, so the Next* fields go through Awake's owner branch and
            // into each new ZDO.
            for (int i = 0; i < styles.Length; i++)
            {
                NextLook = dressed;
                NextPose = Stand;
                NextGhost = styles[i];
                // The three stand 4 m ahead at -3.75, -1.25 and 1.25 m to the right, 2.5 m apart.
                Instantiate(prefab, Ground(origin + forward * 4f + right * (i * 2.5f - 3.75f)), facing);
            }
            Look seated = new Look { Model = 1, Hair = "Hair12", Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", HairColor = new Vector3(0.85f, 0.75f, 0.55f) };
            GameObject bench = ZNetScene.instance.GetPrefab("piece_bench01");
            Chair chair = bench != null ? bench.GetComponentInChildren<Chair>(true) : null;
            if (bench != null && chair != null && chair.m_attachPoint != null)
            {
                Vector3 at = Ground(origin + forward * 4f + right * 4f);
                Quaternion turn = Quaternion.LookRotation(-forward);
                Instantiate(bench, at, turn);
                // The seat comes from the bench prefab's attach point, turned with the placed
                // bench, the same way SitOn places it.
                Vector3 seat = at + turn * bench.transform.InverseTransformPoint(chair.m_attachPoint.position);
                Quaternion seatTurn = turn * (Quaternion.Inverse(bench.transform.rotation) * chair.m_attachPoint.rotation);
                NextLook = seated;
                NextPose = Sit;
                NextSitAnimation = chair.m_attachAnimation;
                NextGhost = GhostSoft;
                Instantiate(prefab, seat, seatTurn);
                Plugin.Log.LogInfo("Spirits: seated on piece_bench01 with " + chair.m_attachAnimation);
            }
            else
            {
                context.AddString("No bench with a seat found.");
            }
            context.AddString("Spirits (" + removed + " old ones removed), left to right: solid, soft, shade, and seated on a bench (soft).");
        }

        /// <summary>
        /// Sets the height to solid ground at that spot when ZoneSystem is present; otherwise the
        /// point is unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetSolidHeight(p);
            return p;
        }
    }
}
