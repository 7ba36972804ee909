/*
 * Clones the owner's flashlight onto the pet and, in LateUpdate, plays its show-and-hide cycle
 * once F has been assigned. The clone is rebuilt whenever F's body changes or the clone or its
 * source is lost, with attempts at most every 2 s. After that come Step for the state machine and
 * Place to copy the anchor's pose and scale. AimLight then turns the beam, the spotlight intensity
 * is written, and ClickAnim finishes the frame. Rotation, scale, light and click curves and speeds
 * are read from the source FlashlightController each frame. Teardown returns everything to Hidden
 * and also runs when this component is destroyed.
 */
using UnityEngine;

namespace PetCompanion;

/// <summary>
/// The owner's flashlight cloned onto the pet's anchor, with its state machine:
/// Hidden, Intro (swing around, scale up), LightOn, Idle, LightOff (click),
/// Outro (swing back, scale down). Teardown removes the clone.
/// </summary>
[DefaultExecutionOrder(600)]
internal sealed class PetFlashlight : MonoBehaviour
{
    internal PetFollower F;
    private St _st = St.Hidden;
    /// <summary>
    /// Body the clone was built for. When it differs from F.BodyRef, the clone is rebuilt.
    /// </summary>
    private BodyClone.Body _builtFor;
    private FlashlightController _src;
    private GameObject _root;
    private Transform _hide, _click;
    private MeshRenderer _mesh, _shadows;
    private Light _spot;
    private Behaviour _halo;
    /// <summary>
    /// _timer counts down within each state; _scale multiplies the anchor-matched scale in Place.
    /// </summary>
    private float _timer, _scale;
    /// <summary>
    /// Curve positions from 0 to 1, each clamped, for the intro swing, outro swing, light-up and
    /// click.
    /// </summary>
    private float _introRot, _outroRot, _lightOn, _clickLerp;
    private bool _clicking;
    /// <summary>
    /// _retryAt is an unscaled time before which no rebuild is attempted.
    /// </summary>
    private float _intensity, _retryAt;
    private Quaternion _aim = Quaternion.identity;
    /// <summary>
    /// False until the first aim, so the beam snaps on its first frame and eases afterwards.
    /// </summary>
    private bool _aimSet;

    /// <summary>
    /// True from Intro through LightOff, unless F.CrawlNow.
    /// </summary>
    internal bool ArmUp => _st != St.Hidden && _st != St.Outro && !F.CrawlNow;

    /// <summary>
    /// A missing or empty curve acts as identity and returns t unchanged.
    /// </summary>
    private static float Eval(AnimationCurve c, float t) => c != null && c.length > 0 ? c.Evaluate(t) : t;

    private void Teardown()
    {
        if (_root != null)
        {
            Destroy(_root);
        }

        // Destroy is deferred, so references are cleared right away and LateUpdate sees no clone.
        _root = null;
        _builtFor = null;
        _st = St.Hidden;
        _scale = 0f;
    }

