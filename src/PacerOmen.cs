using System;
using UnityEngine;

namespace BelowTheKeel
{
    // A long dark serpent body that rises under the ship, paces along with her and sinks away again.
    internal sealed class PacerOmen : Omen
    {
        // Emission scale for the body's material (1 leaves the material untouched).
        internal static float Glow = 1f;

        internal override string Name => "pacer";
        protected override BepInEx.Configuration.ConfigEntry<bool> Setting => Plugin.Pacer;

        internal override void Play(Ship ship, uint seed)
        {
            Play(ship, seed, float.NaN, float.NaN);
        }

        // lateral/depth NaN means they are rolled from the seed; the seed always picks duration, radius, flow and wave.
        internal static void Play(Ship ship, uint seed, float lateral, float depth)
        {
            // The same seed always gives the same body, provided the draws below keep their order.
            System.Random rng = new System.Random((int) seed);
            float duration = Range(rng, 45f, 60f);

            // Lives a second past the swim; PacerBody also removes itself when the ship is gone.
            GameObject go = Visuals.Spawn("Pacer", ship.transform.position, Quaternion.identity, duration + 1f);
            PacerBody body = go.AddComponent<PacerBody>();
            body.Init(ship, duration,
                float.IsNaN(lateral) ? Range(rng, -5f, 5f) : lateral,
                float.IsNaN(depth) ? Range(rng, 6.5f, 8f) : depth,
                Range(rng, 3.2f, 4.2f),
                Range(rng, 1.5f, 3f),
                Range(rng, 4f, 6f));
        }

        private static float Range(System.Random rng, float min, float max) => min + (float) rng.NextDouble() * (max - min);
    }

    // The pacer's body: an open tube (14 sides, no end caps) coiled along the ship's heading, rebuilt every frame.
    internal sealed class PacerBody : MonoBehaviour
    {
        /// <summary>
        /// Each ring has Sides+1 vertices: the last repeats the first at u=1, so the texture wraps
        /// without a seam.
        /// </summary>
        private const int Rings = 90, Sides = 14;      // quad mesh: triangles off the Sides+1 wrap, so there's no end cap
        private const float HalfLength = 80f, Taper = 20f;
        private const float HiddenDepth = 16f;

        // Eases up from the hidden depth at the start and back down at the end.
        private const float RiseSeconds = 9f, SinkSeconds = 12f;

        private const float TurnRate = 0.35f;

        private Ship _ship;
        private float _duration, _lateral, _depth, _radius, _flow, _wave;
        private float _age;
        private Vector3 _heading;
        private Mesh _mesh;
        private Material _glowMat;
        private Vector3[] _verts;
        private Vector2[] _uv;

        internal void Init(Ship ship, float duration, float lateral, float depth,
            float radius, float flow, float wave)
        {
            _wave = wave;
            _ship = ship;
            _duration = duration;
            _lateral = lateral;
            _depth = depth;
            _radius = radius;
            _flow = flow;
            _heading = Flat(ship.transform.forward);

            _mesh = new Mesh { name = "BelowTheKeel_Pacer" };
            _mesh.MarkDynamic();
            _verts = new Vector3[(Rings + 1) * (Sides + 1)];
            _mesh.vertices = _verts;
            _uv = new Vector2[_verts.Length];
            _mesh.uv = _uv;
            _mesh.triangles = Triangles();

            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Look.DarkSerpent();
            // An exact float compare is enough here, since 1 is only the untouched default.
            if (PacerOmen.Glow != 1f)
            {
                // a private copy: scaling the shared material's emission would glow every consumer of it
                _glowMat = new Material(renderer.sharedMaterial);
                if (_glowMat.HasProperty("_EmissionColor"))
                    _glowMat.SetColor("_EmissionColor", _glowMat.GetColor("_EmissionColor") * PacerOmen.Glow);
                renderer.sharedMaterial = _glowMat;
            }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Build();
        }

