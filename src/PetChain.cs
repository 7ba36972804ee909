/*
 * Builds one LineRenderer on its own GameObject in the constructor and, on each call to Show,
 * rewrites all of its points as a curve from a to b that sags and wobbles over time. Hide only
 * deactivates the object. Destroy frees both the object and the material created here; nothing
 * else releases them. Positions change only inside Show, so the motion advances only as often as
 * Show is called.
 */
using UnityEngine;

namespace PetCompanion;

/// <summary>
/// A neon-green chain held between the player's hand and the pet while being
/// grabbed: a LineRenderer drawn between two points.
/// </summary>
internal sealed class PetChain
{
    private readonly GameObject _go;
    private readonly LineRenderer _line;
    private readonly Material _mat;
    /// <summary>
    /// Vertex count along the curve; t steps by 1/17, so the first and last points land exactly on
    /// a and b.
    /// </summary>
    private const int Points = 18;

    internal PetChain()
    {
        _go = new GameObject("PetChain");
        _line = _go.AddComponent<LineRenderer>();
        _line.positionCount = Points;
        _line.startWidth = 0.07f;
        _line.endWidth = 0.07f;
        _line.numCapVertices = 4;
        _line.useWorldSpace = true;
        _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _line.receiveShadows = false;
        // Shaders are tried in order. If none is found, the line keeps its default material and
        // _mat stays null, so Destroy skips it.
        var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored") ??
                 Shader.Find("Unlit/Color");
        if (sh != null)
        {
            _line.material = _mat = new Material(sh);
        }

        var g = new Gradient();
        g.SetKeys(new[]
        {
            new GradientColorKey(new Color(0.3f, 1f, 0.45f), 0f),
            new GradientColorKey(new Color(0.65f, 1f, 0.7f), 1f),
        }, new[]
        {
            new GradientAlphaKey(0.85f, 0f),
            new GradientAlphaKey(0.85f, 1f),
        });
        _line.colorGradient = g;
    }

    internal void Show(Vector3 a, Vector3 b)
    {
        if (_go == null)
        {
            return;
        }

        _go.SetActive(true);
        // a gently sagging, wobbling chain between the two points
        var side = Vector3.Cross(b - a, Vector3.up);
        // When b - a is vertical, the cross product is zero and sideN is zero, so the sideways
        // wobble vanishes while the sag and vertical wobble remain.
        var sideN = side.normalized;
        for (var i = 0; i < Points; i++)
        {
            var t = i / (float)(Points - 1);
            // Sin(t·π) is 0 at both ends and 1 in the middle, which keeps the endpoints pinned. At
            // t = 0.5, sag is 0.25, and after the 0.4 factor the midpoint hangs 0.1 units below
            // the straight line.
            var sag = Mathf.Sin(t * Mathf.PI) * 0.25f;
            var wob = Mathf.Sin(Time.time * 7f + t * 11f) * 0.07f * Mathf.Sin(t * Mathf.PI);
            var p = Vector3.Lerp(a, b, t) + Vector3.down * sag * 0.4f + sideN * wob +
                    Vector3.up * Mathf.Sin(Time.time * 5f + t * 9f) * 0.05f * Mathf.Sin(t * Mathf.PI);
            _line.SetPosition(i, p);
        }

        // the tether visibly breathes while it holds
        _line.widthMultiplier = 0.8f + Mathf.Sin(Time.time * 9f) * 0.25f;
    }

    internal void Hide()
    {
        if (_go != null)
        {
            _go.SetActive(false);
        }
    }

    internal void Destroy()
    {
        if (_go != null)
        {
            Object.Destroy(_go);
        }

        if (_mat != null)
        {
            Object.Destroy(_mat);
        }
    }
}
