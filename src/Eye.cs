using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace BelowTheKeel
{
    // Rest both hands on the gunwale for a minute. The body is a copy of the
    // player's own model, posed in code, while the real player is hidden.
    internal sealed class Hands : MonoBehaviour
    {
        const float Seconds = 60f;
        const float HandApart = 0.26f;     // outside each hand, along the gunwale
        const float Lean = 6f;             // rocking forward at the rail, degrees
        const float BodyTilt = 0f;         // rolling whole body sideways, degrees
        const float StandBack = 0.42f;     // feet back of the rail's edge
        const float FeetBelowRail = 1.05f; // feet this far below the rail's top
        const float HeadDown = 22f;        // extra pitch of the head, looking down
        static Hands _current;
        internal static bool Markers;      // show where the hands land on the rail

        Transform _holder, _spine, _neck, _head;
        Vector3 _railLeft, _railRight, _outLocal, _out;
        readonly Dictionary<Transform, Quaternion> _rest = new Dictionary<Transform, Quaternion>();
        readonly List<Renderer> _hidden = new List<Renderer>();
        readonly List<Arm> _arms = new List<Arm>();
        float _age;

        sealed class Arm
        {
            public Transform Upper, Fore, Hand;
            public List<Transform[]> Fingers = new List<Transform[]>(); // metacarpal, proximal, distal
            public Transform[] Thumb;
            public float Side;
        }

        /// <summary>
        /// Only one pose exists at a time. A second call destroys the first, and its OnDestroy
        /// shows the player again before this one hides them. Raise lifts the hands above the found
        /// rail top, and further moves them out past its edge.
        /// </summary>
        internal static string Show(Player player, Ship ship, float raise = 0, float further = 0)
        {
            if (_current != null) DestroyImmediate(_current.gameObject);
            var fwd = player.transform.forward; fwd.y = 0f;
            fwd.Normalize();
            // Only the horizontal facing counts, so looking up or down doesn't tilt the probe line
            // or the copied body.
            if (!FindRail(player.transform.position, fwd, out var railY, out var railDist))
                return "No gunwale found in front of you: stand at the ship's side, facing over it.";

            var go = new GameObject("BelowTheKeel_Hands");
            // The copy's feet stand StandBack short of where the rail begins, and FeetBelowRail
            // below its top. These are measured from the rail itself, not from where the player
            // stands.
            var feet = player.transform.position + fwd * (railDist - StandBack);
            feet.y = railY - FeetBelowRail;
            go.transform.SetPositionAndRotation(feet, Quaternion.LookRotation(fwd));
            // Parenting with world position kept lets the pose ride along with the ship from here
            // on.
            go.transform.SetParent(ship.transform, true);
            var hands = go.AddComponent<Hands>();
            Visuals.Track(go, Seconds + 1f);
            // Since the holder already stands StandBack short of the rail, passing StandBack +
            // further puts the rim back at the rail's edge, plus further.
            var error = hands.Build(player, ship.transform, fwd, railY + raise,
                StandBack + further);
            if (error != null) { Destroy(go); return error; }
            _current = hands;
            // One pose is run now so that Eye() reports the posed neck and not the bind pose.
            hands.LateUpdate();
            var eye = player.transform.InverseTransformPoint(hands.Eye());
            return string.Format("Hands on the rail for a minute. " +
                "Camera at the eyes: view here {0:0.00} {1:0.00} {2:0.00} 0 <pitch>",
                eye.x, eye.y, eye.z);
        }

        // Probe straight down ahead of the feet: the rail starts at the first
        // distance with a hit in the band above the feet, and its top is the
        // highest hit a little further out.
        static bool FindRail(Vector3 feet, Vector3 fwd, out float top, out float dist)
        {
            // The first pass finds the nearest distance from 0.2 to 1.6 in 0.03 steps where
            // anything lies 0.3 to 1.2 above the feet. The second pass scans 0.35 beyond that
            // point for the highest top. With no hit at all, the method returns false and dist
            // stays -1.
            top = float.NegativeInfinity; dist = -1f;
            for (float d = 0.2f; d <= 1.6f && dist < 0f; d += 0.03f)
                if (HighestAt(feet, fwd, d, feet.y + 0.3f, feet.y + 1.2f) > float.NegativeInfinity) dist = d;
            if (dist < 0f) return false;
            for (float d = dist; d <= dist + 0.35f; d += 0.03f)
                top = Mathf.Max(top, HighestAt(feet, fwd, d,
                    feet.y + 0.3f, feet.y + 1.2f));
            return true;
        }

        static float HighestAt(Vector3 feet, Vector3 fwd, float d, float min, float max)
        {
            // The ray starts 2.5 above the feet and is 3.5 long, so it reaches 1.0 below them.
            // Only hits strictly inside the band count. With none, the result is negative
            // infinity, which FindRail treats as "nothing here".
            var sample = feet + fwd * d + Vector3.up * 2.5f;
            var hit = float.NegativeInfinity;
            foreach (var h in Physics.RaycastAll(sample, Vector3.down, 3.5f))
            {
                // This skips the player's own colliders so they can't be taken for the rail.
                if (h.collider.GetComponentInParent<Player>() != null) continue; // feet
                if (h.point.y <= min || h.point.y >= max) continue;
                hit = Mathf.Max(hit, h.point.y);
            }
            return hit;
        }

        string Build(Player player, Transform ship, Vector3 fwd, float railY,
                     float railDist)
        {
            // The hands rest on the outer rim of the gunwale, either side of
            // where the player stood.
            const float reach = 0.04f; // past the rail's edge, onto the rim
            _out = fwd;
            // The outward direction and the hand points are stored in the ship's frame, so they
            // turn and move with the hull. LateUpdate maps them back to world space every frame.
            _outLocal = ship.InverseTransformDirection(fwd);
            var side = Vector3.Cross(Vector3.up, fwd);
            // With StandBack 0.42 and reach 0.04, the rim lies 0.46 ahead of the holder. The hands
            // sit 0.26 to either side of it, 0.52 apart.
            var rim = transform.position + fwd * (railDist + reach);
            _railLeft = ship.InverseTransformPoint(
                new Vector3(rim.x, railY, rim.z) - side * HandApart);
            _railRight = ship.InverseTransformPoint(
                new Vector3(rim.x, railY, rim.z) + side * HandApart);

            var look = Visuals.CloneLook("Player", transform, "Visual");
            if (look == null) return "Couldn't copy the player model.";
            // Animators are turned off, or they would overwrite the bones posed in LateUpdate.
            foreach (var anim in look.GetComponentsInChildren<Animator>(true))
                anim.enabled = false;
            foreach (var r in look.GetComponentsInChildren<Renderer>(true))
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))
                    r.enabled = false; // capes, crafting visors and the like

            // Every bone found through B has its rest rotation recorded, and LateUpdate restores
            // it each frame. Without that, the rotations applied on top would pile up from frame
            // to frame.
            Transform B(string n)
            {
                var t = Find(look.transform, n);
                if (t != null) _rest[t] = t.localRotation;
                return t;
            }
            // The model faces its bind-pose direction (along each foot), not
            // the hull's yaw: stand it on that, and everything posed after is
            // in a frame that matches the world.
            _holder = new GameObject("Holder").transform;
            _holder.SetParent(transform, false);
            look.transform.SetParent(_holder, false);
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.identity;
            Transform foot = Find(look.transform, "LeftFoot"),
                      toe = Find(look.transform, "LeftToeBase");
            if (foot != null && toe != null)
            {
                var forward = toe.position - foot.position; forward.y = 0f;
                if (forward.sqrMagnitude > 1e-6f)
                    look.transform.localRotation = Quaternion.FromToRotation(
                        _holder.InverseTransformDirection(forward.normalized),
                        Vector3.forward);
            }
            _spine = B("Spine1");
            B("Spine2");
            _neck = B("Neck");
            _head = B("Head");
            // Side is -1 for the left arm and +1 for the right. It picks the rail point and
            // mirrors the elbow, thumb and palm-normal directions.
            foreach (var sideName in new[] { "Left", "Right" })
            {
                var arm = new Arm
                {
                    Upper = B(sideName + "Arm"), Fore = B(sideName + "ForeArm"),
                    Hand = B(sideName + "Hand"),
                    Side = sideName == "Left" ? -1f : 1f
                };
                if (arm.Upper == null || arm.Fore == null || arm.Hand == null)
                    return "The player model is missing arm bones.";
                foreach (var f in new[] { "Index", "Middle", "Ring", "Pinky" })
                {
                    var bones = new[] { B(sideName + "Hand" + f + "1"),
                                        B(sideName + "Hand" + f + "2"),
                                        B(sideName + "Hand" + f + "3") };
                    // Only complete three-bone fingers are kept, so list indices are positions
                    // among the fingers that were found, not fixed names.
                    if (bones[0] != null && bones[1] != null && bones[2] != null)
                        arm.Fingers.Add(bones);
                }
                // Thumb bones may be null here. LateUpdate poses the thumb only when all three
                // exist.
                arm.Thumb = new[] { B(sideName + "HandThumb1"), B(sideName + "HandThumb2"),
                                    B(sideName + "HandThumb3") };
                _arms.Add(arm);
            }
            // The arms are checked inside the loop, and the spine and head here, because
            // LateUpdate dereferences all of them without further checks.
            if (_spine == null || _head == null)
                return "The player model is missing spine or head bones.";

            // Where the hands will be, for checking the pose by eye.
            if (Markers) foreach (var pos in new[] { _railLeft, _railRight })
            {
                var dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(dot.GetComponent<Collider>());
                // The marker is placed in ship space, then reparented keeping its world position,
                // so it is destroyed along with the pose.
                dot.transform.SetParent(ship, false);
                dot.transform.localPosition = pos;
                dot.transform.localScale = Vector3.one * 0.06f;
                dot.GetComponent<Renderer>().sharedMaterial = Look.Rope();
                dot.transform.SetParent(transform, true);
            }

            // Only renderers that were on get hidden and recorded, so OnDestroy turns back on just
            // those and leaves ones that were already off alone.
            foreach (var r in player.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; _hidden.Add(r); }
            return null;
        }

        /// <summary>
        /// This is a point just above the neck and slightly outward, used as the camera position
        /// Show reports.
        /// </summary>
        internal Vector3 Eye() => _neck.position + Vector3.up * 0.17f + _out * 0.08f;

        void LateUpdate()
        {
            _age += Time.deltaTime;
            // Past 60 seconds the pose removes itself, and OnDestroy restores the player.
            if (_age > Seconds) { Destroy(gameObject); return; }

            // Start every frame from the rest pose, then pose on top of it.
            foreach (var kvp in _rest) kvp.Key.localRotation = kvp.Value;
            var ship = transform.parent;
            // If the ship is gone, the pose can't be placed, so it ends early.
            if (ship == null) { Destroy(gameObject); return; }
            _out = ship.TransformDirection(_outLocal);
            var side = Vector3.Cross(ship.up, _out).normalized;
            // The body stands level with the ship; we lean and look by hand.
            _holder.localRotation = Quaternion.Euler(0f, 0f, BodyTilt);
            // The spine leans before the arms are solved, so the shoulder positions the arm reach
            // starts from already include the lean.
            _spine.rotation = Quaternion.AngleAxis(Lean, side) * _spine.rotation;
            // Tip the head down to look over the rail.
            _head.rotation = Quaternion.AngleAxis(HeadDown, side) * _head.rotation;
            // Shrink the neck away so the head doesn't block the view from the eyes.
            _neck.localScale = Vector3.one * 0.001f;

            foreach (var arm in _arms)
            {
                var rail = ship.TransformPoint(arm.Side < 0 ? _railLeft : _railRight);
                // The wrist sits 0.02 inboard of and 0.07 above the rail point.
                var wrist = rail - _out * 0.02f + Vector3.up * 0.07f; // on the rim, thumb under it
                SolveArm(arm, wrist, side);
                // Hand: fingers out over the rail; knuckles up (thumb slightly
                // under the edge so the grip wraps it).
                Point(arm.Hand, arm.Fingers.Count > 1 ? arm.Fingers[1][0] : null, _out - Vector3.up * 0.35f);
                PalmDown(arm);
                foreach (var f in arm.Fingers)
                {
                    // Slight curl, not a fist: mostly out over the rim,
                    // a little down and in.
                    Point(f[0], f[1], _out - Vector3.up * 0.25f);
                    Point(f[1], f[2], _out * 0.3f - Vector3.up);
                    Point(f[2], f[2].childCount > 0 ? f[2].GetChild(0) : null,
                        -_out * 0.4f - Vector3.up);
                }
                if (arm.Thumb[0] != null && arm.Thumb[1] != null && arm.Thumb[2] != null)
                {
                    // Thumb angled in under the fingers and down.
                    Point(arm.Thumb[0], arm.Thumb[1],
                        -side * arm.Side * 0.6f + _out * 0.3f - Vector3.up * 0.6f);
                    Point(arm.Thumb[1], arm.Thumb[2], _out * 0.2f - Vector3.up);
                }
            }
        }

        // Swing the hand about the finger direction until its palm faces
        // straight down.
        static void PalmDown(Arm arm)
        {
            // All four fingers are needed, so that indices 0 and 3 are the two outer ones spanning
            // the palm.
            if (arm.Fingers.Count < 4) return;
            var along = (arm.Fingers[1][0].position - arm.Hand.position).normalized;
            var palm = arm.Fingers[3][0].position - arm.Fingers[0][0].position;
            // The cross product's sign flips between the hands, and multiplying by -Side makes
            // both normals point out of the palm.
            var normal = Vector3.Cross(along, palm).normalized * -arm.Side;
            var want = Vector3.ProjectOnPlane(Vector3.down, along);
            // This bails out when the fingers point straight down or the palm span is degenerate,
            // because there is no twist to define.
            if (normal.sqrMagnitude < 1e-6f || want.sqrMagnitude < 1e-6f) return;
            var twist = Vector3.SignedAngle(normal, want.normalized, along);
            arm.Hand.rotation = Quaternion.AngleAxis(twist, along) * arm.Hand.rotation;
        }

        // Two-bone reach: the elbow bends out to the side and down.
        static void SolveArm(Arm arm, Vector3 wrist, Vector3 side)
        {
            var shoulder = arm.Upper.position;
            var upper = Vector3.Distance(arm.Upper.position, arm.Fore.position);
            var forearm = Vector3.Distance(arm.Fore.position, arm.Hand.position);
            var d = wrist - shoulder;
            // The distance is clamped to the range a triangle with these two bone lengths can
            // reach, so the cosine stays in [-1, 1]. Out-of-reach targets give a straight arm
            // aimed at them.
            var reach = Mathf.Clamp(d.magnitude, Mathf.Abs(upper - forearm) + 0.001f,
                upper + forearm - 0.001f);
            var dir = d.normalized;
            // This is the law of cosines at the shoulder. For example, with upper 0.3, forearm
            // 0.25 and reach 0.5: (0.09 + 0.25 - 0.0625) / 0.3 = 0.925, so the angle is about 22°.
            var angle = Mathf.Acos(Mathf.Clamp(
                (upper * upper + reach * reach - forearm * forearm)
                / (2f * upper * reach), -1f, 1f));
            // This is the preferred bend: out to the arm's own side and downward.
            var bend = (side * arm.Side + Vector3.down * 0.6f).normalized;
            var axis = Vector3.Cross(dir, bend).normalized;
            var elbow = shoulder + Quaternion.AngleAxis(angle * Mathf.Rad2Deg,
                axis) * dir * upper;
            Point(arm.Upper, arm.Fore, elbow - shoulder);
            // The forearm is aimed after the upper arm has moved, so its position is the new
            // elbow.
            Point(arm.Fore, arm.Hand, wrist - arm.Fore.position);
        }

        // Turn a bone so its child lies along a direction.
        static void Point(Transform bone, Transform child, Vector3 want)
        {
            if (bone == null || child == null) return;
            var now = child.position - bone.position;
            // Zero-length bones or directions would make FromToRotation meaningless, so both are
            // skipped.
            if (now.sqrMagnitude < 1e-10f || want.sqrMagnitude < 1e-8f) return;
            bone.rotation = Quaternion.FromToRotation(now, want) * bone.rotation;
        }

        static Transform Find(Transform root, string name)
        {
            // Inactive children are searched too. The first match in hierarchy order wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        void OnDestroy()
        {
            foreach (var r in _hidden) if (r != null) r.enabled = true;
            _hidden.Clear();
            if (_current == this) _current = null;
        }
    }

    // Shared looks and pieces.
    static class Look
    {
        /// <summary>
        /// Every material here is built on first use and cached until Forget.
        /// </summary>
        static Material _darkSerpent, _rope, _hide, _eye;
        static Texture2D _eyeAlbedo, _eyeGlow;
        // The eye with its fiery textures.
        static Material _eyeFire;
        static Texture2D _fireAlbedo, _fireGlow;
        static Material _wood;
        static readonly Dictionary<Material, Material> _drowned
            = new Dictionary<Material, Material>();

        // A dark copy of the serpent's skin, so the live one stays untouched.
        internal static Material DarkSerpent()
        {
            if (_darkSerpent != null) return _darkSerpent;
            Material src = null;
            // Without a loaded scene or serpent prefab, the material falls back to a fresh
            // Creature-shader material.
            var sp = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Serpent") : null;
            var skin = sp != null
                ? sp.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (skin != null) src = skin.sharedMaterial;
            _darkSerpent = src != null
                ? new Material(src) : new Material(FindShader("Custom/Creature"));
            _darkSerpent.name = "BelowTheKeel_DarkSerpent";
            _darkSerpent.color = new Color(0.05f, 0.06f, 0.07f);
            return _darkSerpent;
        }

        // A green-grey tinted copy of a material, made once per source.
        internal static Material Drowned(Material source)
        {
            if (source == null) return null;
            // A cached entry that Unity has destroyed compares equal to null, so it is rebuilt
            // rather than returned.
            if (_drowned.TryGetValue(source, out var made) && made != null) return made;
            made = new Material(source);
            made.name = "BelowTheKeel_Drowned_" + source.name;
            made.color = new Color(0.22f, 0.27f, 0.25f);
            _drowned[source] = made;
            return made;
        }

        internal static Material Rope()
        {
            if (_rope != null) return _rope;
            _rope = new Material(FindShader("Custom/Creature")
                ?? FindShader("Legacy Shaders/Diffuse"))
            {
                name = "BelowTheKeel_Rope"
            };
            _rope.color = new Color(0.12f, 0.1f, 0.07f);
            return _rope;
        }

        // The dark serpent skin without any glow.
        internal static Material DarkHide()
        {
            if (_hide != null) return _hide;
            // This copies whatever DarkSerpent currently is, including its dark color.
            _hide = new Material(DarkSerpent())
            {
                name = "BelowTheKeel_DarkHide"
            };
            if (_hide.HasProperty("_EmissionColor"))
                _hide.SetColor("_EmissionColor", Color.black);
            return _hide;
        }

        internal static Material Eye()
        {
            if (_eye != null) return _eye;
            EyeMeshes.Draw(out _eyeAlbedo, out _eyeGlow);
            // Both eye materials start from the dark serpent copy and then swap in their own drawn
            // textures and a strong glow.
            _eye = new Material(DarkSerpent()) { name = "BelowTheKeel_Eye" };
            _eye.color = Color.white;
            _eye.SetTexture("_MainTex", _eyeAlbedo);
            _eye.SetTexture("_EmissionMap", _eyeGlow);
            _eye.SetColor("_EmissionColor", new Color(3f, 3f, 3f));
            // The bump map is cleared so the serpent's surface detail doesn't show through the
            // drawn eye.
            if (_eye.HasProperty("_BumpMap")) _eye.SetTexture("_BumpMap", null);
            return _eye;
        }

        internal static Material EyeFire()
        {
            if (_eyeFire != null) return _eyeFire;
            EyeMeshes.DrawFire(out _fireAlbedo, out _fireGlow);
            _eyeFire = new Material(DarkSerpent()) { name = "BelowTheKeel_EyeFire" };
            _eyeFire.color = Color.white;
            _eyeFire.SetTexture("_MainTex", _fireAlbedo);
            _eyeFire.SetTexture("_EmissionMap", _fireGlow);
            _eyeFire.SetColor("_EmissionColor", new Color(2.2f, 2.2f, 2.2f));
            if (_eyeFire.HasProperty("_BumpMap")) _eyeFire.SetTexture("_BumpMap", null);
            return _eyeFire;
        }

        // The shipwreck timber, from the stern wreck prefab's own mesh.
        internal static Material Wood()
        {
            if (_wood != null) return _wood;
            var stern = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("shipwreck_karve_stern") : null;
            var mr = stern != null
                ? stern.GetComponentInChildren<MeshRenderer>(true) : null;
            _wood = mr != null ? new Material(mr.sharedMaterial)
                : new Material(FindShader("Custom/Piece")
                    ?? FindShader("Legacy Shaders/Diffuse"));
            _wood.name = "BelowTheKeel_Wood";
            return _wood;
        }

        internal static Shader FindShader(string name)
        {
            foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                if (s.name == name) return s;
            return null;
        }

        // Destroys every cached material and texture so they are rebuilt on
        // next use.
        internal static void Forget()
        {
            // Materials and textures are Unity objects and must be destroyed explicitly. Each
            // field is then nulled so the next getter rebuilds it.
            if (_darkSerpent != null) UnityEngine.Object.Destroy(_darkSerpent);
            _darkSerpent = null;
            foreach (var m in _drowned.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            _drowned.Clear();
            if (_rope != null) UnityEngine.Object.Destroy(_rope);
            _rope = null;
            if (_wood != null) UnityEngine.Object.Destroy(_wood);
            _wood = null;
            if (_eye != null) UnityEngine.Object.Destroy(_eye);
            if (_eyeFire != null) UnityEngine.Object.Destroy(_eyeFire);
            if (_fireAlbedo != null) UnityEngine.Object.Destroy(_fireAlbedo);
            if (_fireGlow != null) UnityEngine.Object.Destroy(_fireGlow);
            _eyeFire = null; _fireGlow = null; _fireAlbedo = null;
            if (_hide != null) UnityEngine.Object.Destroy(_hide);
            _hide = null;
            if (_eyeAlbedo != null) UnityEngine.Object.Destroy(_eyeAlbedo);
            if (_eyeGlow != null) UnityEngine.Object.Destroy(_eyeGlow);
            _eye = null; _eyeGlow = null; _eyeAlbedo = null;
        }
    }

    // The eye omen: a great eye rises out of the sea to one side of the ship.
    internal sealed class EyeOmen : Omen
    {
        internal const float Width = 36f;
        internal static bool Classic; // build the classic form instead of the main one
        internal static bool Show;    // steered: the dead-ahead look, for stage
        internal static float FreezeAt = -1f; // >= 0: hold the eye at this many seconds in
        internal override string Name => "eye";
        protected override ConfigEntry<bool> Setting => Plugin.Eye;

        internal override void Play(Ship ship, uint seed)
        { Play(ship, seed, Width, float.NaN); }

        // The width, the depth and the side the eye rises on follow from the
        // seed unless given.
        internal static void Play(Ship ship, uint seed, float width, float depth)
        {
            // The same seed always gives the same depth, side and offset. Supplying a depth skips
            // one draw, which changes the later values.
            var rng = new System.Random((int)seed);
            var half = width / 2f;
            // The depth defaults to a value from 6.25 to 6.75.
            if (float.IsNaN(depth)) depth = 6.25f + (float)rng.NextDouble() * 0.5f;
            var pos = ship.transform.position;
            var eye = Visuals.Spawn("Eye", pos, Quaternion.identity, FreezeAt >= 0f ? 61f : 27f);
            // The eye is placed to the left or right by half the width times a factor. With width
            // 36 the factor is 1.15 to 1.5, which gives 20.7 to 27. In Show mode it is 11.5 times,
            // which gives 207.
            eye.AddComponent<EyeBody>().Begin(ship, half,
                (rng.Next(2) == 0 ? -1f : 1f) * half * (Show ? 11.5f : 1.15f + (float)rng.NextDouble() * 0.35f),
                depth, FreezeAt);
            // These switches apply to one play only and are reset afterwards.
            FreezeAt = -1f;
            Classic = false;
            Show = false;
        }
    }
}
