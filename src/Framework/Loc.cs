using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace StarlightMagic.Framework;

/// <summary>
/// 翻訳。プラグインのフォルダの Translations/English.json から読む。
/// </summary>
public static class Loc
{
    private static Dictionary<string, string> _texts = new Dictionary<string, string>();

    public static void Load(string dir)
    {
        string path = Path.Combine(dir, "Translations", "English.json");
        if (!File.Exists(path))
        {
            Plugin.Warn("翻訳ファイルが見つからない: " + path);
            return;
        }

        _texts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        // Every text is handed to the game too, so the $ names of status effects and summons
        // read as words.
        foreach (KeyValuePair<string, string> entry in _texts)
        {
            Localization.instance.AddWord(entry.Key, entry.Value);
        }
    }

    /// <summary>キーの文に引数を埋めたもの。翻訳ファイルに無いキーはキーのまま返す。</summary>
    public static string T(string key, params object[] args)
    {
        if (!_texts.TryGetValue(key, out string text))
        {
            return key;
        }

        return args.Length > 0 ? string.Format(text, args) : text;
    }

    /// <summary>設定の説明文。</summary>
    public static string Cfg(string key, params object[] args)
    {
        return T(key, args);
    }
}
