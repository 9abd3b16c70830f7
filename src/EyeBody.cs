using UnityEngine;
namespace BelowTheKeel
{
/// <summary>
/// A great eye beside the ship. It rises from under the water inside a dark hide, opens two lids,
/// blinks once and turns toward the local player, then closes and sinks again. Built from meshes,
/// not a shape the engine provides.
/// </summary>
internal sealed class EyeBody : MonoBehaviour
{
    /// <summary>
    /// Total life of a sighting in seconds; Lower and Open count back from it, so the sink starts
    /// at Duration minus SinkSeconds (26 - 5 = 21 s).
    /// </summary>
    internal const float Duration = 26f;

    private const float LidGap = 1.04f;  // the lids sit just outside the eyeball

    /// <summary>
    /// Multiplied by the radius, so a 12-unit eye starts 30 units below its resting height.
    /// </summary>
    private const float HiddenBelow = 2.5f; // x radius: how far down it starts, and sinks back to

    private const float RiseSeconds = 5f;
    private const float SinkSeconds = 5f;
    /// <summary>
    /// The open, blink and close times fall between the end of the rise (5 s) and the start of the
    /// sink (21 s), so the lids only move while the eye is up.
    /// </summary>
    private const float OpenAt = 6f;
    private const float OpenSeconds = 2.5f;
    private const float BlinkAt = 14f;
    private const float CloseAt = 19.5f;
    private const float CloseSeconds = 1.8f;

    // the lids hinge about the x axis; angles in degrees for shut and fully open
    private const float OpenAngle = 62f;
    private const float ShutUpper = -47f;
    private const float ShutLower = -45f;

    private const float MaxGaze = 35f;   // the eye turns at most this far toward the player
    /// <summary>
    /// Rate for the exponential gaze follow; higher values track the player faster.
    /// </summary>
    private const float GazeLag = 2.5f;

    private const float TurnRate = 0.35f;   // how quickly the eye's side on the boat follows a turn

    private Ship _ship;
    private float _radius;
    private float _lateral;
    private float _depth;
    private float _age;
    /// <summary>
    /// Negative means the sighting ages normally; zero or more holds it at that age.
    /// </summary>
    private float _freezeAt = -1f;
    private float _frozenFor;
    private Quaternion _gaze = Quaternion.identity;
    private Vector3 _heading;

    // built from meshes by EyeMeshes
    private Transform _socket;   // follows the ship's side
    private Transform _ball;     // turns toward the local player
    private Transform _upperLid;  // the upper lid
    private Transform _lowerLid;  // the lower lid

    /// <summary>
    /// A non-negative freezeAt pins the age there, and the object then removes itself after 60 s of
    /// frozen time.
    /// </summary>
    internal void Begin(Ship ship, float radius, float lateral, float depth, float freezeAt)
    {
        _freezeAt = freezeAt;
        if (freezeAt >= 0f) _age = freezeAt;
        _radius = radius;
        _ship = ship;
        _lateral = lateral;
        _depth = depth;
        // Taken before the first Place so the heading starts on the ship's course instead of
        // easing in from a default.
        _heading = Flat(ship.transform.forward);

        _socket = new GameObject("Socket").transform;
        _socket.SetParent(transform, false);

        // a dark hide around the eye, scaled with its radius
        Material hide = Look.DarkHide();
        GameObject h = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The collider is removed so the hide cannot push or block anything near the ship.
        Object.Destroy(h.GetComponent<Collider>());
        h.name = "Hide";
        h.transform.SetParent(_socket, false);
        h.transform.localScale = new Vector3(200f, 60f, 140f) * (radius / 12f);
        // Lifts the hide by a quarter radius, then sinks it by half its own height (60 × radius/12
        // ÷ 2), so its top sits a quarter radius above the eye's centre.
        h.transform.localPosition = new Vector3(0f, radius * 0.25f - 30f * (radius / 12f), 0f);
        Setup(h.GetComponent<MeshRenderer>(), hide);

        _ball = Part("Eyeball", EyeMeshes.Sphere(radius, 0f, 180f, 0f, 360f, true), EyeOmen.Classic ? Look.Eye() : Look.EyeFire());
        _upperLid = Part("LidA", EyeMeshes.Sphere(radius * LidGap, 0f, 180f, 0f, 180f, false), hide);
        // The lower lid spans only the upper polar half across the far azimuth half, so the two
        // lids meet without overlapping.
        _lowerLid = Part("LidB", EyeMeshes.Sphere(radius * LidGap, 0f, 90f, 180f, 360f, false), hide);
        // Zero dt places the socket and snaps the gaze at once, with no easing on the first frame.
        Place(0f);
    }

