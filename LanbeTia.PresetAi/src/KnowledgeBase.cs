/*
 * Builds lookup tables from two fixed catalogs, one of games and one of graphics cards, and
 * answers lookups by executable file name or by a free-text alias. The static constructor fills
 * three case-insensitive dictionaries once, and every later call only reads them. Game lookups use
 * either the executable table or the alias table. The alias table also holds each game's display
 * name and its executable name without the extension. Card lookups match a card's name or any of
 * its aliases, and one fixed card serves as the default.
 */
using System;
using System.Collections.Generic;

namespace LanbeTia.PresetAi;

/// <summary>
/// Curated catalog of well-known PC games and graphics cards used by the
/// preset advisor. Each game carries a rough performance cost (1-5) and
/// each graphics card a relative performance score.
/// </summary>
public readonly record struct GameEntry(
    string Name,
    string Exe,
    string[] Aliases,
    int Cost,
    bool HudHeavy,
    bool Competitive,
    bool AntiCheat,
    bool OnlineOnlyAntiCheat = false);

/// <summary>
/// Score is relative, and higher means faster: the table runs from 10 for the GTX 1050 Ti to 88 for
/// the RTX 4090. Vendor holds "nv", "amd" or "intel", and Series holds a family tag such as "rtx30"
/// or "rx7000". Both are plain strings, so a caller filtering on them must use exactly these
/// spellings.
/// </summary>
public readonly record struct GpuEntry(string Name, string[] Aliases, int Score, string Vendor, string Series);

/// <summary>
/// All state is static and is built once before first use. A key that is not in the tables yields
/// null rather than a nearest match.
/// </summary>
public static class KnowledgeBase
{
    /// <summary>
    /// Keyed by the lowercased executable file name with its extension, for example
    /// "cyberpunk2077.exe" for Cyberpunk 2077.
    /// </summary>
    private static readonly Dictionary<string, GameEntry> GameByExe;
    /// <summary>
    /// Several keys point at the same game: its lowercased display name, every alias, and its
    /// executable name without ".exe".
    /// </summary>
    private static readonly Dictionary<string, GameEntry> GameByAlias;
    /// <summary>
    /// Keyed by the lowercased card name and each alias, so "rtx 4090" and "4090" both reach the
    /// RTX 4090 entry.
    /// </summary>
    private static readonly Dictionary<string, GpuEntry> GpuByAlias;