    private bool Build(BodyClone.Body body)
    {
        var fc = F.Owner != null ? F.Owner.flashlightController : null;
        if (fc == null || fc.mesh == null || fc.spotlight == null || body.FlashAnchor == null)
        {
            return false;
        }

        var src = fc.transform;
        // The clone starts under BodyClone.Holder and is later moved under F's transform.
        var root = Object.Instantiate(fc.gameObject, BodyClone.Holder);
        root.name = "PetFlashlight";
        var T = root.transform;
        // These are the clone's counterparts of the source's parts. Mesh and spotlight are
        // required; the rest are optional and null-checked wherever used.
        _hide = BodyClone.Map(fc.hideTransform, src, T);
        _click = BodyClone.Map(fc.clickTransform, src, T);
        var mesh = BodyClone.Map(fc.mesh.transform, src, T);
        var shadowMesh = BodyClone.Map(fc.meshShadows != null ? fc.meshShadows.transform : null, src, T);
        var spot = BodyClone.Map(fc.spotlight.transform, src, T);
        var halo = fc.halo != null ? BodyClone.Map(fc.halo.transform, src, T) : null;
        // The halo's concrete type is recorded so the same component type can be fetched from the
        // clone.
        var haloType = fc.halo != null ? fc.halo.GetType() : null;
        if (mesh == null || spot == null)
        {
            Object.Destroy(root);
            return false;
        }

        _mesh = mesh.GetComponent<MeshRenderer>();
        _shadows = shadowMesh != null ? shadowMesh.GetComponent<MeshRenderer>() : null;
        _spot = spot.GetComponent<Light>();
        _halo = halo != null && haloType != null ? halo.GetComponent(haloType) as Behaviour : null;

        // strip every script from the clone but the halo, destroying immediately so no cloned
        // script gets another Update on the copied spotlight
        const int Passes = 3;
        // Each pass fetches a fresh component list. Destroy failures are swallowed, so the next
        // pass tries those components again.
        for (var pass = 0; pass < Passes; pass++)
        {
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb != null && mb != _halo && mb.GetType() != typeof(PetFlashlight))
                {
                    try
                    {
                        Object.DestroyImmediate(mb);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Audio sources are removed so the clone makes no sound.
        foreach (var s in root.GetComponentsInChildren<AudioSource>(true))
        {
            Object.DestroyImmediate(s);
        }

        // the whole clone goes on the triggers layer
        var trg = LayerMask.NameToLayer("Triggers");
        foreach (var tr in root.GetComponentsInChildren<Transform>(true))
        {
            tr.gameObject.layer = trg;
        }

        // Without a mesh renderer and a light, the clone is discarded and Build fails, so
        // LateUpdate retries after the wait.
        if (_mesh == null || _spot == null)
        {
            Object.Destroy(root);
            return false;
        }

        // All visuals start off; Step turns them on as the states progress.
        _mesh.enabled = false;
        if (_shadows != null)
        {
            _shadows.enabled = false;
        }

        _spot.enabled = false;
        if (_halo != null)
        {
            _halo.enabled = false;
        }

        // With false, local values are kept; Place sets the world pose every frame anyway.
        T.SetParent(F.transform, false);
        root.SetActive(true);
        _root = root;
        _src = fc;
        _builtFor = body;
        _st = St.Hidden;
        _scale = 0f;
        _aimSet = false;
        Plugin.Log.LogInfo("Pet flashlight: built (halo " + (_halo != null ? "yes" : "no") + ", shadows " +
                           _spot.shadows + ")");
        return true;
    }

    private static bool WorldAllows()
    {
        // not before the level is running, not in the lobby or the menu level, and in the shop
        // only when the environment asks for flashlights there
        if (GameDirector.instance == null || GameDirector.instance.currentState < GameDirector.gameState.Main)
        {
            return false;
        }

        if (SemiFunc.RunIsLobby() || SemiFunc.MenuLevel())
        {
            return false;
        }

        if (SemiFunc.RunIsShop() && (EnvironmentDirector.Instance == null ||
                                     !EnvironmentDirector.Instance.AmbientLightOverrideShopFlashlight))
        {
            return false;
        }

        return true;
    }

    private void LateUpdate()
    {
        if (F == null)
        {
            return;
        }

        var body = F.BodyRef;
        // Without a body or anchor, any existing clone is removed and nothing else runs.
        if (body == null || body.FlashAnchor == null)
        {
            if (_root != null)
            {
                Teardown();
            }

            return;
        }

        if (_builtFor != body || _root == null || _src == null)
        {
            if (_root != null)
            {
                Teardown();
            }

            if (Time.unscaledTime < _retryAt)
            {
                return;
            }

            // The retry time is set before Build, so a failed build waits 2 s of unscaled time
            // before the next attempt.
            _retryAt = Time.unscaledTime + 2f;
            if (!Build(body))
            {
                return;
            }
        }

        var dt = Time.deltaTime;
        var wanted = F.FlashlightWanted && WorldAllows();
        var quick = F.FlashlightQuick;
        // On F.Vit.Down everything switches off at once and the state drops to Hidden, skipping
        // Outro. If wanted still holds, Step starts Intro again in the same frame.
        if (F.Vit.Down && _st != St.Hidden)
        {
            _st = St.Hidden;
            _mesh.enabled = false;
            if (_shadows != null)
            {
                _shadows.enabled = false;
            }

            _spot.enabled = false;
            if (_halo != null)
            {
                _halo.enabled = false;
            }

            _scale = 0f;
        }

        // a quick stop cuts a lamp that is still coming up straight to idle, so it can switch off
        if (!wanted && quick && _st > St.Hidden && _st < St.Idle)
        {
            _st = St.Idle;
            // The cut swing and light curve start from their beginning next time.
            _introRot = 0f;
            _lightOn = 0f;
        }

        Step(wanted, quick, dt);
        // Step sets the state, _scale and _intensity; Place and the intensity write below then use
        // those values.
        Place();
        AimLight(dt);
        // brighter once every extraction point is done
        var hi = _intensity;
        if (RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted)
        {
            // _intensity stays unboosted, so the factor is applied fresh each frame and never
            // compounds; Idle's 1 becomes 3.5.
            hi *= 3.5f;
        }

        _spot.intensity = hi;
        ClickAnim(dt);
    }

    private void Show(bool on)
    {
        _mesh.enabled = on;
        if (_shadows != null)
        {
            _shadows.enabled = on;
        }
    }

    private void Step(bool wanted, bool quick, float dt)
    {
        switch (_st)
        {
            case St.Hidden:
                if (wanted)
                {
                    _st = St.Intro;
                    // Intro lasts this 1 s timer whether or not the swing curve has reached 1.
                    _timer = 1f;
                }

                break;
            case St.Intro:
                Show(true);
                // The swing advances at twice the source speed; the angle moves from hiddenRot at
                // 0 to 0 at 1.
                _introRot = Mathf.Clamp01(_introRot + _src.introRotSpeed * 2f * dt);
                var a = Mathf.LerpUnclamped(_src.hiddenRot, 0f, Eval(_src.introCurveRot, _introRot));
                if (_hide != null)
                {
                    _hide.localRotation = Quaternion.Euler(0f, -a, -a);
                    _hide.localPosition = Vector3.zero;
                }

                _scale = Mathf.LerpUnclamped(0f, 1f, Eval(_src.introCurveScale, _introRot));
                if (_timer <= 0f)
                {
                    // Leaving Intro resets the swing and starts the click animation.
                    _st = St.LightOn;
                    _timer = 0.5f;
                    _introRot = 0f;
                    _clicking = true;
                }
                else
                {
                    _timer -= dt;
                }

                break;
            case St.LightOn:
                _spot.enabled = true;
                if (_halo != null)
                {
                    _halo.enabled = true;
                }

                // Intensity is read before _lightOn advances, so each frame shows the curve one
                // step behind.
                _intensity = Mathf.LerpUnclamped(0f, 1f, Eval(_src.lightOnCurve, _lightOn));
                _lightOn = Mathf.Clamp01(_lightOn + _src.lightOnSpeed * dt);
                if (_timer <= 0f)
                {
                    _st = St.Idle;
                    _lightOn = 0f;
                }
                else
                {
                    _timer -= dt;
                }

                break;
            case St.Idle:
                _intensity = 1f;
                if (!wanted)
                {
                    _st = St.LightOff;
                    // A quick stop gives LightOff no wait, so the next frame moves straight to a
                    // 0.25 s Outro.
                    _timer = quick ? 0f : 0.25f;
                    _clicking = true;
                }

                break;
            case St.LightOff:
                _spot.enabled = false;
                if (_halo != null)
                {
                    _halo.enabled = false;
                }

                _intensity = 0f;
                if (_timer <= 0f)
                {
                    _st = St.Outro;
                    _timer = quick ? 0.25f : 1f;
                }
                else
                {
                    _timer -= dt;
                }

                break;
            case St.Outro:
                // A quick Outro swings at five times the source speed instead of two.
                _outroRot = Mathf.Clamp01(_outroRot + _src.outroRotSpeed * (quick ? 5f : 2f) * dt);
                var b = Mathf.LerpUnclamped(0f, _src.hiddenRot, Eval(_src.outroCurveRot, _outroRot));
                if (_hide != null)
                {
                    _hide.localRotation = Quaternion.Euler(0f, b, -b);
                    _hide.localPosition = Vector3.zero;
                }

                _scale = Mathf.LerpUnclamped(1f, 0f, Eval(_src.outroCurveScale, _outroRot));
                if (_timer <= 0f)
                {
                    // At the end of Outro the mesh is hidden and the swing and scale reset for the
                    // next Intro.
                    _st = St.Hidden;
                    Show(false);
                    _outroRot = 0f;
                    _scale = 0f;
                }
                else
                {
                    _timer -= dt;
                }

                break;
        }
    }

    private void Place()
    {
        var anchor = F.BodyRef.FlashAnchor;
        var T = _root.transform;
        T.position = anchor.position;
        T.rotation = anchor.rotation;
        var w = anchor.lossyScale;
        var p = T.parent;
        var ps = p != null ? p.lossyScale : Vector3.one;
        // Anchor world scale divided by parent world scale, per axis, gives a local scale matching
        // the anchor. For example, an anchor scale of 2 under a parent of 0.5 gives 4, and times
        // _scale 0.5 gives 2. The 0.0001 floor prevents division by zero.
        T.localScale = new Vector3(w.x / Mathf.Max(0.0001f, ps.x), w.y / Mathf.Max(0.0001f, ps.y),
            w.z / Mathf.Max(0.0001f, ps.z)) * _scale;
        if (_shadows != null && _mesh != null)
        {
            // The shadow mesh is placed at the anchor separately and takes the main mesh's local
            // scale.
            _shadows.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            _shadows.transform.localScale = _mesh.transform.localScale;
        }
    }

    // aim the beam along the pet's heading, tilted a little down, clamped and eased
    private void AimLight(float dt)
    {
        var heading = F.transform.forward;
        var flat = Vector3.ProjectOnPlane(heading, Vector3.up);
        // If the heading is nearly vertical (horizontal length under 0.1), the clone's forward is
        // used instead.
        if (flat.sqrMagnitude < 0.01f)
        {
            flat = _root.transform.forward;
        }

        // The downward tilt is added before normalizing; it lowers a level heading by roughly 7
        // degrees.
        var wantd = flat.normalized + Vector3.down * 0.12f;
        var q = Quaternion.LookRotation(SemiFunc.ClampDirection(wantd.normalized, _root.transform.forward, 45f));
        // Frame-rate-independent easing: at dt = 0.016, about 15% of the remaining turn is covered
        // each frame.
        _aim = _aimSet ? Quaternion.Slerp(_aim, q, 1f - Mathf.Exp(-10f * dt)) : q;
        _aimSet = true;
        _spot.transform.rotation = _aim;
    }

    private void ClickAnim(float dt)
    {
        if (_clicking && _click != null)
        {
            // The angle is read before _clickLerp advances; when _clickLerp reaches 1 it resets
            // and the click stops until the next state change sets _clicking.
            var a = Mathf.LerpUnclamped(0f, _src.clickStrength, Eval(_src.clickCurve, _clickLerp));
            _click.localRotation = Quaternion.Euler(0f, -a, 0f);
            _clickLerp = Mathf.Clamp01(_clickLerp + _src.clickSpeed * dt);
            if (_clickLerp >= 1f)
            {
                _clickLerp = 0f;
                _clicking = false;
            }
        }
    }

    /// <summary>
    /// Removes the clone together with this component.
    /// </summary>
    private void OnDestroy() => Teardown();

    /// <summary>
    /// Declaration order matters: the quick-stop check treats values strictly between Hidden and
    /// Idle, Intro and LightOn, as still coming up.
    /// </summary>
    private enum St
    {
        Hidden,
        Intro,
        LightOn,
        Idle,
        LightOff,
        Outro,
    }
}
