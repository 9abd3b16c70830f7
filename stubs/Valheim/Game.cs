// Stand-in for the game's characters, ship, camera, health bars and console: plain versions of the members
// Below the Keel calls, doing what the game does with them.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Characters enter the list as they wake; the game leaves destroyed ones in it.
    static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;
    void Awake() => s_characters.Add(this);
}

public sealed class Player : Character
{
    public static Player m_localPlayer;
    public Vector3 GetHeadPoint() => transform.position + transform.up * 1.7f;
}

public sealed class Ship : MonoBehaviour
{
    // The ship the local player stands aboard.
    public static Ship GetLocalShip() => Player.m_localPlayer != null ? Player.m_localPlayer.GetComponentInParent<Ship>() : null;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
}

public sealed class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot, m_baseHud, m_baseHudBoss, m_baseHudPlayer, m_baseHudMount;
    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public sealed class HudData
    {
        public GameObject m_gui;
    }

    void Awake() => instance = this;

    // A health bar, copied from the template, for each listed character but the local player.
    void Update()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == Player.m_localPlayer || m_huds.ContainsKey(c)) continue;
            GameObject gui = Instantiate(m_baseHud, m_hudRoot.transform);
            gui.SetActive(true);
            m_huds[c] = new HudData { m_gui = gui };
        }
    }
}

public sealed class Terminal : MonoBehaviour
{
    static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context) { Args = line.Split(' '); Context = context; }
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    public sealed class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal readonly ConsoleEvent action;
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    // Runs a typed line through the command its first word names; other lines do nothing.
    public void TryRunCommand(string text)
    {
        string[] words = text.Trim().Split(' ');
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand c))
            c.action(new ConsoleEventArgs(text.Trim(), this));
    }
}