    /// <summary>
    /// The constructor writes keys with the indexer, so a key shared by two games resolves to the
    /// one listed later here. The positional flags are HudHeavy, Competitive, AntiCheat, then the
    /// optional OnlineOnlyAntiCheat, which only Elden Ring sets. Repeated aliases inside one entry,
    /// such as "fh5" twice for Forza Horizon 5, just rewrite the same key with the same game.
    /// </summary>
    public static readonly GameEntry[] Games =
    {
        // Recent AAA
        new("Cyberpunk 2077",               "Cyberpunk2077.exe", new[]{"cp77","cyberpunk 2077","2077","cyberpunk","cp2077"},          5,true,false,false),
        new("Alan Wake 2",                  "AlanWake2.exe",     new[]{"aw2","alan wake 2","alan wake"},                              5,false,false,false),
        new("Black Myth: Wukong",           "b1-Win64-Shipping.exe", new[]{"black myth wukong","bmw","wukong","black myth"},              5,true,false,false),
        new("Starfield",                    "Starfield.exe",     new[]{"starfield"},                                                   5,true,false,false),
        new("Hogwarts Legacy",              "HogwartsLegacy.exe",new[]{"hogwarts"},                                                    4,true,false,false),
        new("Red Dead Redemption 2",        "RDR2.exe",          new[]{"red dead 2","red dead redemption","rdr2","red dead"},         4,true,false,false),
        new("The Witcher 3",                "witcher3.exe",      new[]{"the witcher 3","witcher 3 next gen","witcher 3","witcher"},   3,true,false,false),
        new("Elden Ring",                   "eldenring.exe",     new[]{"elden ring","elden"},                                          3,true,false,true,true),
        new("Baldur's Gate 3",              "bg3.exe",           new[]{"baldurs gate 3","baldurs gate","baldur's gate","bg3","baldurs gate"},4,true,false,false),
        new("Microsoft Flight Simulator 2024","FlightSimulator2024.exe",new[]{"msfs 2024","flight simulator","flight sim 2024","msfs","flight sim"},5,true,false,false),
        new("Forza Horizon 5",              "ForzaHorizon5.exe", new[]{"fh5","forza 5","forza horizon","forza","fh5"},               3,true,false,false),
        new("God of War Ragnarok",          "GoWR.exe",          new[]{"gow ragnarok","god of war ragnarok","ragnarok","god of war","gow"},4,false,false,false),
        new("Horizon Forbidden West",       "HorizonForbiddenWest.exe",new[]{"horizon","hfw"},                                         4,false,false,false),
        new("Ghost of Tsushima",            "GhostOfTsushima.exe",new[]{"got","ghost of tsushima","tsushima"},                        3,false,false,false),
        new("Spider-Man 2",                 "Spider-Man2.exe",   new[]{"spider-man 2","spiderman 2","spidey","spiderman","spider-man"},4,false,false,false),
        // Newer / indie heavyweights
        new("Stalker 2",                    "Stalker2-Win64-Shipping.exe",new[]{"stalker 2","stalker"},                               5,true,false,false),
        new("Indiana Jones and the Great Circle","TheGreatCircle.exe",new[]{"indy","indiana jones great circle","indiana jones","great circle"},5,false,false,false),
        new("Monster Hunter Wilds",         "MonsterHunterWilds.exe",new[]{"wilds","mhwilds","mh wilds","monster hunter"},          5,true,false,false),
        new("Final Fantasy XVI",            "ffxvi.exe",         new[]{"ff 16","final fantasy 16","final fantasy xvi","ff16","ffxvi"},4,true,false,false),
        new("Kingdom Come Deliverance II",  "KingdomCome.exe",   new[]{"kcd 2","kingdom come 2","kingdom come deliverance 2","kcd2","kingdom come"},4,true,false,false),
        new("Assassin's Creed Shadows",     "ACShadows.exe",     new[]{"ac shadows","assassins creed shadows","ac shadows","assassins creed"},5,true,false,false),
        new("Dragon's Dogma 2",             "DD2.exe",           new[]{"dd2","dragons dogma 2","dragons dogma"},                      5,true,false,false),
        new("Palworld",                     "Palworld-Win64-Shipping.exe",new[]{"palworld"},                                           3,true,false,false),
        // Popular / casual / sim
        new("Minecraft",                    "javaw.exe",         new[]{"minecraft","mc"},                                              1,false,false,false),
        new("Terraria",                     "Terraria.exe",      new[]{"terraria"},                                                    1,true,false,false),
        new("Stardew Valley",               "Stardew Valley.exe",new[]{"stardew valley","sdv","stardew"},                              1,true,false,false),
        new("Hollow Knight",                "hollow_knight.exe", new[]{"hk","hollow knight"},                                           1,false,false,false),
        new("Hades II",                     "Hades2.exe",        new[]{"hades 2","hades"},                                             1,true,false,false),
        new("Civilization VI",              "CivilizationVI.exe",new[]{"civ 6","civilization"},                                         2,true,false,false),
        new("Cities: Skylines II",          "Cities2.exe",       new[]{"cities 2","skylines 2","cities skylines 2","cities skylines","cs2 city"},5,true,false,false),
        new("Satisfactory",                 "FactoryGame-Win64-Shipping.exe",new[]{"satisfactory 1.0","satisfactory"},                3,true,false,false),
        new("No Man's Sky",                 "NMS.exe",           new[]{"no man's sky","no mans sky","nms"},                             3,true,false,false),
        new("Skyrim Special Edition",       "SkyrimSE.exe",      new[]{"skyrim se","skyrim special edition","skyrim"},                  2,true,false,false),
        new("Fallout 4",                    "Fallout4.exe",      new[]{"fallout 4","fallout"},                                         2,true,false,false),
        new("GTA V",                        "GTA5.exe",          new[]{"gta5","gta online","gta 5","gta v","gta"},                       2,true,false,false),
        new("Death Stranding",              "ds.exe",            new[]{"death stranding directors cut","ds dc","death stranding"},        3,false,false,false),
        new("Resident Evil 4",              "re4.exe",           new[]{"re 4","re4 remake","resident evil 4 remake","re4","resident evil"},3,false,false,false),
        new("Lies of P",                    "LOP-Win64-Shipping.exe",new[]{"lop","lies of p"},                                         3,false,false,false),
        new("Sekiro",                       "sekiro.exe",        new[]{"sekiro"},                                                      2,false,false,false),
        new("Diablo IV",                    "Diablo IV.exe",     new[]{"d4","diablo iv","diablo 4","diablo"},                           3,true,false,false),
        new("Path of Exile 2",              "PathOfExile.exe",   new[]{"poe 2","poe","poe2","path of exile"},                           3,true,false,false),
        new("World of Warcraft",            "Wow.exe",           new[]{"world of warcraft","wow classic","wow","warcraft"},              2,true,false,false),
        new("Genshin Impact",               "GenshinImpact.exe", new[]{"genshin impact","genshin"},                                     2,true,false,true),
        new("Honkai: Star Rail",            "StarRail.exe",      new[]{"honkai star rail","star rail","hsr"},                           2,true,false,true),
        new("Zenless Zone Zero",            "ZenlessZoneZero.exe",new[]{"zzz","zenless"},                                              2,true,false,true),
        new("Warframe",                     "Warframe.x64.exe",  new[]{"warframe"},                                                    2,true,false,true),
        // Competitive / battle royale staples
        new("Destiny 2",                    "destiny2.exe",      new[]{"destiny"},                                                     3,true,true,true),
        new("Counter-Strike 2",             "cs2.exe",           new[]{"counterstrike","counter-strike 2","counter strike","cs2","csgo"},2,true,true,true),
        new("VALORANT",                     "VALORANT-Win64-Shipping.exe",new[]{"valorant","val"},                                    1,true,true,true),
        new("Fortnite",                     "FortniteClient-Win64-Shipping.exe",new[]{"fortnite"},                                    3,true,true,true),
        new("Apex Legends",                 "r5apex.exe",        new[]{"apex legends","apex"},                                         2,true,true,true),
        new("Overwatch 2",                  "Overwatch.exe",     new[]{"ow","overwatch","ow2"},                                        2,true,true,true),
        new("Call of Duty",                 "cod.exe",           new[]{"cod","warzone","call of duty"},                                4,true,true,true),
        new("Rainbow Six Siege",            "RainbowSix.exe",    new[]{"r6s","rainbow 6","r6","siege","rainbow six"},                  2,true,true,true),
        new("PUBG",                         "TslGame.exe",       new[]{"pubg"},                                                        3,true,true,true),
        new("Marvel Rivals",                "Marvel-Win64-Shipping.exe",new[]{"marvel","marvel rivals","rivals"},                     3,true,true,true),
        new("The Finals",                   "Discovery.exe",     new[]{"the finals","finals"},                                         3,true,true,true),
        new("League of Legends",            "League of Legends.exe",new[]{"league","lol"},                                             1,true,true,true),
        new("Rocket League",                "RocketLeague.exe",  new[]{"rocket league"},                                               1,true,true,false),
        new("Escape from Tarkov",           "EscapeFromTarkov.exe",new[]{"escape from tarkov","tarkov","eft"},                         4,true,true,true),
        new("Battlefield 6",                "bf6.exe",           new[]{"battlefield 6","battlefield","bf6"},                           4,true,true,true),
        new("Hunt: Showdown 1896",          "HuntGame.exe",      new[]{"hunt showdown","hunt"},                                        4,true,true,true),
        new("Roblox",                       "RobloxPlayerBeta.exe",new[]{"roblox"},                                                    1,true,false,true),
    };

