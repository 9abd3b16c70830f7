using System.IO;
using UnityEngine;

namespace BelowTheKeel
{
    /// <summary>
    /// For checking the looks without playing: copy the game camera, place it relative to the player
    /// and save a picture, either plain or of the ship alone or the omens alone, on black and on white.
    /// </summary>
    internal static class Plate
    {
        /// <summary>Render one plate to a PNG file and return a line saying where it went.</summary>
        internal static string Render(Player player, Ship ship, string name, Vector3 local,
            float yaw, float pitch, float fov, int size, bool cut, bool omens = false)
        {
            // Falls back to Camera.main when the game has no GameCamera.
            var look = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (look == null) return "No game camera to copy.";
            var hostGo = new GameObject("BelowTheKeel_PlateCamera");
            try
            {
                var cam = hostGo.AddComponent<Camera>();
                cam.CopyFrom(look);
                // Kept disabled so it renders only on the explicit Render calls, never on its own
                // each frame.
                cam.enabled = false;
                cam.transform.SetPositionAndRotation(
                    player.transform.TransformPoint(local),
                    player.transform.rotation * Quaternion.Euler(pitch, yaw, 0f));
                cam.fieldOfView = fov;
                cam.nearClipPlane = 0.03f;
                var dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "claude", "shots");
                Directory.CreateDirectory(dir);
                if (!cut)
                {
                    var plain = Path.Combine(dir, "plate_" + name + ".png");
                    File.WriteAllBytes(plain, Shoot(cam, size));
                    return "Plate: " + plain;
                }
                // Find an unnamed layer (searching down from 31) to render the cut on by itself.
                int spare = -1;
                // Only layers 9 to 31 are tried; 0 to 8 are left alone.
                for (int layer = 31; layer > 8 && spare < 0; layer--)
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) spare = layer;
                if (spare < 0) return "No spare layer for a cut.";
                // Move the meshes of the ship (or the omens) onto that layer, skipping water masks, shadow blobs and particles.
                var moved = new System.Collections.Generic.List<(GameObject go, int layer)>();
                // Plain mode never touches ship, but cut mode without omens needs a ship.
                foreach (var r in (omens ? Visuals.Renderers().ToArray() : ship.GetComponentsInChildren<Renderer>()))
                    if (r is MeshRenderer || r is SkinnedMeshRenderer)
                    {
                        string sh = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "";
                        // Matched by shader name, so a renamed shader would slip through into the
                        // cut.
                        if (sh.Contains("WaterMask") || sh.Contains("ShadowBlob") || sh.Contains("Particle")) continue;
                        moved.Add((r.gameObject, r.gameObject.layer));
                        r.gameObject.layer = spare;
                    }
                cam.cullingMask = 1 << spare;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // Fog is per scene, not per camera: turn it off for the shots and put it back after.
                bool fogged = RenderSettings.fog;
                RenderSettings.fog = false;
                try
                {
                    cam.backgroundColor = Color.black;
                    var onBlack = Path.Combine(dir, "plate_" + name + "_black.png");
                    File.WriteAllBytes(onBlack, Shoot(cam, size));
                    cam.backgroundColor = Color.white;
                    var onWhite = Path.Combine(dir, "plate_" + name + "_white.png");
                    File.WriteAllBytes(onWhite, Shoot(cam, size));
                    return "Plate (cut, " + moved.Count + " parts of " + (omens ? "the omens" : "the ship and what's on it") + "): "
                        + onBlack + " and " + onWhite;
                }
                finally
                {
                    RenderSettings.fog = fogged;
                    // Restores each object's own layer; objects destroyed during the shots are
                    // skipped.
                    foreach (var (go, l) in moved) if (go != null) go.layer = l;
                }
            }
            finally
            {
                // Runs on every return, the early ones included, so the copied camera never
                // outlives the call.
                Object.Destroy(hostGo);
            }
        }

        private static byte[] Shoot(Camera cam, int size)
        {
            // Four-times multisampled; ReadPixels below reads the resolved picture.
            var target = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            var was = RenderTexture.active;
            try
            {
                cam.targetTexture = target;
                cam.Render();
                RenderTexture.active = target;
                var tex = new Texture2D(size, size, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                var bytes = tex.EncodeToPNG();
                Object.Destroy(tex);
                return bytes;
            }
            finally
            {
                cam.targetTexture = null;
                // The active target is put back so whatever else renders afterwards draws where it
                // expects.
                RenderTexture.active = was;
                target.Release();
                Object.Destroy(target);
            }
        }
    }
}
