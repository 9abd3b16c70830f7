using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelowTheKeel
{
    /// <summary>
    /// The Ran's Net of Below the Keel: a net of drowned hanging in the deep beneath the ship, made
    /// from cloned Draugr with the drowned material and their animators off. They rise, swing with
    /// the waves, turn toward the player once their eyes open, and at the end drop away into the deep.
    /// </summary>
    internal sealed class RansNet : MonoBehaviour
    {
        private static readonly Color GhostColour = new Color(0.25f, 1f, 0.82f);
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        private const float HiddenDrop = 12.0f; // how far below their place they start and end
        private const float RiseSeconds = 8.0f;
        private const float DropSeconds = 2.5f;
        private const float EyesOpenAt = 11.0f; // seconds in, once the ship is near the field's middle
        private const float EyesOpenLatest = 20.0f; // by then eyes open whether the ship is near or not
        private const float FollowUntil = 5.0f; // the field moves with the ship until then, then stays
        private const float ArriveIn = 6.0f; // seconds of the ship's travel ahead of it where the field is laid
        private const float FieldBase = 8.0f;
        private const float FieldPerSpeed = 5.0f;
        private const float LeftBehind = 30.0f;
        private const float WatchAtLeast = 6.0f; // the eyes stay open at least this long before an early end
        private const float EyesOpenSeconds = 0.3f;
        private const float EyesCloseBeforeEnd = 3.5f;
        private const float EyesCloseSeconds = 0.4f;
        private const float TurnSpeed = 22.0f; // degrees a second: each turns toward the player
        private const float HeadFollow = 55.0f;
        private const float HeadLag = 2.0f;
        private const float RopeLength = 24.0f;
        private const float GlowRange = 11.0f;
        private const float GlowIntensity = 7.0f;
        private const float GlowBelow = 2.2f;
        private const float RopeThickness = 0.07f;

        private Ship _ship;
        private float _side;
        private float _duration;
        private float _age;
        private Vector3 _along = Vector3.forward;
        private float _field = FieldBase;
        private float _openAt = -1f;

        /// <summary>One of the drowned: its transform, its place and motion, the limb bones it aims,
        /// its head, its toes, its rope, its light and its glowing renderers.</summary>
        private sealed class Body
        {
            public Transform T;
            public Vector3 Offset;
            public float Depth;
            public float Yaw;
            public float Tilt;
            public float Phase;
            public float TurnDelay;
            public float Along;
            public float Across;
            public Aim Head;
            public Transform LeftToe;
            public Transform RightToe;
            public Quaternion HeadTurn = Quaternion.identity;
            public readonly List<Aim> Limbs = new List<Aim>();
            public readonly List<Renderer> Glows = new List<Renderer>();
            public readonly List<Color> GlowColours = new List<Color>();
            public Transform Rope;
            public Transform Glow;
        }

        /// <summary>One bone to aim: the bone with its rest rotation, its child, and the direction
        /// (in the body's space) the child should lie in.</summary>
        private sealed class Aim
        {
            public Transform Bone;
            public Transform Child;
            public Vector3 Dir;
            public Quaternion Rest;
        }

        private readonly List<Body> _bodies = new List<Body>();

        /// <summary>Add one of the drowned at this offset: a copy of the Draugr model with its animators off,
        /// non-mesh renderers hidden and the drowned material on its meshes, its limbs posed by driving its
        /// bones, and a rope and a light of its own.</summary>
        internal bool Add(Vector3 offset, float depth, float yaw, float tilt, float phase)
        {
            // Returns null when there is no Draugr model to copy; the caller then gets false and
            // no body is added.
            var look = Visuals.CloneLook("Draugr", transform, "Visual");
            if (look == null) return false;
            // With the animators running they would overwrite the bone rotations that Pose sets
            // each frame.
            foreach (var animator in look.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            var drowned = new GameObject("Drowned").transform;
            drowned.SetParent(transform, false);
            look.transform.SetParent(drowned, false);
            look.transform.localPosition = Vector3.zero;
            // The model is turned half round inside its holder, so a holder yaw of zero faces the
            // model the other way from the holder's forward.
            look.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var body = new Body
            {
                T = drowned, Offset = offset, Along = offset.z, Across = offset.x, Depth = depth, Yaw = yaw, Tilt = tilt,
                Phase = phase, TurnDelay = phase * 0.25f
            };
            foreach (var renderer in look.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh renderers are kept and recoloured; anything else, such as particles or
                // trails, is hidden.
                bool mesh = renderer is SkinnedMeshRenderer || renderer is MeshRenderer;
                if (!mesh) { renderer.enabled = false; continue; }
                renderer.sharedMaterial = Look.Drowned(renderer.sharedMaterial);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                // Only meshes whose drowned material already glows are faded with the eyes, and
                // their own colour is stored so the fade can scale it.
                if (renderer.sharedMaterial.HasProperty(EmissionColor)
                    && renderer.sharedMaterial.GetColor(EmissionColor).maxColorComponent > 0f)
                {
                    body.Glows.Add(renderer);
                    body.GlowColours.Add(renderer.sharedMaterial.GetColor(EmissionColor));
                }
            }
            // Each limb bone is turned to point along a set direction in the body's space; the bone lengths stay the model's own.
            foreach (var side in new[] { "Left", "Right" })
            {
                var outward = side == "Left" ? -1f : 1f;
                AddLimb(body, look, side + "Arm", side + "ForeArm", new Vector3(0.42f * outward, -1f, 0.25f));
                AddLimb(body, look, side + "ForeArm", side + "Hand", new Vector3(0.30f * outward, -1f, 0.6f));
                AddLimb(body, look, side + "Hand", side + "Hand_end", new Vector3(0.25f * outward, -0.9f, 0.6f));
                // Legs hang almost straight down, leaning slightly inward: for the left leg, x is
                // +0.07, toward the body's middle.
                AddLimb(body, look, side + "UpLeg", side + "Leg", new Vector3(-0.07f * outward, -1f, 0f));
                AddLimb(body, look, side + "Leg", side + "Foot", new Vector3(-0.03f * outward, -1f, 0f));
                AddLimb(body, look, side + "Foot", side + "Foot_end", new Vector3(0f, -1f, 0.30f));
            }
            var head = Find(look.transform, "Head");
            var headEnd = Find(look.transform, "Head_end");
            // Without both head bones the head is left in its own pose and never turns to the
            // player.
            if (head != null && headEnd != null) body.Head = new Aim { Bone = head, Child = headEnd, Rest = head.localRotation };
            body.LeftToe = Find(look.transform, "LeftFoot_end");
            body.RightToe = Find(look.transform, "RightFoot_end");
            // The rope and the light are children of the net, not of the body, so Place moves them
            // itself each frame.
            body.Rope = Rope();
            body.Glow = GlowPool();
            _bodies.Add(body);
            return true;
        }

        private static void AddLimb(Body body, GameObject look, string bone, string child, Vector3 dir)
        {
            var a = Find(look.transform, bone);
            var b = Find(look.transform, child);
            // A missing bone is not fatal; the rest of the body is still posed.
            if (a == null || b == null) { Plugin.Log.LogWarning("Draugr has no " + bone + " or " + child + ": that limb keeps its own pose"); return; }
            body.Limbs.Add(new Aim { Bone = a, Child = b, Dir = dir.normalized, Rest = a.localRotation });
        }

        /// <summary>A point light without shadows, placed below one of the drowned.</summary>
        private Transform GlowPool()
        {
            var pool = new GameObject("GhostLight");
            pool.transform.SetParent(transform, false);
            var light = pool.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = GhostColour;
            light.range = GlowRange;
            // Starts dark; Place sets the brightness from how far the body has risen.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            return pool.transform;
        }

        private Transform Rope()
        {
            var strand = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The rope is only for looks, so its collider is removed.
            Destroy(strand.GetComponent<Collider>());
            strand.name = "Rope";
            strand.transform.SetParent(transform, false);
            // Stretched along Y so that FromToRotation(up, -pull) lays it along the pull.
            strand.transform.localScale = new Vector3(RopeThickness, RopeLength, RopeThickness);
            var mesh = strand.GetComponent<MeshRenderer>();
            mesh.sharedMaterial = Look.Rope();
            mesh.shadowCastingMode = ShadowCastingMode.Off;
            return strand.transform;
        }

        internal void Begin(float duration, Ship ship = null, float side = 0f)
        {
            _side = side;
            _duration = duration;
            _ship = ship;
            // Without a ship the eyes open at a fixed time.
            if (ship == null) _openAt = EyesOpenAt;
            // Placing once here sets the first frame before LateUpdate runs, so nothing shows at
            // its spawn point for a frame.
            Follow();
            Place();
        }

        private void LateUpdate()
        {
            _age += Time.deltaTime;
            Follow();
            Place();
        }

        /// <summary>For the first seconds the field is laid ahead of the ship by its speed, and widened with it;
        /// after that it stays where it is. The eyes open once the ship nears the field's middle (or at the
        /// latest time), and once every drowned is left well behind the ship the end is brought forward.</summary>
        private void Follow()
        {
            // Without a ship the field keeps the place it was given and never ends early.
            if (_ship == null) return;
            var rb = _ship.GetComponent<Rigidbody>();
            var velocity = rb != null ? rb.linearVelocity : Vector3.zero;
            velocity.y = 0f;
            var position = _ship.transform.position;
            if (_age < FollowUntil)
            {
                // Below about 0.7 m/s the velocity gives no useful direction, so the ship's
                // heading is used.
                _along = velocity.sqrMagnitude > 0.5f ? velocity.normalized : Flat(_ship.transform.forward);
                // For example, at 4 m/s the field reaches 8 + 4·5 = 28 m each way along the track.
                _field = FieldBase + velocity.magnitude * FieldPerSpeed;
                // Laid where the ship will be in ArriveIn seconds: at 4 m/s that is 24 m ahead,
                // shifted sideways by _side.
                var begin = position + velocity * ArriveIn + _ship.transform.right * _side;
                transform.position = new Vector3(begin.x, Sea.WaterLevel, begin.z);
                var across = Vector3.Cross(Vector3.up, _along);
                // Along is a fraction of the field length, and Across is in metres; with Along 0.5
                // and a 28 m field, a body sits 14 m ahead of the middle.
                foreach (var body in _bodies) body.Offset = _along * (body.Along * _field) + across * body.Across;
                return;
            }
            // How far the field's middle still lies ahead of the ship along its track; it goes
            // negative once the ship has passed.
            var ahead = Vector3.Dot(transform.position - position, _along);
            if (_openAt < 0f && _age >= EyesOpenAt)
            {
                // Opens at the first frame past EyesOpenAt when the ship is within half a field of
                // the middle, or at EyesOpenLatest at the latest.
                if (ahead <= _field * 0.5f || _age >= EyesOpenLatest)
                {
                    _openAt = _age;
                    Plugin.Log.LogInfo("Ran's Net: eyes open at " + _age.ToString("0.0") + " s, the field's middle "
                        + ahead.ToString("0") + " m ahead (field " + _field.ToString("0") + " m each way)");
                }
            }
            // Once every one of them is left well behind the ship, end early.
            if (_openAt >= 0f && _age > _openAt + WatchAtLeast && _duration - _age > EyesCloseBeforeEnd)
            {
                bool everyone = true;
                foreach (var body in _bodies)
                    if (Vector3.Dot(body.T.position - position, _along) > -LeftBehind) { everyone = false; break; }
                if (everyone)
                {
                    // Leaves exactly enough time for the eyes to shut, then the drop begins
                    // DropSeconds before the new end.
                    _duration = _age + EyesCloseBeforeEnd;
                    Plugin.Log.LogInfo("Ran's Net: left behind at " + _age.ToString("0.0") + " s, ending");
                }
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A heading pointing straight up or down has no flat part, so it falls back to world
            // forward.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        /// <summary>Up from below, then at the end down again. Once their eyes open they glow, turn toward
        /// the player and their sway dies away; at the end the eyes shut and they drop below the water.
        /// </summary>
        private void Place()
        {
            float drop;
            float left = _duration - _age;
            // Rising eases in and out over RiseSeconds; the fall at the end speeds up
            // quadratically, from 0 to HiddenDrop over the last DropSeconds.
            if (_age < RiseSeconds) drop = HiddenDrop * (1f - Mathf.SmoothStep(0f, 1f, _age / RiseSeconds));
            else if (left < DropSeconds) drop = HiddenDrop * Mathf.Pow(1f - Mathf.Clamp01(left / DropSeconds), 2f);
            else drop = 0f;
            float eyes = Eyes(left);
            // The light follows how far they have risen, and opening the eyes adds the last 15%.
            float light = (1f - Mathf.Clamp01(drop / HiddenDrop)) * (0.85f + 0.15f * eyes);
            // The sway fades out over two seconds after the eyes open.
            float sway = _openAt < 0f ? 1f : 1f - Mathf.Clamp01((_age - _openAt) / 2f);
            var player = Player.m_localPlayer;
            foreach (var body in _bodies)
            {
                // Each bobs and sways on its own phase.
                float swing = 0.25f * Mathf.Sin((_age + body.Phase) * 0.6f);
                float pitch = 4f * Mathf.Sin((_age + body.Phase) * 0.3f);
                body.T.localPosition = body.Offset + Vector3.down * (body.Depth + drop - swing);
                // Turn toward the player while the eyes are open and the end is not yet near.
                if (player != null && _openAt >= 0f && _age > _openAt + body.TurnDelay && left > EyesCloseBeforeEnd)
                {
                    var to = player.transform.position - body.T.position;
                    // World yaw toward the player, applied as local yaw, so this holds only while
                    // the net itself has no turn.
                    float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    body.Yaw = Mathf.MoveTowardsAngle(body.Yaw, want, TurnSpeed * Time.deltaTime);
                }
                body.T.localRotation = Quaternion.Euler((body.Tilt + pitch * 0.5f) * sway, body.Yaw + pitch * sway, pitch * 0.7f * sway);
                Pose(body, eyes, player);
                Ropes(body);
                if (body.Glow != null)
                {
                    body.Glow.position = body.T.position + Vector3.down * GlowBelow;
                    body.Glow.GetComponent<Light>().intensity = GlowIntensity * light;
                }
                for (int i = 0; i < body.Glows.Count; i++)
                {
                    body.Glows[i].GetPropertyBlock(_block);
                    _block.SetColor(EmissionColor, body.GlowColours[i] * eyes);
                    body.Glows[i].SetPropertyBlock(_block);
                }
            }
        }

        /// <summary>Set the pose from the rest pose, the head turned toward the player while the eyes are open.</summary>
        private static void Pose(Body b, float eyes, Player player)
        {
            // Each frame starts from the rest pose so the aims don't pile up from frame to frame.
            foreach (var limb in b.Limbs) limb.Bone.localRotation = limb.Rest;
            if (b.Head != null) b.Head.Bone.localRotation = b.Head.Rest;
            // Parents come before children in the list (arm, forearm, hand), so each child is
            // aimed after its parent has moved.
            foreach (var limb in b.Limbs) Point(limb, b.T.TransformDirection(limb.Dir));
            if (b.Head == null) return;
            // The head tips back while the eyes are shut and comes level as they open.
            var up = new Vector3(0f, 1f, 0.55f);
            var level = new Vector3(0f, 1f, -0.2f);
            Point(b.Head, b.T.TransformDirection(Vector3.Lerp(up, level, eyes).normalized));
            var want = Quaternion.identity;
            if (player != null && eyes > 0f)
            {
                // Turn toward the player's head, by at most HeadFollow degrees.
                var to = Quaternion.FromToRotation(b.T.forward, player.GetHeadPoint() - b.Head.Bone.position);
                float angle = Quaternion.Angle(Quaternion.identity, to);
                // Scales the turn down to HeadFollow degrees: at 110° away it goes half way.
                want = Quaternion.Slerp(Quaternion.identity, to, angle > HeadFollow ? HeadFollow / angle : 1f);
                want = Quaternion.Slerp(Quaternion.identity, want, eyes);
            }
            // The turn eases in with a lag instead of snapping: after one second about 1 − e⁻² ≈
            // 86% of the gap is closed.
            b.HeadTurn = Quaternion.Slerp(b.HeadTurn, want, 1f - Mathf.Exp(-HeadLag * Time.deltaTime));
            b.Head.Bone.rotation = b.HeadTurn * b.Head.Bone.rotation;
        }

        /// <summary>Turn one bone about its joint so that its child lies in the wanted world direction.</summary>
        private static void Point(Aim a, Vector3 want)
        {
            var have = a.Child.position - a.Bone.position;
            // Bones at the same spot give no direction to turn from.
            if (have.sqrMagnitude < 1e-8f) return;
            a.Bone.rotation = Quaternion.FromToRotation(have, want) * a.Bone.rotation;
        }

        /// <summary>Lay the rope from between the toes along a pull that sways a couple of degrees
        /// from straight down.</summary>
        private void Ropes(Body b)
        {
            if (b.Rope == null || b.LeftToe == null || b.RightToe == null) return;
            var swing = Quaternion.Euler(2f * Mathf.Sin((_age + b.Phase) * 0.4f), 0f, 2f * Mathf.Cos((_age + b.Phase) * 0.33f));
            var pull = swing * Vector3.down;
            var toes = (b.LeftToe.position + b.RightToe.position) * 0.5f;
            b.Rope.position = toes + pull * (RopeLength / 2f);
            b.Rope.rotation = Quaternion.FromToRotation(Vector3.up, -pull);
        }

        /// <summary>How open the eyes are: shut until they open, opening quickly, then shutting again
        /// just before the end.</summary>
        private float Eyes(float left)
        {
            if (_openAt < 0f || _age < _openAt) return 0f;
            // Shuts over EyesCloseSeconds once EyesCloseBeforeEnd is reached, so it is fully shut
            // 3.1 s before the end.
            if (left < EyesCloseBeforeEnd) return Mathf.Clamp01(1f - (EyesCloseBeforeEnd - left) / EyesCloseSeconds);
            return Mathf.Clamp01((_age - _openAt) / EyesOpenSeconds);
        }

        private static Transform Find(Transform root, string name)
        {
            // Takes the first match by name, inactive children included; if names repeat, any
            // later ones are never found.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