    /// <summary>
    /// Aliases match only as whole strings. So "1050" reaches the GTX 1050 Ti and "1660" the 1660
    /// Super. "3060" and "3060 ti" stay separate because they are different keys. A key shared by
    /// two cards resolves to the later card in this list.
    /// </summary>
    public static readonly GpuEntry[] Gpus =
    {
        // NVIDIA GTX
        new("GTX 1050 Ti",     new[]{"1050 ti","1050ti","1050"},               10,"nv","gtx"),
        new("GTX 1060",        new[]{"1060"},                                 14,"nv","gtx"),
        new("GTX 1070",        new[]{"1070"},                                 18,"nv","gtx"),
        new("GTX 1080 Ti",     new[]{"1080 ti","1080ti"},                     26,"nv","gtx"),
        new("GTX 1650",        new[]{"1650"},                                 13,"nv","gtx"),
        new("GTX 1660 Super",  new[]{"1660 super","1660"},                    18,"nv","gtx"),
        // NVIDIA RTX 20
        new("RTX 2060",        new[]{"2060"},                                 22,"nv","rtx20"),
        new("RTX 2070 Super",  new[]{"2070 super","2070"},                    27,"nv","rtx20"),
        new("RTX 2080 Ti",     new[]{"2080 ti"},                              35,"nv","rtx20"),
        // NVIDIA RTX 30
        new("RTX 3050",        new[]{"3050"},                                 18,"nv","rtx30"),
        new("RTX 3060",        new[]{"3060","3060 12gb","rtx3060"},           27,"nv","rtx30"),
        new("RTX 3060 Ti",     new[]{"3060 ti"},                              33,"nv","rtx30"),
        new("RTX 3070",        new[]{"3070"},                                 37,"nv","rtx30"),
        new("RTX 3080",        new[]{"3080"},                                 47,"nv","rtx30"),
        new("RTX 3090",        new[]{"3090"},                                 52,"nv","rtx30"),
        // NVIDIA RTX 40
        new("RTX 4060",        new[]{"4060"},                                 32,"nv","rtx40"),
        new("RTX 4060 Ti",     new[]{"4060 ti"},                              38,"nv","rtx40"),
        new("RTX 4070",        new[]{"4070"},                                 48,"nv","rtx40"),
        new("RTX 4070 Super",  new[]{"4070 super"},                          54,"nv","rtx40"),
        new("RTX 4080",        new[]{"4080"},                                 68,"nv","rtx40"),
        new("RTX 4090",        new[]{"4090"},                                 88,"nv","rtx40"),
        // AMD RX 6000
        new("RX 6600",         new[]{"6600","rx 6600"},                        27,"amd","rx6000"),
        new("RX 6700 XT",      new[]{"6700 xt","6700xt"},                     36,"amd","rx6000"),
        new("RX 6800 XT",      new[]{"6800 xt"},                              48,"amd","rx6000"),
        new("RX 6900 XT",      new[]{"6900 xt"},                              52,"amd","rx6000"),
        // AMD RX 7000
        new("RX 7600",         new[]{"7600","rx 7600"},                        30,"amd","rx7000"),
        new("RX 7700 XT",      new[]{"7700 xt"},                              42,"amd","rx7000"),
        new("RX 7800 XT",      new[]{"7800 xt"},                              52,"amd","rx7000"),
        new("RX 7900 XTX",     new[]{"7900 xtx","7900xtx"},                   75,"amd","rx7000"),
        // AMD RX 9000
        new("RX 9060 XT",      new[]{"9060 xt"},                              40,"amd","rx9000"),
        new("RX 9070",         new[]{"9070","rx 9070"},                       58,"amd","rx9000"),
        new("RX 9070 XT",      new[]{"9070 xt","9070xt"},                    65,"amd","rx9000"),
        // Intel Arc
        new("Arc A750",        new[]{"a750","arc a750"},                      27,"intel","arc"),
        new("Arc A770",        new[]{"a770","arc a770"},                      30,"intel","arc"),
        new("Arc B580",        new[]{"b580","arc b580"},                      34,"intel","arc"),
    };