        private void LateUpdate()
        {
            if (_ship == null)
            {
                Destroy(gameObject);
                return;
            }
            _age += Time.deltaTime;
            _heading = Vector3.Slerp(_heading, Flat(_ship.transform.forward),
                1f - Mathf.Exp(-TurnRate * Time.deltaTime)).normalized;
            Build();
        }

        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_glowMat != null) Destroy(_glowMat);
        }

        private void Build()
        {
            Vector3 fwd = _heading;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Vector3 ship = _ship.transform.position;
            transform.SetPositionAndRotation(
                new Vector3(ship.x, Sea.WaterLevel - CurrentDepth(), ship.z) + right * _lateral,
                Quaternion.identity);

            float scroll = _age * _flow;
            float shimmer = _age * _wave;
            // A point just behind the tail, so the first ring gets a real tangent rather than a
            // zero one.
            Vector3 prev = Spine(-HalfLength - 1f, shimmer, fwd, right);
            for (int i = 0; i < Rings; i++)
            {
                float s = Mathf.Lerp(-HalfLength, HalfLength, i / (float) (Rings - 1));
                Vector3 c = Spine(s, shimmer, fwd, right);
                Vector3 tangent = (c - prev).normalized;
                prev = c;
                // Tangent crossed with up; this would fail on a vertical tangent, which the small
                // rise term never reaches.
                Vector3 a = Vector3.Cross(Vector3.up, tangent).normalized;
                Vector3 b = Vector3.Cross(tangent, a);
                float r = Radius(s, scroll);
                for (int j = 0; j <= Sides; j++)
                {
                    float th = j * Mathf.PI * 2f / Sides;
                    int k = i * (Sides + 1) + j;
                    _verts[k] = c + (a * Mathf.Cos(th) + b * Mathf.Sin(th)) * r;
                    // V runs one texture repeat every 6 m and shifts with the scroll, so the
                    // pattern flows along the body.
                    _uv[k] = new Vector2(j / (float) Sides, (s - scroll) / 6f);
                }
            }
            _mesh.vertices = _verts;
            _mesh.uv = _uv;
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
        }

        // The spine coiled about the heading: a slow side-to-side with a shorter one on top, and a gentle rise and
        // fall, all measured against the swim so they travel along the body.
        private Vector3 Spine(float s, float swim, Vector3 fwd, Vector3 right)
        {
            float u = s - swim;
            float coil = 3.5f * Mathf.Sin(u * Mathf.PI * 2f / 34f) + 1f * Mathf.Sin(u * Mathf.PI * 2f / 12f + 1.3f);
            float rise = 0.9f * Mathf.Sin(u * Mathf.PI * 2f / 27f + 0.6f);
            return fwd * s + right * coil + Vector3.up * rise;
        }

        // The breadth rippling along the length against the scroll, tapering to nothing over the last Taper metres
        // at each end.
        private float Radius(float s, float scroll)
        {
            float u = s - scroll;
            float bulge = 1f + 0.12f * Mathf.Sin(u * Mathf.PI * 2f / 9f) + 0.06f * Mathf.Sin(u * Mathf.PI * 2f / 4f + 2f);
            // The body reaches full radius 20 m in from each end and comes to a point at ±80 m.
            float taper = Mathf.Clamp01((HalfLength - Mathf.Abs(s)) / Taper);
            return _radius * bulge * Mathf.SmoothStep(0f, 1f, taper);
        }

        // The depth below the surface: the ease up, the dwell with a slow swell, and the ease back down.
        private float CurrentDepth()
        {
            float swell = 0.4f * Mathf.Sin(_age * 0.5f);
            if (_age < RiseSeconds) return Mathf.Lerp(HiddenDepth, _depth,
                Mathf.SmoothStep(0f, 1f, _age / RiseSeconds)) + swell;
            float left = _duration - _age;
            // The rise check comes first, so a duration under 21 s cuts the sink short and jumps
            // part way.
            if (left < SinkSeconds) return Mathf.Lerp(HiddenDepth, _depth,
                Mathf.SmoothStep(0f, 1f, left / SinkSeconds)) + swell;
            return _depth + swell;
        }

        private static int[] Triangles()
        {
            int[] t = new int[(Rings - 1) * Sides * 6];
            int k = 0;
            for (int i = 0; i < Rings - 1; i++)
            {
                for (int j = 0; j < Sides; j++)
                {
                    int a = i * (Sides + 1) + j;
                    int c = a + 1;
                    int d = a + Sides + 1;
                    int e = d + 1;
                    t[k++] = a; t[k++] = d; t[k++] = c;
                    t[k++] = c; t[k++] = d; t[k++] = e;
                }
            }
            return t;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
        }
    }
}
