using UnityEngine;

namespace PetCompanion
{
    // A tractor beam from the owner's grabber to whatever the pet is pulling. It uses the game's own
    // beam material and width curves, captured from PhysGrabBeam at setup, with a plain fallback line.
    internal sealed class PetBeam
    {
        /// <summary>
        /// Number of sampled points along the curve.
        /// </summary>
        private const int Points = 20;

        private readonly GameObject _go;
        private readonly LineRenderer _line;
        private readonly Transform _origin;
        private readonly Material _own;     // the fallback line's material, made here
        private bool _fresh = true;
        private Vector3 _smooth;

        internal PetBeam(PlayerAvatar owner)
        {
            PhysGrabber g = owner != null ? owner.physGrabber : null;
            // Null when the owner has no grabber beam; Show then falls back to the camera.
            _origin = g != null && g.physGrabBeamComponent != null ? g.physGrabBeamComponent.PhysGrabPointOrigin : null;

            _go = new GameObject("PetGrabBeam");
            _line = _go.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = Points;
            _line.numCapVertices = 4;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;

            LineRenderer src = g != null && g.physGrabBeam != null ? g.physGrabBeam.GetComponent<LineRenderer>() : null;
            // Shares the game beam's material rather than copying it. Without one, a plain purple
            // line is used.
            if (src != null) { _line.sharedMaterial = src.sharedMaterial; _line.widthCurve = src.widthCurve; _line.widthMultiplier = src.widthMultiplier; _line.textureMode = src.textureMode; _line.colorGradient = src.colorGradient; }
            else { _line.widthMultiplier = 0.05f; _line.material = _own = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.7f, 0.4f, 1f, 0.9f) }; }
            _line.enabled = false;
        }

        // The beam starts at the owner's grabber (or just below the camera), bends toward the smoothed
        // puller point and ends at grabPoint.
        internal void Show(Vector3 grabPoint, Vector3 puller)
        {
            if (_line == null) { return; }

            // The last resort is the puller itself, which makes the beam nearly straight from
            // puller to grab point.
            Vector3 origin = _origin != null ? _origin.position
                : Camera.main != null ? Camera.main.transform.position + Camera.main.transform.forward * 0.3f - Vector3.up * 0.3f
                : puller;
            // After Hide, smoothing restarts at the puller so the bend does not sweep in from an
            // old position.
            if (_fresh) { _smooth = puller; _fresh = false; }
            // Easing depends on frame rate. At 60 fps about a sixth of the gap closes per frame,
            // and frames longer than 0.1 s snap straight to the puller.
            _smooth = Vector3.Lerp(_smooth, puller, Time.deltaTime * 10f);
            // t runs from 0 to 1 inclusive, so the first point sits at origin and the last at
            // grabPoint.
            for (int i = 0; i < Points; i++) { float t = i / (float)(Points - 1); _line.SetPosition(i, Bezier(t, origin, _smooth, grabPoint)); }
            _line.enabled = true;
        }

        internal void Hide()
        {
            if (_line != null) { _line.enabled = false; }
            _fresh = true;
        }

        /// <summary>
        /// After this, Show does nothing, because the destroyed LineRenderer compares equal to
        /// null.
        /// </summary>
        internal void Destroy() { if (_go != null) { Object.Destroy(_go); } if (_own != null) { Object.Destroy(_own); } }

        private static Vector3 Bezier(float t, Vector3 a, Vector3 b, Vector3 c)
        {
            float u = 1f - t;
            // Quadratic Bezier. The smoothed point bends the curve but does not lie on it; t=0.5
            // gives 0.25a + 0.5b + 0.25c.
            return u * u * a + 2f * u * t * b + t * t * c;
        }
    }
}
