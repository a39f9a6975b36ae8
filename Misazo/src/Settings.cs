/*
 * Loads config.json into a JsonObject tree and keeps every member reading and writing that same
 * tree, so unknown keys survive a save. Load retries briefly on I/O errors, copies an unreadable
 * file aside, fills shallow defaults, runs one-time migrations, applies the Rules cooldown table
 * and returns an instance. Typed properties convert values with Num and Bool and fall back to
 * defaults. SyncDict and CdLearnBook are live views that write straight into Raw. SaveFile writes
 * the tree back through a temporary file.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Misazo;

/// <summary>
/// config.json settings held as a JsonNode tree, so keys this class doesn't know survive a save.
/// </summary>
public sealed class Settings
{
    public JsonObject Raw = new();   // full mirror of config.json
    public string Path = "";
    /// <summary>
    /// Set by Load when the file could not be read or parsed, holding the exception message;
    /// BadCopy is the path of the timestamped backup, or null if none was made.
    /// </summary>
    public string? LoadError;
    public string? BadCopy;

    /// <summary>
    /// Compact output with relaxed escaping, so non-ASCII text such as Korean names is written
    /// as-is rather than as escape sequences.
    /// </summary>
    static readonly JsonSerializerOptions WriteOpt = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static Settings Load(string path)
    {
        var s = new Settings { Path = path };
        // Up to five attempts. An IOException on attempts 0 to 3 sleeps 150 ms and retries,
        // waiting 600 ms at most; on the fifth attempt the filter fails, so it falls through to
        // the general handler.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                var node = JsonNode.Parse(File.ReadAllText(path));
                // A root that is neither array nor object leaves Raw as an empty object without
                // setting LoadError.
                if (node is JsonArray ja)                    // old format: skill array → wrap
                    s.Raw = new JsonObject { ["skills"] = ja.DeepClone() };
                else if (node is JsonObject jo)
                    s.Raw = jo;
                break;
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            { break; }
            catch (IOException) when (i < 4)                 // torn write
            { Thread.Sleep(150); continue; }
            catch (Exception e)
            {
                s.LoadError = e.Message;
                try
                {
                    if (File.Exists(path))
                    {
                        string bad = $"{path}.{DateTime.Now:yyyyMMdd_HHmmss}.bad";
                        File.Copy(path, bad, true);
                        s.BadCopy = bad;
                    }
                }
                catch { }
                // Clearing Path makes SaveFile a no-op, so the unreadable original is never
                // overwritten when no copy of it exists.
                if (s.BadCopy == null) s.Path = "";   // can't back up → memory-only, don't risk blank write
                break;
            }
        }
        // defaults for missing keys — shallow only
        var defaults = new JsonObject
        {
            ["size"] = 60, ["alpha"] = 0.95, ["game_only"] = true,
            ["game_exe"] = new JsonArray("msw.exe"),
            ["show_status"] = true,
        };
        foreach (var kv in defaults)
            if (!s.Raw.ContainsKey(kv.Key)) s.Raw[kv.Key] = kv.Value!.DeepClone();
        // Runs once: writing panel_dflt marks the migration as done, and panel_read is forced to
        // true even if it was already set.
        if (!s.Raw.ContainsKey("panel_dflt"))
        { s.Raw["panel_read"] = true; s.Raw["panel_dflt"] = 1; }
        // The sig_fix1 marker makes this cleanup run once, dropping sigs2 at the top level and
        // inside every by_job entry.
        if (!s.Raw.ContainsKey("sig_fix1"))
        {
            s.Raw.Remove("sigs2");
            if (s.Raw["by_job"] is JsonObject bjf)
                foreach (var kv in bjf)
                    (kv.Value as JsonObject)?.Remove("sigs2");
            s.Raw["sig_fix1"] = 1;
        }

        var rules = new Rules(s.Job);
        s.Raw["job"] = rules.Job;
        // The job's default skill list is deep-cloned because a JsonNode can have only one parent;
        // with no such list, skills start empty.
        if (s.Raw["skills"] is not JsonArray)
            s.Raw["skills"] = (Rules.Root["jobs"]?[rules.Job]?["default"] as JsonArray)?.DeepClone() ?? new JsonArray();
        // 버전이 6이 아니면 좌표 캐시·단위 폐기
        if (Num(s.Raw["ver"], -1) != 6)
        {
            s.Raw["region"] = null;
            s.Raw["unit"] = null;
            s.Raw["ver"] = 6;
        }
        // per-skill: the rules table's cd overrides the saved cd
        foreach (var so in s.Raw["skills"]!.AsArray().OfType<JsonObject>())
        {
            string nm = so["n"]?.GetValue<string>() ?? "";
            foreach (var (n, cd) in rules.Db)
                if (n == nm) so["cd"] = cd;
            Rules.FixGlyph(rules.Job, so);
            var hk = so["hk"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(hk) && hk.Any(ch => ch > 127)) so["hk"] = "";  // 비ASCII: 등록 실패뿐 → 무효화
        }
        return s;
    }

    /// <summary>Writes Raw to a temp file, then moves it over config.json.</summary>
    public void SaveFile()
    {
        // An empty Path means the settings live in memory only.
        if (Path == "") return;
        string s = Raw.ToJsonString(WriteOpt);
        string tmp = Path + ".tmp";
        // Writing the full text first means config.json is only replaced by a complete file; I/O
        // exceptions reach the caller.
        File.WriteAllText(tmp, s);
        File.Move(tmp, Path, true);
    }

    public static double Num(JsonNode? n, double def = 0)
    {
        // Parses the node's JSON text, so a JSON string like "5" keeps its quotes and returns def,
        // as do booleans; 0.95 parses as 0.95.
        if (n is not JsonValue v
            || !double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return def;
        return d;
    }

    // ── typed accessors ──
    T Get<T>(string k, T def)
    {
        var n = Raw[k];
        if (n == null) return def;
        try
        {
            // Numbers go through Num, so an int setting stored as 60.7 reads as 60. A type
            // mismatch in GetValue is caught and gives def.
            if (typeof(T) == typeof(double)) return (T)(object)Num(n, (double)(object)def!);
            if (typeof(T) == typeof(int)) return (T)(object)(int)Num(n, (int)(object)def!);
            return n.GetValue<T>();
        }
        catch { return def; }
    }

    // Python truthiness for JSON values: null/0/""/[]/{} → false; booleans as-is.
    public static bool Bool(JsonObject o, string k, bool def)
    {
        // A missing key gives def, while a key present with JSON null gives false.
        if (!o.ContainsKey(k)) return def;
        var n = o[k];
        if (n == null) return false;
        if (n is JsonValue jv)
        {
            if (jv.TryGetValue<bool>(out var bv)) return bv;
            // Any non-empty string is true, including "false".
            if (jv.TryGetValue<string>(out var sv)) return sv != "";
            return Num(jv) != 0;
        }
        if (n is JsonArray ja) return ja.Count > 0;
        if (n is JsonObject jo) return jo.Count > 0;
        return true;
    }

    public string Job => Get("job", "전사");
    public bool Tentative => Get("tentative", Rules.Tentative);
    public bool ResyncOcr => Get("resync_ocr", true);
    public bool GameOnly => Get("game_only", true);
    public double ScanMs => Get("scan_ms", 25.0);
    public double ManaMan => Get("mana_man", 0.0);
    public int Yong => Get("yong", 0);
    public double PartyManaMan => Get("party_mana_man", 0.0);
    // null = 미설정
    public double? CheomCd
    {
        // A missing key and a stored JSON null both read as unset.
        get { var n = Raw["cheom_cd"]; return n == null ? null : Num(n); }
        set => Raw["cheom_cd"] = value;
    }

    /// <summary>
    /// Names are lower-cased for comparison; a missing or non-array value falls back to the single
    /// default executable.
    /// </summary>
    public List<string> GameExe =>
        Raw["game_exe"] is JsonArray ga
            ? [.. ga.Select(x => x!.GetValue<string>().ToLowerInvariant())]
            : ["msw.exe"];
    public int[]? Region
    {
        get
        {
            var n = Raw["region"] as JsonArray;
            // Only an array of exactly four entries counts as a region; anything else reads as
            // null.
            return n is { Count: 4 } ? n.Select(x => (int)Num(x!)).ToArray() : null;
        }
        set => Raw["region"] = value is null ? null : new JsonArray(value.Select(v => (JsonNode?)v).ToArray());
    }

    /// <summary>
    /// Returns fresh SkillCfg copies; changing them does not touch Raw.
    /// </summary>
    public List<SkillCfg> Skills => [.. Raw["skills"]!.AsArray().OfType<JsonObject>().Select(o => new SkillCfg
    {
        N = o["n"]?.GetValue<string>() ?? "",
        Cd = Num(o["cd"]),
        Hk = o["hk"]?.GetValue<string>(),
    })];

    /// <summary>개별 스킬 쿨 보정 (스킬 이름 → 쿨)</summary>
    public Dictionary<string, double> CdFix
    {
        get => Raw["cd_fix"] is JsonObject o
            ? o.ToDictionary(kv => kv.Key, kv => Num(kv.Value!))
            : [];
        // Replaces the whole cd_fix object rather than merging into it.
        set => Raw["cd_fix"] = new JsonObject(value.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value)));
    }

    /// <summary>
    /// Creating the view adds an empty sigs2 object to Raw if one is missing, so even reading it
    /// changes the saved file.
    /// </summary>
    public SyncDict Sigs2 => new(Raw, "sigs2");

    /// <summary>좌표 템플릿 [(id, rect)]</summary>
    public List<(int Id, string Rect)> GyeokTpl
    {
        // Entries that are not two-element arrays are skipped.
        get => Raw["gyeok_tpl"] is JsonArray a
            ? [.. a.OfType<JsonArray>().Where(x => x.Count == 2).Select(x => ((int)Num(x[0]!), x[1]!.GetValue<string>()))]
            : [];
        set => Raw["gyeok_tpl"] = new JsonArray(value.Select(v => (JsonNode?)new JsonArray(v.Id, v.Rect)).ToArray());
    }

    public CdLearnBook CdLearn => new(Raw);
}

/// <summary>Raw JsonObject 위의 Dictionary 뷰 —
/// 읽기는 문자열 값만 열거, 쓰기는 원소별로 트리에 직접 기록.</summary>
public sealed class SyncDict : IEnumerable<KeyValuePair<string, string>>
{
    readonly JsonObject _o;
    public SyncDict(JsonObject raw, string key)
    {
        // Creates the object in raw when it is missing or of another type, so later writes land in
        // the settings tree.
        if (raw[key] is not JsonObject o) raw[key] = o = new JsonObject();
        _o = o;
    }
    public string this[string k]
    {
        // The key must exist and hold a string.
        get => _o[k]!.GetValue<string>();
        set => _o[k] = value;
    }
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        => _o.Where(kv => kv.Value is JsonValue v && v.TryGetValue<string>(out _)).Select(kv => KeyValuePair.Create(kv.Key, kv.Value!.GetValue<string>())).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>학습 책: 각 값 = {cd, lo, hi, n}</summary>
public sealed class CdLearnBook
{
    readonly JsonObject _o;
    public CdLearnBook(JsonObject raw)
    {
        if (raw["cd_learn"] is not JsonObject o) raw["cd_learn"] = o = new JsonObject();
        _o = o;
    }
    public bool TryGetValue(string k, out CdLearnEntry e)
    {
        e = new();
        // A missing or non-object entry reports false; inside an entry, missing fields read as 0.
        if (_o[k] is not JsonObject o) return false;
        e = new CdLearnEntry { Cd = Settings.Num(o["cd"]), Lo = Settings.Num(o["lo"]), Hi = Settings.Num(o["hi"]), N = (int)Settings.Num(o["n"]) };
        return true;
    }
    public CdLearnEntry this[string k]
    {
        // Set-only: each assignment replaces the whole entry object.
        set => _o[k] = new JsonObject { ["cd"] = value.Cd, ["lo"] = value.Lo, ["hi"] = value.Hi, ["n"] = value.N };
    }
}
