using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using StarlightMagic.Framework;
using UnityEngine;
using Xunit;

namespace StarlightMagic.Tests;

/// <summary>Starts the world once per run, as the game loads the plug-in once, over a cfg with one leftover entry.</summary>
public sealed class WorldFixture
{
    public WorldFixture()
    {
        Output.Echo = false;
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Play.ConfigPath, "[Retired]\nOldSetting = 1\n");
        World.Start();
    }
}

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<WorldFixture>
{
}

internal static class Play
{
    internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", "starlightmagic.cfg");

    /// <summary>A new character, alone, with these spells read once and put in slots H, J, K and L, and full eitr.</summary>
    internal static Player Fresh(params string[] slots)
    {
        foreach (Character c in Character.GetAllCharacters().Where(c => c is not Player))
        {
            Object.Destroy(c.gameObject);
        }
        Player player = World.SpawnPlayer(new Dictionary<string, string>());
        // Lets the last test's cooldowns and visuals run out.
        World.Wait(1.5f);
        Cheats(true);
        for (int i = 0; i < slots.Length; i++)
        {
            World.Type("starlight_read " + slots[i]);
            SpellLoadout.Set(i, SpellRegistry.Find(slots[i]));
        }
        player.SetEitr(player.GetMaxEitr());
        return player;
    }

    internal static void Cheats(bool on)
    {
        if (global::Console.Cheats != on)
        {
            World.Type("devcommands");
        }
    }

    internal static Character Enemy(string prefab, Vector3 position) => World.Spawn(prefab, position).GetComponent<Character>();

    internal static int Mark() => Output.Lines.Count;

    internal static List<string> Since(int mark) => Output.Lines.Skip(mark).ToList();

    internal static List<GameObject> Scene(string name) =>
        Engine.Objects.Where(go => go.InScene && go.activeInHierarchy && go.name == name).ToList();

    internal static void Near(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 3);
        Assert.Equal(expected.g, actual.g, 3);
        Assert.Equal(expected.b, actual.b, 3);
        Assert.Equal(expected.a, actual.a, 3);
    }
}
