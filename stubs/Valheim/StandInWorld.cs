// Stand-in for the game starting a world: one call builds a plain one for the example and the tests, the
// world's objects, the prefabs on the game's shaders, and (unless it is a dedicated server) a ship on the sea
// with the local player aboard at her starboard side, facing over it.
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public static class StandInWorld
{
    static readonly string[] Skeleton =
    {
        "Hips,,0,1,0", "Spine,Hips,0,0.1,0", "Spine1,Spine,0,0.15,0", "Spine2,Spine1,0,0.15,0", "Neck,Spine2,0,0.2,0",
        "Head,Neck,0,0.1,0", "Head_end,Head,0,0.2,0",
        "$Shoulder,Spine2,0.08,0.15,0", "$Arm,$Shoulder,0.12,0,0", "$ForeArm,$Arm,0.28,0,0", "$Hand,$ForeArm,0.25,0,0",
        "$Hand_end,$Hand,0.18,0,0", "$HandThumb1,$Hand,0.03,-0.01,0.04", "$HandThumb2,$HandThumb1,0.03,0,0.02",
        "$HandThumb3,$HandThumb2,0.02,0,0.02", "$UpLeg,Hips,0.1,-0.05,0", "$Leg,$UpLeg,0,-0.45,0",
        "$Foot,$Leg,0,-0.42,0", "$ToeBase,$Foot,0,-0.06,0.12", "$Foot_end,$Foot,0,-0.06,0.18",
    };
    static readonly string[] Fingers = { "Index", "Middle", "Ring", "Pinky" };

    // Gives the game's console of this world.
    public static Terminal Start(float x, float z, float speed, int serverPort = 0, int connectPort = 0)
    {
        foreach (GameObject old in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null))
            Object.DestroyImmediate(old);
        Character.GetAllCharacters().Clear();
        Player.m_localPlayer = null;
        LayerMask.Names[8] = "piece";
        LayerMask.Names[9] = "character";
        LayerMask.Names[10] = "vehicle";
        LayerMask.Names[11] = "terrain";

        var main = new GameObject("_GameMain");
        ZNet net = main.AddComponent<ZNet>();
        // The ids are fixed here, 2 for a hosting server and 1 otherwise, where the game generates
        // a random id for each session, so two games started in the same role share one id.
        net.m_uid = serverPort != 0 ? 2 : 1;
        if (serverPort != 0) net.Host(serverPort);
        if (connectPort != 0) net.Connect(connectPort);
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        WorldGenerator.instance = new WorldGenerator();
        var console = main.AddComponent<Terminal>();
        Prefabs(main.AddComponent<ZNetScene>());
        Huds(main.AddComponent<EnemyHud>());
        if (serverPort == 0) Ship(x, z, speed);
        return console;
    }

    static Shader Shader(string name, params (string, ShaderPropertyType)[] properties) =>
        Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader(name, 2000, properties);

    static Material Material(string shader, Color color, Color glow)
    {
        var creature = Shader("Custom/Creature", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture));
        var piece = Shader("Custom/Piece", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture));
        Shader("Legacy Shaders/Diffuse", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        Shader("Unlit/Color", ("_Color", ShaderPropertyType.Color));
        var m = new Material(shader == "Custom/Piece" ? piece : creature) { name = shader.Substring(7) + "_mat", color = color };
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", glow);
        return m;
    }

    static void Prefabs(ZNetScene scene)
    {
        // The prefabs lie under an inactive root, so none of their scripts wakes.
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        Material skin = Material("Custom/Creature", new Color(0.6f, 0.5f, 0.4f), Color.black);
        Material dead = Material("Custom/Creature", new Color(0.4f, 0.45f, 0.4f), new Color(0.2f, 0.8f, 0.6f));
        scene.m_prefabs.Add(Humanoid<Player>("Player", root, skin));
        scene.m_prefabs.Add(Humanoid<Character>("Draugr", root, dead));
        scene.m_prefabs.Add(Box<Character>("Serpent", root, Vector3.zero, new Vector3(2f, 2f, 16f), Material("Custom/Creature", new Color(0.2f, 0.3f, 0.3f), new Color(0.1f, 0.2f, 0.2f)), true));
        Material wood = Material("Custom/Piece", new Color(0.35f, 0.28f, 0.2f), Color.black);
        scene.m_prefabs.Add(Box<ZNetView>("shipwreck_karve_stern", root, new Vector3(0f, 0.7f, 0f), new Vector3(2.6f, 1.4f, 3.2f), wood, false));
        scene.m_prefabs.Add(Box<ZNetView>("shipwreck_karve_sternpost", root, new Vector3(0f, 1.5f, -1.5f), new Vector3(0.3f, 3f, 0.3f), wood, false));
    }

    // A prefab with its script and a Visual child holding one box-shaped mesh.
    static GameObject Box<T>(string name, GameObject root, Vector3 at, Vector3 size, Material mat, bool skinned) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.AddComponent<T>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = "Body";
        body.transform.SetParent(visual.transform, false);
        body.transform.localPosition = at;
        body.transform.localScale = size;
        Object.DestroyImmediate(body.GetComponent<BoxCollider>());
        if (skinned)
        {
            Mesh mesh = body.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(body.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(body.GetComponent<MeshFilter>());
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        }
        body.GetComponent<Renderer>().sharedMaterial = mat;
        var box = go.AddComponent<BoxCollider>();
        box.center = at;
        box.size = size;
        return go;
    }

    // A humanoid prefab: the Visual child holds an animator, the skeleton and a skinned body.
    static GameObject Humanoid<T>(string name, GameObject root, Material mat) where T : Character
    {
        GameObject go = Box<T>(name, root, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f), mat, true);
        Transform visual = go.transform.Find("Visual");
        visual.gameObject.AddComponent<Animator>();
        foreach (string side in new[] { "Left", "Right" })
        {
            float s = side == "Left" ? -1f : 1f;
            foreach (string line in Skeleton)
            {
                string[] f = line.Replace("$", side).Split(',');
                if (Find(visual, f[0]) == null)
                    Bone(f[0], f[1] == "" ? visual : Find(visual, f[1]), new Vector3(float.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture) * (line[0] == '$' ? s : 1f),
                        float.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(f[4], System.Globalization.CultureInfo.InvariantCulture)));
            }
            for (int i = 0; i < Fingers.Length; i++)
            {
                Transform at = Find(visual, side + "Hand");
                for (int joint = 1; joint <= 4; joint++)
                    at = Bone(side + "Hand" + Fingers[i] + joint, at, joint == 1 ? new Vector3(0.09f * s, 0f, 0.03f - 0.02f * i) : new Vector3(0.03f * s, 0f, 0f));
            }
        }
        return go;
    }

    static Transform Bone(string name, Transform parent, Vector3 at)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = at;
        return bone;
    }

    static Transform Find(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    // The health bars' root and its inactive templates.
    static void Huds(EnemyHud hud)
    {
        hud.m_hudRoot = new GameObject("HudRoot");
        hud.m_hudRoot.transform.SetParent(hud.transform, false);
        GameObject Template(string name)
        {
            var t = new GameObject(name);
            t.transform.SetParent(hud.m_hudRoot.transform, false);
            t.SetActive(false);
            return t;
        }
        hud.m_baseHud = Template("BaseHud");
        hud.m_baseHudBoss = Template("BaseHudBoss");
        hud.m_baseHudPlayer = Template("BaseHudPlayer");
        hud.m_baseHudMount = Template("BaseHudMount");
    }

    // A ship at the water line, sailing north at her speed: a deck, a gunwale either side, and the local player.
    static void Ship(float x, float z, float speed)
    {
        var ship = new GameObject("VikingShip");
        ship.transform.position = new Vector3(x, ZoneSystem.instance.m_waterLevel, z);
        ship.AddComponent<Rigidbody>().linearVelocity = Vector3.forward * speed;
        ship.AddComponent<ZNetView>().m_zdo = new ZDO(new ZDOID(ZNet.instance.GetUID(), 1));
        ship.AddComponent<Ship>();
        Part(ship, "Deck", new Vector3(0f, 0.1f, 0f), new Vector3(3.4f, 1f, 10f));
        Part(ship, "GunwalePort", new Vector3(-1.6f, 1.1f, 0f), new Vector3(0.2f, 1f, 10f));
        Part(ship, "GunwaleStarboard", new Vector3(1.6f, 1.1f, 0f), new Vector3(0.2f, 1f, 10f));

        GameObject player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), ship.transform);
        player.transform.localPosition = new Vector3(1f, 0.6f, 0f);
        player.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        Player.m_localPlayer = player.GetComponent<Player>();

        var eyes = new GameObject("GameCamera");
        // The camera rides as a child of the player at head height, whereas the game's camera is
        // its own object that moves itself each frame to follow the player.
        eyes.transform.SetParent(player.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        eyes.AddComponent<Camera>().backgroundColor = new Color(0.55f, 0.62f, 0.7f);
        eyes.AddComponent<GameCamera>();
    }

    static void Part(GameObject ship, string name, Vector3 at, Vector3 size)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.layer = 10;
        part.transform.SetParent(ship.transform, false);
        part.transform.localPosition = at;
        part.transform.localScale = size;
        part.GetComponent<Renderer>().sharedMaterial = Material("Custom/Piece", new Color(0.4f, 0.3f, 0.2f), Color.black);
    }
}
