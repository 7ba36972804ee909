using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PetCompanion;

// Spawns the pet's own player body: a deep copy of a live player's
// visuals + cosmetics. The clone's avatar component is never Setup, so
// the game never registers it and its Photon/VR scripts are stripped —
// it is the same art, no voice, no tracking.
internal static class BodyClone
{
    private static Transform _holder;
    internal static Transform Holder
    {
        get
        {
            // Unity's null check also catches a holder destroyed elsewhere, which is then rebuilt.
            if (_holder == null)
            {
                var h = new GameObject("PetCompanion_BodyHolder");
                // Inactive, so copies instantiated under it don't run Awake/OnEnable until moved
                // out. DontDestroyOnLoad keeps it across scene loads.
                h.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(h);
                _holder = h.transform;
            }
            return _holder;
        }
    }

    // Translate a transform (or component) inside src into the clone.
    internal static Transform Map(Transform t, Transform srcRoot, Transform cloneRoot)
    {
        if (t == null) return null;
        var chain = new List<int>();
        var cur = t;
        // Records sibling indices from t up to srcRoot. Reaching a null parent means t is not
        // under srcRoot. The path is only valid while the clone keeps the source's child order, so
        // every Map call must run before anything in the clone is destroyed.
        while (cur != srcRoot)
        {
            if (cur == null) return null;
            chain.Add(cur.GetSiblingIndex());
            cur = cur.parent;
        }

        var node = cloneRoot;
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            // The clone has fewer children along the path, so there is no counterpart.
            if (chain[i] >= node.childCount) return null;
            node = node.GetChild(chain[i]);
        }
        return node;
    }

    // Scripts the clone must keep: the avatar itself and the cosmetic
    // spring drivers (the hat wiggles off the clone's own spring).
    private static bool Keep(MonoBehaviour mb)
    {
        if (mb is PlayerAvatarVisuals) return true;
        var n = mb.GetType().Name;
        // Matched by type name, so every type whose name starts with "Cosmetic" survives the strip
        // passes.
        return n.StartsWith("Cosmetic") || n == "PlayerSpringImpulse" || n == "PlayerMaterial";
    }

    private static void DestroyAll<T>(GameObject go) where T : Component
    {
        // Failures are swallowed so one component that can't be removed doesn't stop the rest.
        foreach (var c in go.GetComponentsInChildren<T>(true))
            if (c != null)
                try { UnityEngine.Object.DestroyImmediate(c); } catch { }
    }

    internal static Body Create(PlayerAvatar src)
    {
        var srcVisuals = src != null ? src.playerAvatarVisuals : null;
        var srcCosmetics = src != null ? src.playerCosmetics : null;
        // A null src lands here too, before any clone is made.
        if (srcVisuals == null || srcCosmetics == null)
        {
            Plugin.Log.LogWarning("Player body: source avatar has no visuals/cosmetics yet");
            return null;
        }
        var srcRoot = srcVisuals.transform;

        var model = UnityEngine.Object.Instantiate(srcVisuals.gameObject, Holder);
        model.name = "PetBodyModel";
        var cloneRoot = model.transform;

        // Mapped now, while the clone's hierarchy still mirrors the source.
        Transform flashAnchor = null;
        try
        {
            var flashlight = src.flashlightController;
            if (flashlight != null && flashlight.FollowTransformClient != null)
                flashAnchor = Map(flashlight.FollowTransformClient, srcRoot, cloneRoot);
        }
        catch { }

        var parents = new List<PlayerCosmetics.CosmeticParent>();
        foreach (var p in srcCosmetics.cosmeticParents)
        {
            var cloneParent = new PlayerCosmetics.CosmeticParent
            {
                cosmeticType = p.cosmeticType,
                resetTransform = p.resetTransform,
                parent = Map(p.parent, srcRoot, cloneRoot),
                baseMeshParents =
                    (p.baseMeshParents ?? new List<Transform>())
                    .Select(t => Map(t, srcRoot, cloneRoot)).Where(t => t != null).ToList(),
                baseMeshes =
                    (p.baseMeshes ?? new List<Transform>())
                    .Select(t => Map(t, srcRoot, cloneRoot)).Where(t => t != null).ToList(),
            };
            if (p.springImpulse != null)
            {
                var spring = Map(p.springImpulse.transform, srcRoot, cloneRoot);
                cloneParent.springImpulse = spring != null ? spring.GetComponent<PlayerSpringImpulse>() : null;
            }
            parents.Add(cloneParent);
        }

        // The game's own UI on a living player (a health heart above the
        // head) must not be a persistent fixture on the pet's body.
        var removedUi = new List<string>();
        // The array is taken up front. Destroying a parent also destroys children still listed,
        // which then read as null.
        foreach (var t in model.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || t == cloneRoot) continue;
            var n = t.name.ToLowerInvariant();
            if (n.Contains("health") || n.Contains("heart") || n.Contains("heal"))
            {
                removedUi.Add(t.name + " <- " + (t.parent != null ? t.parent.name : "?"));
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
        }
        Plugin.Log.LogInfo("Player body: removed health display objects: " +
            (removedUi.Count > 0 ? string.Join("; ", removedUi.ToArray()) : "none found"));

        // Equipped cosmetics belong to the real avatar's purchase/equipped
        // state; the clone rides the pet's own outfit via SetupCosmeticsLogic
        // (which recreats them directly). Saved/restored state must never
        // decide what the clone shows — and an equipped cosmetic's state run
        // can also clobber this clone's own materials.
        foreach (var c in model.GetComponentsInChildren<Cosmetic>(true))
        {
            if (c == null) continue;
            if (c.meshParents != null)
                foreach (var mp in c.meshParents)
                    if (mp != null) UnityEngine.Object.DestroyImmediate(mp.gameObject);
            // Checked again because destroying a mesh parent can take c's own object with it.
            if (c != null) UnityEngine.Object.DestroyImmediate(c.gameObject);
        }

        // The talker's Ex eyes, brow and mouth are enum int fields the
        // voice pipeline writes each frame; recorded once here, replayed
        // onto the clone's own renderers every frame by PetFace.
        var face = PetFace.Capture(model.GetComponentInChildren<PlayerExpression>(true));

        // Jaw: PlayerAvatarTalkAnimation.Update() drives the raw voice
        // volume straight onto the jaw's Z rotation. The clone's talk
        // component is never Setup (no voice chat link), so its volume is
        // dead air and its jaw sat frozen closed. Redriven from the pet's
        // own voice in PetMouth instead.
        var talk = model.GetComponentInChildren<PlayerAvatarTalkAnimation>(true);
        var jaw = talk != null && talk.objectToRotate != null
            ? talk.objectToRotate.transform : null;
        // 45 matches Body's default JawMax when no talk component is found.
        var jawMax = talk != null ? talk.rotationMaxAngle : 45f;
        var jawRest = jaw != null ? jaw.localRotation : Quaternion.identity;

        // The reach arms (tucked in while holding an item) are rotated each
        // frame by PlayerAvatarRightArm/LeftArm from the real player's held
        // state and left alone when false, so the clone's own arms stay in
        // the tucked pose and the body looks yanked back. Recorded here and
        // redriven from the pet's own carry/held state in PetPose, which
        // tweens in/out symmetric to the vanilla update.
        var rArm = model.GetComponentInChildren<PlayerAvatarRightArm>(true);
        var lArm = model.GetComponentInChildren<PlayerAvatarLeftArm>(true);
        var armR = rArm != null ? rArm.rightArmTransform : null;
        var armL = lArm != null ? lArm.leftArmTransform : null;

        var stripped = new HashSet<string>();
        // Several passes, because a component another still depends on may refuse removal until
        // that one is gone. The set keeps each type name once across passes.
        for (var pass = 0; pass < 4; pass++)
        {
            foreach (var mb in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || Keep(mb)) continue;
                var n = mb.GetType().Name;
                try { UnityEngine.Object.DestroyImmediate(mb); stripped.Add(n); }
                catch { }
            }
        }
        // Physics, lights, audio and effects go only after the scripts that might use them.
        DestroyAll<Joint>(model);
        DestroyAll<Collider>(model);
        DestroyAll<Rigidbody>(model);
        DestroyAll<Light>(model);
        DestroyAll<AudioLowPassFilter>(model);
        DestroyAll<AudioSource>(model);
        DestroyAll<ParticleSystem>(model);
        DestroyAll<LineRenderer>(model);
        DestroyAll<TrailRenderer>(model);
        Plugin.Log.LogInfo("Player body: removed scripts: " + string.Join(", ", stripped.ToArray()));

        var visuals = model.GetComponent<PlayerAvatarVisuals>();
        var anim = model.GetComponent<Animator>();
        // Both must sit on the model root itself, not on a child.
        if (visuals == null || anim == null)
        {
            Plugin.Log.LogWarning("Player body: copy lost its visuals/animator");
            UnityEngine.Object.DestroyImmediate(model);
            return null;
        }
        // Disabled and unhooked from any player, so it never acts for the source avatar.
        visuals.enabled = false;
        visuals.playerAvatar = null;
        visuals.playerAvatarMenu = null;
        visuals.isMenuAvatar = false;
        visuals.animator = anim;

        // A component that defaults to an empty parent list destroys every
        // active cosmetic object the instant it enables.
        var cosmeticsHost = new GameObject("PetBodyCosmetics");
        // Created inactive so the PlayerCosmetics is fully configured before its Awake runs.
        cosmeticsHost.SetActive(false);
        cosmeticsHost.transform.SetParent(Holder, false);
        var cosmeticsComp = cosmeticsHost.AddComponent<PlayerCosmetics>();
        cosmeticsComp.playerAvatarVisuals = visuals;
        cosmeticsComp.cosmeticParents = parents;
        cosmeticsComp.previewColors = false;
        cosmeticsComp.previewCosmetics = false;
        cosmeticsComp.firstSetup = false;
        cosmeticsComp.firstSetupCoroutine = true; // inactive host; Awake must not spawn anything
        visuals.playerCosmetics = cosmeticsComp;

        var go = new GameObject("PetBody");
        // The model leaves the inactive holder here and becomes active under the new root.
        model.transform.SetParent(go.transform, false);
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one;
        cosmeticsHost.transform.SetParent(go.transform, false);
        // Activated last, once visuals and parents are wired.
        cosmeticsHost.SetActive(true);

        anim.enabled = true;
        anim.speed = 1f;

        var b = new Body
        {
            Root = go, Model = model.transform, Cosmetics = cosmeticsComp,
            Visuals = visuals, Anim = anim, Face = face,
            Jaw = jaw, JawMax = jawMax, JawRest = jawRest,
            ArmR = armR, ArmL = armL, FlashAnchor = flashAnchor,
            ArmRRest = armR != null ? armR.localRotation : Quaternion.identity,
            ArmLRest = armL != null ? armL.localRotation : Quaternion.identity,
        };
        // Caches every animator parameter name with its type.
        foreach (var p in anim.parameters) b.Params[p.name] = p.type;

        // The vanilla avatar drives meshes out-of-band (menu previews,
        // render-to-tex); keep the freshly created cosmetic meshes on.
        foreach (var p in parents)
            foreach (var m in p.baseMeshes)
                m.gameObject.SetActive(true);

        // Built last, after every Body field is filled.
        b.Driver = new BodyDriver(b);
        return b;
    }

    // Suit/hat/colors on the clone via the game's own logic (cosmetic set
    // snapshot + avatar-recorded colors replayed per-palette). Assignments
    // must not disable the object the routine runs on.
    internal static void Apply(Body b, Outfit o)
    {
        if (b == null || b.Cosmetics == null || o == null) return;
        // Normalised first so the arrays applied and recorded below agree.
        o.Normalize();
        // The clone has no PhotonView: only this client wears and applies
        // the look, locally.
        b.Cosmetics.SetupCosmeticsLogic(o.cosmetics.ToArray(), false);
        b.Cosmetics.SetupColorsLogic(o.colors.ToArray());
        // ToArray copies, so later edits to the outfit's lists don't change what SameOutfit
        // compares against.
        b.LastCosmetics = o.cosmetics.ToArray();
        b.LastColors = o.colors.ToArray();
        // Runs after setup, which creates fresh cosmetic renderers that also need the layer and
        // shadows.
        FixRenderers(b);
    }

    // The clone renders like the player it was cloned from: on the
    // PlayerVisuals layer with shadow casting on.
    internal static void FixRenderers(Body b)
    {
        var layer = LayerMask.NameToLayer("PlayerVisuals");
        foreach (var r in b.Root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // NameToLayer returns -1 when the layer doesn't exist; the layer is then left as it
            // was.
            if (layer >= 0) r.gameObject.layer = layer;
            r.shadowCastingMode = ShadowCastingMode.On;
        }
    }

    internal static bool SameOutfit(Body b, Outfit o)
    {
        // False until Apply has run once. o must not be null; unlike Apply, this does not check
        // it.
        return b.LastCosmetics != null && b.LastColors != null
            && b.LastCosmetics.SequenceEqual(o.cosmetics)
            && b.LastColors.SequenceEqual(o.colors);
    }

    internal class Body
    {
        internal GameObject Root;
        internal Transform Model;
        internal PlayerCosmetics Cosmetics;
        internal PlayerAvatarVisuals Visuals;
        internal Animator Anim;
        internal BodyDriver Driver;
        internal int[] LastCosmetics;
        internal int[] LastColors;
        internal readonly Dictionary<string, AnimatorControllerParameterType> Params
            = new Dictionary<string, AnimatorControllerParameterType>();
        internal PetFace Face;
        internal Transform Jaw;
        internal float JawMax = 45f;
        internal Quaternion JawRest = Quaternion.identity;
        internal Transform ArmR;
        internal Transform ArmL;
        internal Quaternion ArmRRest = Quaternion.identity;
        internal Quaternion ArmLRest = Quaternion.identity;
        internal Transform FlashAnchor;
    }
}
