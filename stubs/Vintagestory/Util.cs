// Stand-in for the game's language lookup: a "domain:key" code read from the mod's lang/en.json.
using System.Text.Json.Nodes;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util;

public static class Lang
{
    /// <summary>Set by the stand-in's loading.</summary>
    public static string ModFolder;

    public static string Get(string code)
    {
        var key = new AssetLocation(code);
        var texts = JsonNode.Parse(File.ReadAllText(new AssetLocation(key.Domain, "lang/en.json").FileIn(ModFolder)));
        return (string)texts![key.Path] ?? code;
    }
}
