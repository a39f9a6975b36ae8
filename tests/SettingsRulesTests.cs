/*
 * Settings.Load of a missing, an old-format and a broken config.json, the SaveFile round trip, the
 * job rules of jobs.json with the fallback of an unknown job, and the load-time rules they rest on.
 */
using System.Text.Json.Nodes;
using Misazo;

public sealed class SettingsRulesTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance; Dispose deletes it with everything written into it.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "cfgtest_" + Guid.NewGuid().ToString("N"));
    string Cfg => Path.Combine(_dir, "config.json");

    public SettingsRulesTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    Settings Load(string? text)
    {
        // Passing null writes nothing, so Load sees a config.json that does not exist. Any text
        // overwrites the file from an earlier call.
        if (text != null) File.WriteAllText(Cfg, text);
        return Settings.Load(Cfg);
    }

    [Fact]
    public void MissingFileStartsDefaultJob()
    {
        var s = Load(null);
        Assert.Null(s.LoadError);
        Assert.Equal(Cfg, s.Path);
        Assert.Equal("전사", s.Job);
        Assert.Equal(new[] { "파력무참진", "진백호령", "일격", "돌진", "위압", "귀환" }, s.Skills.Select(k => k.N));
        // Num reads the JSON number, so the default size comes back as 60.
        Assert.Equal(60, Settings.Num(s.Raw["size"]));
    }

    [Fact]
    public void OldFormatArrayBecomesSkills()
    {
        // A top-level array is read as the skill list itself, with the job left at its default.
        var s = Load("""[{"n":"돌진","cd":99,"hk":"3"}]""");
        var k = Assert.Single(s.Skills);
        // 직업 표의 쿨타임이 저장된 값을 이긴다
        Assert.Equal(("돌진", 15.0, "3"), (k.N, k.Cd, k.Hk));
        Assert.Equal("전사", s.Job);
    }

    [Fact]
    public void BrokenFileIsCopiedAsideAndStillSaves()
    {
        var s = Load("{\"job\": ");
        Assert.NotNull(s.LoadError);
        // The unparseable text is copied byte for byte to BadCopy, while Skills falls back to the
        // six default skills.
        Assert.Equal("{\"job\": ", File.ReadAllText(s.BadCopy!));
        Assert.EndsWith(".bad", s.BadCopy);
        Assert.Equal(6, s.Skills.Count);
        s.SaveFile();
        // Saving after a failed load writes a file that loads cleanly again.
        Assert.Null(Settings.Load(Cfg).LoadError);
    }

    [Fact]
    public void SaveFileRoundTripKeepsUnknownKeys()
    {
        var s = Load("""{"job":"도사","mine":{"a":[1,2]}}""");
        // The change goes through Raw. The unknown key "mine" must come back unchanged after the
        // save and reload.
        s.Raw["size"] = 48;
        s.SaveFile();
        Assert.Contains("도사", File.ReadAllText(Cfg));    // 한글은 그대로 쓴다
        var r = Settings.Load(Cfg);
        Assert.Equal("도사", r.Job);
        Assert.Equal(48, Settings.Num(r.Raw["size"]));
        Assert.Equal("""{"a":[1,2]}""", r.Raw["mine"]!.ToJsonString());
        Assert.Equal(s.Skills.Select(k => k.N), r.Skills.Select(k => k.N));
    }

    [Fact]
    public void CommonSkillsJoinAndRangedSkillsWaitLonger()
    {
        Assert.Contains(("귀환", 300.0), new Rules("전사").Db);      // 공통 스킬이 붙는다
        var r = new Rules("도사");
        Assert.Equal(Rules.RangedWin, r.WinOf("저주"));
        // 저주 waits RangedWin, while 보호막, which is not ranged, gets DefWin.
        Assert.Equal(Rules.DefWin, r.WinOf("보호막"));
    }

    [Fact]
    public void UnknownJobFallsBackToDefault()
    {
        Assert.Equal("전사", new Rules("도적").Job);
        // Both the rule table and Settings.Load replace the unknown job 도적 with 전사.
        Assert.Equal("전사", Load("""{"job":"도적"}""").Job);
    }

    [Fact]
    public void FixGlyphTakesTableGlyphUnlessUserMovedIt()
    {
        var first = new JsonObject { ["n"] = "진백호령", ["g"] = "진" };
        Rules.FixGlyph("전사", first);
        // 진 is replaced by the table's 백, and the table colour is written into "c".
        Assert.Equal("백", first["g"]!.GetValue<string>());
        Assert.Equal("[210,210,225]", first["c"]!.ToJsonString());
        var mine = new JsonObject { ["n"] = "진백호령", ["g"] = "호" };
        Rules.FixGlyph("전사", mine);
        // A glyph of 호 is left as it is.
        Assert.Equal("호", mine["g"]!.GetValue<string>());
    }

    [Fact]
    public void LoadDropsNonAsciiHotkeysAndOldRegions()
    {
        var s = Load("""{"skills":[{"n":"일격","hk":"ㅂ"}],"region":[1,2,3,4],"ver":5}""");
        // The Hangul hotkey ㅂ is cleared to an empty string.
        Assert.Equal("", s.Skills[0].Hk);
        Assert.Null(s.Region);
        // A region is dropped under ver 5 but kept under ver 6.
        Assert.NotNull(Load("""{"region":[1,2,3,4],"ver":6}""").Region);
    }

    [Fact]
    public void BoolFollowsJsonTruthiness()
    {
        var o = JsonNode.Parse("""{"a":null,"b":"false","c":[],"d":0}""")!.AsObject();
        // null, an empty array and 0 give false. The non-empty string "false" gives true, and the
        // missing key x falls back to the default, true.
        Assert.Equal(new[] { false, true, false, false, true }, new[] { "a", "b", "c", "d", "x" }.Select(k => Settings.Bool(o, k, true)));
    }
}
