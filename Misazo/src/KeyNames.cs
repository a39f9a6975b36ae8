/*
 * Maps Windows virtual-key codes to name strings and samples the live state of modifier keys.
 * FromVk resolves a code through a fixed order of ranges and lookup tables. ModOf maps one of
 * those names back to a modifier kind through ComboMods. HeldMods and WinHeld poll
 * GetAsyncKeyState in user32, so their answers hold only for the moment of the call. All tables
 * are static and never written after type initialization.
 */
namespace Misazo;

using System.Linq;
using System.Runtime.InteropServices;

/// <summary>Virtual-key codes → the logger's canonical key names: letters/digits as-is, numpad keys as 'Num0'…'Num+',
/// function keys 'f1'…'f24', navigation keys in their display spelling ('Ins', 'PgUp', …), other keys lowercase,
/// unknown codes 'VK' + code.</summary>
public static class KeyNames
{
    /// <summary>
    /// Raw names for keys that have no range rule; FromVk passes each hit through Nav, so only
    /// names absent from Nav are returned as written here.
    /// </summary>
    private static readonly Dictionary<int, string> Special = new()
    {
        [0x08] = "backspace", [0x09] = "tab", [0x0D] = "enter", [0x11] = "ctrl", [0x12] = "alt", [0x13] = "pause",
        [0x14] = "caps_lock", [0x1B] = "esc", [0x20] = "space", [0x21] = "page_up", [0x22] = "page_down", [0x23] = "end",
        [0x24] = "home", [0x25] = "left", [0x26] = "up", [0x27] = "right", [0x28] = "down", [0x2C] = "print_screen",
        [0x2D] = "insert", [0x2E] = "delete", [0x5B] = "cmd", [0x5C] = "cmd_r", [0x5D] = "menu", [0x90] = "num_lock",
        [0x91] = "scroll_lock", [0xA0] = "shift", [0xA1] = "shift_r", [0xA2] = "ctrl_l", [0xA3] = "ctrl_r", [0xA4] = "alt_l",
        [0xA5] = "alt_gr", [0xAD] = "media_volume_mute", [0xAE] = "media_volume_down", [0xAF] = "media_volume_up",
        [0xB0] = "media_next", [0xB1] = "media_previous", [0xB2] = "media_stop", [0xB3] = "media_play_pause",
    };

    /// <summary>display spellings for combo-key matching — 'Ins'/'PgUp'/….</summary>
    private static readonly Dictionary<string, string> Nav = new()
    {
        ["space"] = "Space", ["insert"] = "Ins", ["home"] = "Home", ["page_up"] = "PgUp", ["delete"] = "Del", ["end"] = "End", ["page_down"] = "PgDn",
    };
    /// <summary>
    /// Numpad operator codes; 0x6C has no entry and falls through to the "VK" fallback.
    /// </summary>
    private static readonly Dictionary<int, string> NumpadOps = new() { [0x6A] = "Num*", [0x6B] = "Num+", [0x6D] = "Num-", [0x6E] = "Num.", [0x6F] = "Num/" };
    /// <summary>
    /// Punctuation keys map to the unshifted character they print.
    /// </summary>
    private static readonly Dictionary<int, string> Oem = new()
    {
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/", [0xC0] = "`",
        [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    public static string FromVk(int vk)
    {
        // Numpad digits are tested before the letter and digit ranges, e.g. 0x63 gives "Num3".
        if (vk is >= 0x60 and <= 0x69) return "Num" + (vk - 0x60);            // numpad digit
        if (NumpadOps.TryGetValue(vk, out var p)) return p;                   // numpad operator
        if (vk is >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39) return ((char)vk).ToString();  // A-Z / 0-9
        // Two-stage lookup: 0x21 becomes "page_up" and then "PgUp", while 0x08 stays "backspace"
        // because Nav has no entry for it.
        if (Special.TryGetValue(vk, out var s)) return Nav.TryGetValue(s, out var nav) ? nav : s;
        // Offset 0x6F makes 0x70 give "f1" and 0x87 give "f24".
        if (vk is >= 0x70 and <= 0x87) return "f" + (vk - 0x6F);              // f1-f24
        if (Oem.TryGetValue(vk, out var o)) return o;
        // Any code no rule covers, such as the generic shift code 0x10, gives "VK16".
        return "VK" + vk;
    }

    // ── combo modifiers ──
    /// <summary>(modifier kind, key names, vk) in priority order.</summary>
    public static readonly (string Kind, string[] Names, int Vk)[] ComboMods =
    {
        ("Ctrl", new[] { "ctrl", "ctrl_l", "ctrl_r" }, 0x11), ("Alt", new[] { "alt", "alt_l", "alt_r", "alt_gr" }, 0x12),
        ("Shift", new[] { "shift", "shift_l", "shift_r" }, 0x10), ("Tab", new[] { "tab" }, 0x09), ("Caps", new[] { "caps_lock" }, 0x14),
    };

    /// <summary>canonical modifier key name (case-insensitive) → kind, or null.</summary>
    public static string? ModOf(string? n)
    {
        // Null becomes an empty string, which matches no entry and returns null; lowercasing lets
        // "Ctrl_R" resolve to "Ctrl".
        string low = (n ?? "").ToLowerInvariant();
        foreach (var (kind, names, _) in ComboMods)
            if (names.Contains(low)) return kind;
        return null;
    }

    /// <summary>ALL held modifier kinds, priority order Ctrl→Alt→Shift→Tab→Caps.</summary>
    public static List<string> HeldMods()
    {
        var held = new List<string>();
        // Uses only the vk column of each entry; the result keeps ComboMods order, so Ctrl always
        // comes before Alt.
        foreach (var (kind, _, vk) in ComboMods)
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) held.Add(kind);
        return held;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
    /// <summary>
    /// True if either the left (0x5B) or the right (0x5C) Windows key is down; these are the same
    /// codes that FromVk names "cmd" and "cmd_r".
    /// </summary>
    public static bool WinHeld() => (GetAsyncKeyState(0x5B) & 0x8000) != 0 || (GetAsyncKeyState(0x5C) & 0x8000) != 0;
}