    /// <summary>
    /// C# runs static field initializers before the static constructor body. Games and Gpus are
    /// therefore already filled when these loops read them.
    /// </summary>
    static KnowledgeBase()
    {
        // With the OrdinalIgnoreCase comparer, lookups ignore case whatever the caller passes.
        // Lowercasing the keys as well keeps the stored keys uniform.
        GameByExe = new Dictionary<string, GameEntry>(StringComparer.OrdinalIgnoreCase);
        GameByAlias = new Dictionary<string, GameEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in Games)
        {
            // The key is the bare file name as listed, with no path. Only a lookup by file name
            // alone can match it.
            GameByExe[NormalizeExe(g.Exe)] = g;
            // The display name is stored with its punctuation. "Baldur's Gate 3" matches directly,
            // while "baldurs gate 3" matches only through its alias.
            GameByAlias[g.Name.ToLowerInvariant()] = g;
            // Each alias overwrites any earlier key with the same text, including one from a
            // previous game.
            foreach (var a in g.Aliases)
                GameByAlias[a.ToLowerInvariant()] = g;
            // The last four characters are cut only when the name ends in ".exe", in any case. For
            // example, "Cyberpunk2077.exe" becomes "Cyberpunk2077", stored as "cyberpunk2077".
            // "Stardew Valley.exe" yields "stardew valley", which equals an existing alias and
            // just rewrites it with the same entry.
            var exeNoExt = g.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? g.Exe[..^4]
                : g.Exe;
            // For each game, keys are written in this order: name, aliases, then the executable
            // stem. A later game's keys can still replace any of them.
            GameByAlias[exeNoExt.ToLowerInvariant()] = g;
        }