    private Transform Part(string name, Mesh mesh, Material mat)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(_socket, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Setup(go.AddComponent<MeshRenderer>(), mat);
        return go.transform;
    }

    private static void Setup(MeshRenderer r, Material mat)
    {
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private void LateUpdate()
    {
        // The eye is tied to its ship and cannot outlive it.
        if (_ship == null) { Destroy(gameObject); return; }
        if (_freezeAt < 0f) _age += Time.deltaTime;
        else if ((_frozenFor += Time.deltaTime) > 60f) { Destroy(gameObject); return; }
        Place(Time.deltaTime);
    }

    private void OnDestroy()
    {
        // Only meshes carrying this mod's name prefix are destroyed, so no shared engine mesh,
        // such as the hide cube's, is freed.
        foreach (MeshFilter m in GetComponentsInChildren<MeshFilter>())
            if (m.sharedMesh != null && m.sharedMesh.name.StartsWith("BelowTheKeel_")) Object.Destroy(m.sharedMesh);
    }

    private void Place(float dt)
    {
        if (dt > 0f)   // frame time, not physics time: the socket is moved after Ship.FixedUpdate,
            // so a FixedUpdate-rate slerp would only catch up on the physics ticks that happened
            // this frame and then hold still until the next one
            _heading = Vector3.Slerp(_heading, Flat(_ship.transform.forward), 1f - Mathf.Exp(-TurnRate * dt)).normalized;
        // Points sideways off the smoothed heading; multiplying by _lateral picks the side,
        // negative for the other one.
        Vector3 side = Vector3.Cross(Vector3.up, _heading);
        Vector3 pos = _ship.transform.position + side * _lateral;
        // _depth and _radius put the eye's top at _depth below the water at rest; Lower() adds the
        // rise and sink offset.
        pos.y = Sea.WaterLevel - _depth - _radius - Lower();
        _socket.position = pos;
        // Facing outward along the side means the eye always looks away from the hull.
        _socket.rotation = Quaternion.LookRotation(side * Mathf.Sign(_lateral));

        float open = Open();
        // A blink of 1 closes the lids fully even when the eye is wide open.
        float shut = open * (1f - Blink());
        _upperLid.localRotation = Quaternion.Euler(Mathf.Lerp(ShutUpper, OpenAngle, shut), 0f, 0f);
        // The lower lid opens to -OpenAngle, mirroring the upper one.
        _lowerLid.localRotation = Quaternion.Euler(Mathf.Lerp(ShutLower, -OpenAngle, shut), 0f, 0f);

        // turn toward the local player's head, measured in the socket's frame and limited to MaxGaze
        Quaternion gaze = Quaternion.identity;
        Player self = Player.m_localPlayer;
        if (self != null && open > 0f)
        {
            Vector3 to = _socket.InverseTransformDirection(self.GetHeadPoint() - _ball.position);
            Quaternion full = Quaternion.FromToRotation(Vector3.up, to);
            // Scales the turn down to MaxGaze: a 70° full turn gives t = 35/70 = 0.5.
            float a = Quaternion.Angle(Quaternion.identity, full);
            gaze = Quaternion.Slerp(Quaternion.identity, full, a > MaxGaze ? MaxGaze / a : 1f);
        }
        // While shut the target is identity, so the eye eases back to straight ahead.
        _gaze = Quaternion.Slerp(_gaze, gaze, dt > 0f ? 1f - Mathf.Exp(-GazeLag * dt) : 1f);
        _ball.localRotation = _gaze;
    }

    private float Lower()
    {
        float top = HiddenBelow * _radius;
        // SmoothStep eases both ends; at 2.5 s the eye is halfway up.
        if (_age < RiseSeconds) return top * (1f - Mathf.SmoothStep(0f, 1f, _age / RiseSeconds));
        float left = Duration - _age;
        if (left < SinkSeconds) return top * (1f - Mathf.SmoothStep(0f, 1f, left / SinkSeconds));
        return 0f;
    }

    private float Open()
    {
        if (_age < OpenAt) return 0f;
        // Checked before the open ramp so closing wins even though the open ramp would still give
        // 1.
        if (_age >= CloseAt) return 1f - Mathf.SmoothStep(0f, 1f, (_age - CloseAt) / CloseSeconds);
        return Mathf.SmoothStep(0f, 1f, (_age - OpenAt) / OpenSeconds);
    }

    // a single blink: the lids close over 0.15 s and reopen over 0.3 s
    private float Blink()
    {
        float b = _age - BlinkAt;
        if (b >= 0f && b < 0.15f) return b / 0.15f;
        if (b >= 0.15f && b < 0.45f) return 1f - (b - 0.15f) / 0.3f;
        return 0f;
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // A vertical forward vector has no flat heading; falling back to world forward avoids
        // normalising a zero vector.
        return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
    }
}
}
