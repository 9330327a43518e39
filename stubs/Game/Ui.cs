// Stand-in for the game's screens and camera: Console (F5, commands, the devcommands gate),
// Chat, TextInput, Menu, InventoryGui, Minimap, StoreGui, Hud, MessageHud, GameCamera and the
// game's localisation of $ names. Whatever they show is printed.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;
    internal static bool Visible;
    internal static bool Cheats;

    public static bool IsVisible() => Visible;

    public void Print(string text) => Host.Output.Print("[Console] " + text);

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) Visible = !Visible;
    }

    /// <summary>Runs a typed line: devcommands turns cheats on and off; cheat commands need it.</summary>
    public void TryRunCommand(string text)
    {
        Print("> " + text);
        string[] parts = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (parts[0] == "devcommands")
        {
            Cheats = !Cheats;
            Print("Dev commands: " + Cheats);
            return;
        }
        if (!CommandManager.Instance.Commands.TryGetValue(parts[0], out ConsoleCommand cmd))
        {
            Print("Unknown command " + parts[0]);
            return;
        }
        if (cmd.IsCheat && !Cheats)
        {
            Print("Cheats are not enabled: type devcommands first");
            return;
        }
        cmd.Run(parts.Skip(1).ToArray());
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    internal bool Focus;
    public bool HasFocus() => Focus;
}

public static class TextInput
{
    internal static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Menu
{
    internal static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class InventoryGui
{
    internal static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Minimap
{
    internal static bool Open;
    public static bool IsOpen() => Open;
}

public static class StoreGui
{
    internal static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public void EitrBarEmptyFlash() => Host.Output.Print("[Hud] eitr bar flashes empty");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text) => Host.Output.Print($"[Message {type}] {Localization.instance.Localize(text)}");
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    /// <summary>Nothing is drawn, so a shake changes nothing.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
    }

    // The camera sits at the local player's eyes.
    private void Update()
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.m_eye.position;
    }
}

public sealed class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => _words[key] = value;

    /// <summary>Replaces each $word that it knows.</summary>
    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_.]+)", m => _words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}