        // Uses the same case-insensitive comparer as the game tables, so card lookups ignore case
        // too.
        GpuByAlias = new Dictionary<string, GpuEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in Gpus)
        {
            // Adds the lowercased name, for example "RTX 3060 Ti" becomes "rtx 3060 ti", so the
            // full printed name works as well as the short aliases.
            GpuByAlias[g.Name.ToLowerInvariant()] = g;
            foreach (var a in g.Aliases)
                GpuByAlias[a.ToLowerInvariant()] = g;
        }
    }

    /// <summary>
    /// Only lowercases the name. It does not trim it or strip a directory.
    /// </summary>
    private static string NormalizeExe(string exe) => exe.ToLowerInvariant();

    /// <summary>
    /// The argument is used unchanged, and only the comparer handles case. "CYBERPUNK2077.EXE"
    /// matches, but " Cyberpunk2077.exe" with a leading space, or a full path, does not. A null
    /// argument returns null without touching the dictionary.
    /// </summary>
    public static GameEntry? FindGame(string? exe)
        => exe != null && GameByExe.TryGetValue(exe, out var g) ? g : null;

    /// <summary>
    /// Matches the whole string after trimming, with no substring search. "rdr2" or "RDR2" finds
    /// Red Dead Redemption 2, but "cyberpunk 2077 pc" and "red  dead" with two spaces both miss.
    /// The argument must not be null because Trim is called on it directly.
    /// </summary>
    public static GameEntry? FindGameByAlias(string alias)
    {
        // Trimming removes surrounding whitespace, which the comparer would otherwise treat as
        // part of the key. Lowercasing mirrors how the keys were stored.
        alias = alias.Trim().ToLowerInvariant();
        return GameByAlias.TryGetValue(alias, out var g) ? g : null;
    }

    /// <summary>
    /// Follows the same rules as the game alias lookup. "RTX 4070 Super" hits the name key and
    /// "4070 super" hits the alias, but "4070super" without the space misses because no such key
    /// exists.
    /// </summary>
    public static GpuEntry? FindGpuByAlias(string alias)
    {
        // Trims and lowercases the same way as the game lookup. Inner spacing and punctuation must
        // still match a stored key exactly.
        alias = alias.Trim().ToLowerInvariant();
        return GpuByAlias.TryGetValue(alias, out var g) ? g : null;
    }

    /// <summary>
    /// Searches Gpus linearly on every access, comparing the Name with an exact, case-sensitive
    /// match. Today it finds the RTX 3060 entry, with a Score of 27. If no card had that exact
    /// name, Array.Find would return a default GpuEntry with a null Name and a Score of 0 instead
    /// of throwing.
    /// </summary>
    public static GpuEntry DefaultGpu => Array.Find(Gpus, g => g.Name == "RTX 3060");
}
