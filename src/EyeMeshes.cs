/*
 * Builds the eye's geometry and pictures in code: Sphere turns a range of polar and azimuth angles
 * into a grid mesh, while DrawFire and Draw paint square textures pixel by pixel into colour
 * arrays that are uploaded with mipmaps. No state is kept between calls, so each call allocates
 * new objects for the caller. Every mesh and texture name starts with BelowTheKeel_, the prefix
 * EyeBody matches when it destroys its meshes.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
namespace BelowTheKeel
{
/// <summary>
/// Meshes and textures for the eye.
/// </summary>
internal static class EyeMeshes
{
    /// <summary>A patch of a sphere between the given polar and azimuth angles, in degrees. With
    /// <paramref name="iris"/> set, the upper half is mapped onto the iris texture.</summary>
    internal static Mesh Sphere(float radius, float polarFrom, float polarTo, float azFrom, float azTo, bool iris)
    {
        // The grid has one more row and column than it has cells (25 × 49 = 1225 vertices), so the
        // first and last columns repeat the seam and plain uv can run from 0 to 1.
        const int stacks = 24, slices = 48;
        Vector3[] v = new Vector3[(stacks + 1) * (slices + 1)], n = new Vector3[v.Length];
        Vector2[] uv = new Vector2[v.Length];
        for (int i = 0; i <= stacks; i++)
        {
            // The polar angle is measured from +y (y = cos p), so polarFrom 0 is the top pole.
            float p = Mathf.Lerp(polarFrom, polarTo, (float)i / stacks) * Mathf.Deg2Rad;
            for (int j = 0; j <= slices; j++)
            {
                float a = Mathf.Lerp(azFrom, azTo, (float)j / slices) * Mathf.Deg2Rad;
                // Unit direction from the centre, used both for the scaled position and,
                // unchanged, as the normal.
                Vector3 d = new Vector3(Mathf.Sin(p) * Mathf.Cos(a), Mathf.Cos(p), Mathf.Sin(p) * Mathf.Sin(a));
                int k = i * (slices + 1) + j;
                v[k] = d * radius;
                n[k] = d;
                // For the iris the upper hemisphere is projected straight down onto x and z: the
                // top pole (0, 1, 0) lands at uv (0.5, 0.5), the texture centre, and every
                // lower-half vertex samples one point near a corner.
                uv[k] = iris
                    ? (d.y > 0f ? new Vector2(d.x * 0.5f + 0.5f, d.z * 0.5f + 0.5f) : new Vector2(0.02f, 0.02f))
                    : new Vector2((float)j / slices, (float)i / stacks);
            }
        }
        // 24 × 48 quads with two triangles each give 6912 indices.
        int[] t = new int[stacks * slices * 6];
        int q = 0;
        for (int i = 0; i < stacks; i++)
        {
            for (int j = 0; j < slices; j++)
            {
                // a and b lie on one ring and c and d on the next, so each quad is split along
                // b–c.
                int a = i * (slices + 1) + j, b = a + 1, c = a + slices + 1, d = c + 1;
                t[q++] = a; t[q++] = b; t[q++] = c;
                t[q++] = b; t[q++] = d; t[q++] = c;
            }
        }
        Mesh m = new Mesh
        {
            name = "BelowTheKeel_EyePart",
            vertices = v,
            normals = n,
            uv = uv,
            triangles = t
        };
        m.RecalculateBounds();
        return m;
    }

    /// <summary>A burning eye: a noisy fire gradient with a dark slit for the pupil, the same pixels for both textures.</summary>
    internal static void DrawFire(out Texture2D albedo, out Texture2D glow)
    {
        // A fixed seed makes every call produce the same noise and so the same texture.
        System.Random rng = new System.Random(3);
        const int grainSize = 48, blotchSize = 14;
        float[,] grain = new float[grainSize, grainSize];
        float[,] blotch = new float[blotchSize, blotchSize];
        for (int y = 0; y < grainSize; y++)
            for (int x = 0; x < grainSize; x++)
                grain[y, x] = (float)rng.NextDouble();
        for (int y = 0; y < blotchSize; y++)
            for (int x = 0; x < blotchSize; x++)
                blotch[y, x] = (float)rng.NextDouble();

        Color[] ramp =
        {
            new Color(0.4f, 0.03f, 0.02f),
            new Color(0.85f, 0.2f, 0.04f),
            new Color(1f, 0.55f, 0.08f),
            new Color(1f, 0.86f, 0.22f),
            new Color(1f, 0.97f, 0.55f)
        };
        float[] stops = { 0f, 0.35f, 0.62f, 0.85f, 1f };

        const int size = 512;
        albedo = NewTexture("BelowTheKeel_FireAlbedo", size);
        glow = NewTexture("BelowTheKeel_FireGlow", size);
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = x / 511f * 2f - 1f;
                float w = y / 511f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + w * w);
                // Grain cells are 11 pixels wide; 511 / 11 gives 46, inside the 48-cell table.
                float fine = grain[y / 11, x / 11];

                // Blotch cells are 44 pixels wide: x = 511 gives ix 11, so ix + 1 = 12 stays
                // inside the 14-cell table.
                float bx = x / 44f, by = y / 44f;
                int ix = (int)bx, iy = (int)by;
                float fx = bx - ix, fy = by - iy;
                // Smoothstep weights (3f² − 2f³) keep the bilinear blend free of creases at cell
                // edges.
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                float coarse = Mathf.Lerp(
                    Mathf.Lerp(blotch[iy, ix], blotch[iy, ix + 1], fx),
                    Mathf.Lerp(blotch[iy + 1, ix], blotch[iy + 1, ix + 1], fx), fy);

                // Heat falls with distance from the centre, so r = 0 starts near 1.08 (clamped to
                // 1) and r = 1 near 0.03 before the noise is added.
                float heat = Mathf.Clamp01(1.08f - r * 1.05f + (coarse - 0.5f) * 0.6f + (fine - 0.5f) * 0.22f);
                Color col = ramp[0];
                for (int s = 0; s < stops.Length - 1; s++)
                    if (heat >= stops[s] && heat <= stops[s + 1])
                        col = Color.Lerp(ramp[s], ramp[s + 1], (heat - stops[s]) / (stops[s + 1] - stops[s]));

                // the slit pupil, slightly slanted and tapering toward its ends
                float across = u - w * 0.06f;
                // The half-width is 0.07 at w = 0 and shrinks to 0 at |w| = 0.9, with grain jitter
                // of up to ±0.01.
                float half = 0.07f * (1f - Mathf.Pow(Mathf.Clamp01(Mathf.Abs(w) / 0.9f), 2f)) + (fine - 0.5f) * 0.02f;
                if (Mathf.Abs(across) < half && Mathf.Abs(w) < 0.9f)
                    col = new Color(0.02f, 0.01f, 0.01f);

                // Brightness is full for r up to 0.82 and reaches zero at r = 1.02, which blacks
                // out the corners.
                col *= Mathf.Clamp01((1.02f - r) / 0.2f);
                col.a = 1f;
                pixels[y * size + x] = col;
            }
        }
        albedo.SetPixels(pixels);
        // Apply(true) also rebuilds the mipmap levels before upload.
        albedo.Apply(true);
        glow.SetPixels(pixels);
        glow.Apply(true);
    }

    /// <summary>The classic eye: a dark veined white, a glowing fibrous iris, a black ring and a slit pupil.</summary>
    internal static void Draw(out Texture2D albedo, out Texture2D glow)
    {
        const int size = 256;
        albedo = NewTexture("BelowTheKeel_EyeAlbedo", size);
        glow = NewTexture("BelowTheKeel_EyeGlow", size);
        Color[] albedoPixels = new Color[size * size];
        Color[] glowPixels = new Color[size * size];
        Color white = new Color(0.16f, 0.1f, 0.08f);
        Color vein = new Color(0.3f, 0.04f, 0.03f);
        Color irisColour = new Color(1f, 0.62f, 0.12f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = x / 255f * 2f - 1f;
                float w = y / 255f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + w * w);
                float angle = Mathf.Atan2(w, u);
                Color col;
                Color lit = Color.black;
                // The pupil is 0.07 wide at w = 0, tapering to nothing at |w| = 0.46.
                float along = w / 0.46f;
                bool pupil = Mathf.Abs(w) < 0.46f && Mathf.Abs(u) < 0.07f * (1f - along * along);
                if (pupil)
                {
                    col = Color.black;
                }
                else if (r < 0.5f)
                {
                    // Fibre brightness ranges from 0.2 to 1.0 around the iris.
                    float fibres = 0.6f + 0.25f * Mathf.Sin(angle * 37f) + 0.15f * Mathf.Sin(angle * 11f + r * 20f);
                    float shade = Mathf.Lerp(1.15f, 0.55f, r / 0.5f);
                    lit = irisColour * (fibres * shade);
                    // The albedo carries half of the glow colour; outside the iris the glow stays
                    // black.
                    col = lit * 0.5f;
                }
                else if (r < 0.56f)
                {
                    col = new Color(0.03f, 0.02f, 0.01f);
                }
                else
                {
                    // Raising to the 30th power leaves only thin peaks of the sine as veins.
                    float veins = Mathf.Pow(Mathf.Abs(Mathf.Sin(angle * 9f + Mathf.Sin(r * 14f) * 1.5f)), 30f);
                    // The vein weight ramps from 0 at r = 0.56 to full at about r = 0.89.
                    col = Color.Lerp(white, vein, veins * Mathf.Clamp01((r - 0.56f) * 3f));
                }
                col.a = 1f;
                lit.a = 1f;
                albedoPixels[y * size + x] = col;
                glowPixels[y * size + x] = lit;
            }
        }
        albedo.SetPixels(albedoPixels);
        albedo.Apply(true);
        glow.SetPixels(glowPixels);
        glow.Apply(true);
    }

    private static Texture2D NewTexture(string name, int size)
    {
        // Clamp wrapping keeps edge samples from picking up the opposite side.
        return new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp
        };
    }
}
}
