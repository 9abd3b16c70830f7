/*
 * Builds a half-sunk wreck with a drowned rower and two oars, then keeps it beside a moving ship.
 * Build clones the wreck pieces, the draugr rower (animators off, rest bone rotations recorded)
 * and the primitive oars, and returns false if a piece or a required bone is missing. Begin needs
 * a successful Build first, because the Place call inside it tilts the wreck and poses the rower's
 * bones. After that, each LateUpdate advances the age, places the object against the ship's
 * smoothed heading and the water level, tilts the wreck off nearby wave heights, and reposes the
 * rower and oars from the rest pose. The object destroys itself once the ship is gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelowTheKeel
{
    // Half a wrecked karve with a drowned rower at the oars. It passes the ship on a line alongside her, or keeps
    // abeam when held, rising out of the water at the start and going back under at the end.
    internal sealed class HalfBoat : MonoBehaviour
    {
        // Built from the karve's own stern pieces.
        private static readonly string[] Wreck = { "shipwreck_karve_stern", "shipwreck_karve_sternpost" };

        /// <summary>
        /// Length of both the rise at the start and the sink at the end, as used by Under. With a
        /// duration under twice this, the wreck never fully surfaces.
        /// </summary>
        private const float SinkSeconds = 7f;
        private const float SinkDepth = 4.5f;        // how far down the whole wreck goes, on top of the draft
        private const float SinkTilt = 14f;          // how far it's down by the bow when under
        private const float HullScale = 0.6f;
        private const float Draft = 0.25f;
        private const float SeatHeight = 1.05f;      // low bench board, above the waterline
        private const float HipHeight = 0.95f;
        private const float SeatAft = 0.20f;
        private const float OarlockAft = 0.40f;
        private const float OarlockOut = 0.95f;
        private const float OarlockHeight = 1.50f;
        private const float OarLength = 2.8f;

        /// <summary>
        /// Rest local rotations of every bone Row turns. Row writes these back each frame before
        /// aiming the bones again.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _rest = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Each entry aims bone so its segment to child lies along dir. The dir is stored
        /// normalized and in the rower's local space.
        /// </summary>
        private readonly List<(Transform bone, Transform child, Vector3 dir)> _legs =
            new List<(Transform bone, Transform child, Vector3 dir)>();
        private Ship _ship;
        private float _duration;
        /// <summary>
        /// Sideways offset from the ship along Cross(up, heading), which is her starboard side when
        /// positive.
        /// </summary>
        private float _lateral;
        /// <summary>
        /// Half the run. She starts this far ahead of the ship along the heading and ends this far
        /// behind.
        /// </summary>
        private float _pass;
        /// <summary>
        /// Seconds per full oar stroke.
        /// </summary>
        private float _stroke;
        private float _age;
        private bool _hold;
        private Vector3 _heading;
        private Vector3 _lastPos;
        private Transform _boat;
        private Transform _rower, _leftOar, _rightOar;
        private Transform _spine, _lArm, _lFore, _lHand, _rArm, _rFore, _rHand, _head, _headEnd;
        private float _seatZ;
        private float _pitch, _roll, _yawWobble;

        internal bool Build()
        {
            _boat = new GameObject("Wreck").transform;
            _boat.SetParent(transform, false);
            Transform hull = new GameObject("Hull").transform;
            hull.SetParent(_boat, false);
            hull.localScale = Vector3.one * HullScale;
            foreach (string name in Wreck)
            {
                GameObject part = Visuals.CloneLook(name, hull);
                if (part == null) return false;
                part.transform.localPosition = Vector3.zero;
                part.transform.localRotation = Quaternion.identity;
            }
            // The box starts as a zero-size box at the wreck origin, so the origin is always
            // inside it. Renderer bounds are in world space, so the centre is converted back into
            // wreck space.
            Bounds box = new Bounds(_boat.position, Vector3.zero);
            foreach (Renderer any in _boat.GetComponentsInChildren<Renderer>()) box.Encapsulate(any.bounds);
            Vector3 centre = _boat.InverseTransformPoint(box.center);
            _seatZ = centre.z + 0.12f;
            Plugin.Log.LogInfo($"Half-boat: wreck {box.size.x:0.0} x {box.size.y:0.0} x {box.size.z:0.0} m, centre {centre}");
            // BuildRower and Row both read _seatZ, so the bounds pass has to come first.
            if (!BuildRower()) return false;
            _leftOar = Oar();
            _rightOar = Oar();
            return true;
        }

        private bool BuildRower()
        {
            GameObject look = Visuals.CloneLook("Draugr", transform, "Visual");
            if (look == null) return false;
            // The draugr's own walk clips key their root bone, so they drag the whole model along any still hips.
            foreach (Animator anim in look.GetComponentsInChildren<Animator>(true)) anim.enabled = false;
            // Keep the mesh renderers, drowned, and hide the rest.
            foreach (Renderer r in look.GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer || r is MeshRenderer) r.sharedMaterial = Look.Drowned(r.sharedMaterial);
                else r.enabled = false;
            }
            _rower = new GameObject("Rower").transform;
            _rower.SetParent(_boat, false);
            // Puts the hips on the scaled bench: 1.05 × 0.6 − 0.95 places the rower origin 0.32 m
            // below the wreck origin, with the hips at 0.63.
            _rower.localPosition = new Vector3(0f, SeatHeight * HullScale - HipHeight, _seatZ);
            _rower.localRotation = Quaternion.identity;
            look.transform.SetParent(_rower, false);
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Finds a bone and records its current local rotation. A missing bone returns null and
            // records nothing.
            Transform Rest(string n)
            {
                Transform t = Find(look.transform, n);
                if (t != null) _rest[t] = t.localRotation;
                return t;
            }
            _spine = Rest("Spine1");
            _lArm = Rest("LeftArm"); _lFore = Rest("LeftForeArm"); _lHand = Rest("LeftHand");
            _rArm = Rest("RightArm"); _rFore = Rest("RightForeArm"); _rHand = Rest("RightHand");
            _head = Rest("Head");
            // Head_end is only an aim target and is never turned, so it gets no rest entry.
            _headEnd = Find(look.transform, "Head_end");
            foreach (string side in new[] { "Left", "Right" })
            {
                // Mirrors the sideways part of each leg direction: −1 for left, +1 for right.
                float s = side == "Left" ? -1f : 1f;
                // Seated pose: thigh mostly forward, shin down, foot forward and a little down.
                Leg(look, side + "UpLeg", side + "Leg", new Vector3(0.12f * s, -0.15f, 1f));
                Leg(look, side + "Leg", side + "Foot", new Vector3(0.05f * s, -1f, 0.25f));
                Leg(look, side + "Foot", side + "Foot_end", new Vector3(0f, -0.3f, 1f));
            }
            // Legs and head are optional, but Row dereferences the spine and arm bones, so those
            // are required.
            if (_spine == null || _lArm == null || _rArm == null || _lFore == null || _rFore == null
                || _lHand == null || _rHand == null)
            {
                Plugin.Log.LogWarning("Draugr is missing bones the rower needs");
                return false;
            }
            return true;
        }

        private void Leg(GameObject look, string bone, string child, Vector3 dir)
        {
            Transform start = Find(look.transform, bone);
            Transform end = Find(look.transform, child);
            // A leg segment whose bones are missing is skipped silently.
            if (start == null || end == null) return;
            _rest[start] = start.localRotation;
            _legs.Add((start, end, dir.normalized));
        }

        private Transform Oar()
        {
            Transform oar = new GameObject("Oar").transform;
            oar.SetParent(_boat, false);
            Material wood = Look.Wood();
            GameObject shaft = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(shaft.GetComponent<Collider>());
            shaft.transform.SetParent(oar, false);
            // Unity's cylinder primitive is 2 units tall and centred, so this scale and offset run
            // the shaft from the oar's origin to 2.8 m along local +y.
            shaft.transform.localScale = new Vector3(0.07f, OarLength * 0.5f, 0.07f);
            shaft.transform.localPosition = new Vector3(0f, OarLength * 0.5f, 0f);
            shaft.GetComponent<Renderer>().sharedMaterial = wood;
            GameObject blade = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(blade.GetComponent<Collider>());
            blade.transform.SetParent(oar, false);
            blade.transform.localScale = new Vector3(0.18f, 0.7f, 0.035f);
            // The blade spans 2.1 to 2.8 m along the shaft, at the far end from the origin.
            blade.transform.localPosition = new Vector3(0f, OarLength - 0.35f, 0f);
            blade.GetComponent<Renderer>().sharedMaterial = wood;
            return oar;
        }

        // hold: she stays abeam of the ship instead of passing along her line.
        internal void Begin(Ship ship, float duration, float lateral, float pass, float stroke, bool hold)
        {
            _pass = pass;
            _hold = hold;
            _ship = ship;
            _duration = duration;
            _lateral = lateral;
            _stroke = stroke;
            // Seeds the heading directly. Place with dt 0 skips the smoothing, the steering turn
            // and _lastPos, so the first frame starts from the ship's own forward.
            _heading = Flat(ship.transform.forward);
            Place(0f);
            _lastPos = transform.position;
        }

        private void LateUpdate()
        {
            if (_ship == null)
            {
                Destroy(gameObject);
                return;
            }
            _age += Time.deltaTime;
            Place(Time.deltaTime);
        }

        private void Place(float dt)
        {
            // Frame-rate-independent easing toward the ship's heading, with a time constant of
            // about 3.3 s.
            if (dt > 0f) _heading = Vector3.Slerp(_heading, Flat(_ship.transform.forward),
                                                  1f - Mathf.Exp(-0.3f * dt)).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, _heading);
            // From ahead of her bow down past her stern, on a line alongside.
            float along = _hold ? 0f : Mathf.Lerp(_pass, -_pass, _age / _duration);
            Vector3 hull = _ship.transform.position + _heading * along + side * _lateral;
            // When Under is 1, the wreck sits 0.25 + 4.5 = 4.75 m below the local surface.
            hull.y = Floating.GetLiquidLevel(hull, 1f, LiquidType.Water) - Draft - SinkDepth * Under();
            transform.position = hull;
            if (_hold) transform.rotation = Quaternion.LookRotation(-_heading);
            else if (dt > 0f)
            {
                // Turn slowly to face back along the way she is moving.
                Vector3 steered = Flat(hull - _lastPos);
                // Steps under 1 cm turn nothing, since LookRotation needs a real direction.
                // _lastPos still advances.
                if ((hull - _lastPos).sqrMagnitude > 1e-4f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(-steered),
                                                          1f - Mathf.Exp(-1f * dt));
                _lastPos = hull;
            }
            Ride(dt);
            Row();
        }

        // Rises out of the water over the first seconds and goes back under over the last ones.
        private float Under()
        {
            // Example with duration 40: at age 3.5, sank is SmoothStep(0.5) = 0.5, so Under is
            // 0.5. In the middle both terms are 1 and Under is 0.
            float sank = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / SinkSeconds));
            float lost = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_duration - _age) / SinkSeconds));
            return 1f - Mathf.Min(sank, lost);
        }

        // Pitch, roll and a little yaw off four water-height samples around the hull.
        private void Ride(float dt)
        {
            // Samples 2.2 m fore and aft and 1 m to each side, matching the 4.4 and 2 baselines in
            // the Atan2 calls below.
            Vector3 ahead = transform.forward, side = transform.right, at = transform.position;
            float fore = Floating.GetLiquidLevel(at + ahead * 2.2f, 1f, LiquidType.Water);
            float aft = Floating.GetLiquidLevel(at - ahead * 2.2f, 1f, LiquidType.Water);
            float port = Floating.GetLiquidLevel(at - side * 1.0f, 1f, LiquidType.Water);
            float star = Floating.GetLiquidLevel(at + side * 1.0f, 1f, LiquidType.Water);
            // Water higher aft gives positive pitch. Example: aft 0.4 m above fore gives
            // atan2(0.4, 4.4) ≈ 5.2°.
            float wavePitch = Mathf.Clamp(Mathf.Atan2(aft - fore, 4.4f) * Mathf.Rad2Deg, -18f, 18f);
            float waveRoll = Mathf.Clamp(Mathf.Atan2(star - port, 2f) * Mathf.Rad2Deg * 0.7f, -15f, 15f);
            // With dt 0, as in the Place call from Begin, k is 1 and the wreck snaps straight to
            // the wave pose.
            float k = dt > 0f ? 1f - Mathf.Exp(-3f * dt) : 1f;
            _pitch = Mathf.Lerp(_pitch, wavePitch, k);
            _roll = Mathf.Lerp(_roll, waveRoll, k);
            // Yaw eases at 0.3 of the pitch and roll rate. A 0.5 m fore-aft difference adds 2°, on
            // top of a slow ±2° sine.
            _yawWobble = Mathf.Lerp(_yawWobble, (fore - aft) * 4f + 2f * Mathf.Sin(_age * 0.4f), k * 0.3f);
            // The sink tilt scales with Under, so it is full at the start and end and zero at
            // mid-run.
            _boat.localRotation = Quaternion.Euler(_pitch + SinkTilt * Under(), _yawWobble, _roll);
        }

        // Rowing is put onto the rest pose every frame instead of accumulated: an animator frame left over from
        // the model's clips would otherwise pile up.
        private void Row()
        {
            foreach (KeyValuePair<Transform, Quaternion> bone in _rest) bone.Key.localRotation = bone.Value;
            // One full cycle every _stroke seconds. With stroke 3, age 1.5 gives phase π, so pull
            // is −1.
            float phase = _age / _stroke * Mathf.PI * 2f;
            float pull = Mathf.Cos(phase), lift = Mathf.Sin(phase);
            // The rower's own space: bow direction, up and out, so one solved layout does for the way she heads.
            Vector3 fwd = _rower.forward, up = _rower.up, outboard = _rower.right;
            // Taken before the spine leans, so the hand targets are measured from the unbent back.
            Vector3 back = _spine.position + up * 0.35f;
            // The lean swings between −8° and 16° about the outboard axis as pull goes from −1 to
            // 1.
            _spine.rotation = Quaternion.AngleAxis(12f * pull + 4f, outboard) * _spine.rotation;
            foreach ((Transform bone, Transform child, Vector3 dir) leg in _legs)
                Point(leg.bone, leg.child, _rower.TransformDirection(leg.dir));
            foreach (int sign in new[] { -1, 1 })
            {
                // Hand target: 0.45 ± 0.25 m forward, −0.20 ± 0.08 m up and 0.25 m to each side,
                // so the two hands trace loops out of phase in height and reach.
                Vector3 blade = back + fwd * (0.45f + 0.25f * pull)
                    + up * (-0.20f + 0.08f * lift) + outboard * (0.25f * sign);
                // Oarlock in wreck space: height 1.5 × 0.6 = 0.9 and 0.24 m past the seat, then
                // 0.57 m out to the side.
                Vector3 oarlock = _boat.TransformPoint(new Vector3(0f, OarlockHeight * HullScale,
                                                                   _seatZ + OarlockAft * HullScale)) + outboard * (OarlockOut * HullScale * sign);
                Transform oar = sign < 0 ? _leftOar : _rightOar;
                oar.position = blade;
                // The oar's origin sits at the hands and its +y axis passes through the oarlock,
                // so the blade end reaches past it.
                oar.rotation = Quaternion.FromToRotation(Vector3.up, oarlock - blade);
                Transform arm = sign < 0 ? _lArm : _rArm, fore = sign < 0 ? _lFore : _rFore;
                Transform hand = sign < 0 ? _lHand : _rHand;
                // The upper arm aims at the hands but is dropped 0.35 and splayed 0.1 to bend the
                // elbow. The forearm is aimed afterwards from its new position, so this order
                // matters.
                Point(arm, fore, (blade - arm.position).normalized - up * 0.35f + outboard * 0.10f * sign);
                Point(fore, hand, blade - fore.position);
            }
            if (_head != null && _headEnd != null) Point(_head, _headEnd, up + fwd * 0.25f);
        }

        // Turns the bone so the segment to its child points along the wanted direction; skipped when either
        // direction is zero.
        private static void Point(Transform bone, Transform child, Vector3 want)
        {
            // The rotation is applied in world space on top of the bone's current rotation.
            Vector3 now = child.position - bone.position;
            if (now.sqrMagnitude < 1e-8f || want.sqrMagnitude < 1e-8f) return;
            bone.rotation = Quaternion.FromToRotation(now, want) * bone.rotation;
        }

        /// <summary>
        /// Returns the first match, inactive objects included, in the order GetComponentsInChildren
        /// gives.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vector that is almost vertical has no usable flat direction, so world forward is
            // used instead.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }
    }
}
