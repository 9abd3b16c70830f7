using UnityEngine;

namespace BelowTheKeel;

internal static class Visuals
{
    static GameObject _holder;
    static readonly System.Collections.Generic.List<GameObject> Live = new();

    internal static GameObject Spawn(string name, Vector3 position, Quaternion rotation,
        float seconds)
    {
        var go = new GameObject("BelowTheKeel_" + name);
        go.transform.SetPositionAndRotation(position, rotation);
        Track(go, seconds);
        return go;
    }

    // A copy of a prefab's own look, and that is all it is: its colliders, dynamics,
    // sounds and scripts are stripped off, so the body can never collide with the ship
    // or act on anything. Parented under a disabled holder while it is being prepared,
    // so none of its scripts wake up on the copy.
    //
    // `part`, if given, is copied rather than the whole prefab.
    internal static GameObject CloneLook(string prefabName, Transform parent, string part = "Visual")
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            Plugin.Log.LogWarning($"No prefab named {prefabName}");
            return null;
        }

        if (_holder == null)
        {
            _holder = new GameObject("BelowTheKeel_Holder");
            _holder.SetActive(false);
            // The holder survives scene loads, so it is only dropped by ClearAll or made again
            // when it is found null.
            Object.DontDestroyOnLoad(_holder);
        }

        var source = part != null ? prefab.transform.Find(part) : prefab.transform;
        if (source == null)
        {
            Plugin.Log.LogWarning($"{prefabName} has no {part}");
            return null;
        }

        // Instantiating under the inactive holder keeps Awake and OnEnable from running on the
        // copy's scripts before they are removed.
        var go = Object.Instantiate(source.gameObject, _holder.transform);

        // A script another one depends on can't go while that one is still there:
        // remove them all, and ask again until none are left, at most five times.
        for (var pass = 0; pass < 5; pass++)
        {
            // Each pass fetches the scripts again, since some DestroyImmediate calls can leave a
            // script in place while another one still requires it; an empty array ends the loop
            // early.
            var scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
            if (scripts.Length == 0) break;
            foreach (var script in scripts) Object.DestroyImmediate(script);
        }

        // After five passes some scripts may still be on the copy. It is destroyed rather than
        // shown with live behaviour, and the caller gets null.
        if (go.GetComponentsInChildren<MonoBehaviour>(true).Length > 0)
        {
            Plugin.Log.LogWarning($"Couldn't strip every script off {prefabName}: not shown");
            Object.DestroyImmediate(go);
            return null;
        }

        foreach (var joint in go.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(joint);
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
        foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
        foreach (var audio in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);

        go.name = "BelowTheKeel_" + prefabName;
        // The copy only becomes active once it moves under `parent`, after everything but its
        // renderers and meshes has been taken off. Passing false keeps the prefab part's local
        // position, rotation and scale.
        go.transform.SetParent(parent, false);
        return go;
    }

    internal static void Track(GameObject go, float seconds)
    {
        Live.Add(go);
        Object.Destroy(go, seconds);
    }

    /// <summary>
    /// Destroyed objects compare equal to null in Unity, so expired ones are removed before
    /// counting.
    /// </summary>
    internal static int Count { get { Live.RemoveAll(go => go == null); return Live.Count; } }

    // What there is, with its world position and heading, so the world can be
    // checked without having to stand somewhere specific to see every one of them.
    internal static System.Collections.Generic.IEnumerable<string> Where()
    {
        Live.RemoveAll(go => go == null);
        foreach (var go in Live)
        {
            var p = go.transform.position;
            yield return $"{go.name.Replace("BelowTheKeel_", "")} at {p.x:0.0} {p.y:0.0} {p.z:0.0}, facing {go.transform.eulerAngles.y:0}";
        }
    }

    // Everything that is drawing itself, including the parts under each object as children.
    internal static System.Collections.Generic.List<Renderer> Renderers()
    {
        Live.RemoveAll(go => go == null);
        var result = new System.Collections.Generic.List<Renderer>();
        foreach (var go in Live)
            result.AddRange(go.GetComponentsInChildren<Renderer>());
        return result;
    }

    internal static void ClearAll()
    {
        foreach (var go in Live)
            if (go != null) Object.Destroy(go);
        // The list is emptied at once, even though the Destroy calls above only take effect at the
        // end of the frame.
        Live.Clear();

        // The holder goes too; it is made again when next needed.
        if (_holder != null) Object.Destroy(_holder);
        _holder = null;
    }
}
