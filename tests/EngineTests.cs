/*
 * The engine set up as the bar does it: Settings loaded from a temporary config.json, a clock the
 * test moves, the game in front and no Windows calls. Keys go in through OnPress/OnRelease, chat
 * pictures drawn from MessageReader's templates through SampleFrame, and Tick processes them.
 */
using Misazo;

public sealed class EngineTests : IDisposable
{
    readonly string _path = Path.GetTempFileName();
    double _t;
    readonly List<(string Kind, int? Sec)> _chat = [];
    Engine E = null!;
    Settings S = null!;

    public void Dispose() => File.Delete(_path);

    void Start(string json = "{}")
    {
        File.WriteAllText(_path, json);
        _t = 90; _chat.Clear();
        S = Settings.Load(_path);
        E = new Engine(S)
        {
            Now = () => _t, GameOk = () => true, HeldModsFn = () => [], WinHeldFn = () => false,
            RunBackground = false,
        };
        E.SampleFrame(_t, Pics.Chat());     // 빈 채팅 창을 먼저 본다
    }

    Skill Sk(string n) => E.Skills.Single(s => s.N == n);

    /// <summary>시각 t 에 키를 눌렀다 떼고 처리 (바처럼 누르기 직전에도 채팅 창을 본다)</summary>
    void Key(double t, string k)
    {
        E.SampleFrame(t - 0.05, Pics.Chat([.. _chat]));
        _t = t;
        E.OnPress(k); E.OnRelease(k);
        E.Tick();
    }

    /// <summary>시각 t 에 채팅 창에 줄 하나가 새로 올라오고, 처리(읽은 숫자까지)</summary>
    void Line(double t, string kind, int? sec = null)
    {
        _t = t;
        _chat.Add((kind, sec));
        E.SampleFrame(t, Pics.Chat([.. _chat]));
        E.Tick(); E.Tick();
    }

    void Wait(double t) { _t = t; E.Tick(); }

    [Fact]
    public void TentativeStartConfirmedByOkLine()
    {
        Start();
        Key(100, "3");
        Assert.Equal(114.9, Sk("돌진").Until, 6);       // 글을 기다리지 않고 바로 시작
        Line(100.2, "ok");
        Wait(103);
        Assert.Equal(114.9, Sk("돌진").Until, 6);
        Assert.Empty(E.PendingList);
    }

    [Fact]
    public void MissLineRevertsTentativeStart()
    {
        Start();
        Key(100, "3");
        Line(100.2, "miss");
        Assert.Equal(0, Sk("돌진").Until);
    }

    [Fact]
    public void NoLineRevertsAfterWindow()
    {
        Start();
        Key(100, "3");
        Wait(100.5);
        Assert.True(Sk("돌진").Until > 100);
        Wait(101);
        Assert.Equal(0, Sk("돌진").Until);
    }

    [Fact]
    public void FailLineSecondsResync()
    {
        Start();
        Key(100, "3");
        Line(100.2, "fail", 8);
        // 바는 준비였는데 게임이 거절: 글의 「8초」로 남은 시간을 맞춘다
        Assert.Equal(100.2 + 8 - 0.5, Sk("돌진").Until, 6);
        Assert.False(Sk("돌진").Unk);
    }

    [Fact]
    public void JobReloadDropsPendingKeys()
    {
        Start();
        Key(100, "3");
        E.LoadFromCfg();
        Assert.Empty(E.PendingList);
    }

    [Fact]
    public void KeyWhileTypingWaitsForMessage()
    {
        Start();
        Key(99, "'");
        Assert.True(E.Typing);
        Key(100, "3");
        Assert.Equal(0, Sk("돌진").Until);
        Line(100.2, "ok");
        Assert.False(E.Typing);
        Assert.Equal(114.9, Sk("돌진").Until, 6);
    }

    [Fact]
    public void TextKeysTakeBackTentativeStart()
    {
        Start();
        Key(100, "3");
        Key(100.1, "A"); Key(100.2, "S"); Key(100.3, "D");   // 스킬 아닌 글자 키 셋 → 채팅
        Assert.True(E.Typing);
        Assert.Equal(0, Sk("돌진").Until);
    }

    [Fact]
    public void ManaFormulaFromSettingsAndKeyTimeMana()
    {
        // 최대 마력 100(만) × 0.42 × (1 - 15%)
        Start("""{"job":"도사","mana_man":100,"yong":2}""");
        Key(100, "1");
        Assert.Equal(35.7, Sk("백호의희원").Cd);
        Assert.Equal(100 + 35.7 - 0.1, Sk("백호의희원").Until, 6);
        // 마력 칸이 있으면 누른 순간 읽은 마력으로
        Start("""{"job":"도사","mana_man":100,"yong":2,"mana_region":[0,0,10,10]}""");
        E.ManaNow = () => 1_200_000;
        Key(100, "1");
        Assert.Equal(42.8, Sk("백호의희원").Cd);
    }

    [Fact]
    public void ManaDropAfterKeyCorrectsCooldown()
    {
        Start("""{"job":"도사","yong":2,"mana_region":[0,0,10,10]}""");
        E.ManaNow = () => 1_200_000;
        Key(100, "1");
        // 시전 순간의 마력(130만)이 절반으로 떨어짐 → 그 값으로 다시 계산
        E.AddMana(100.2, 1_300_000); E.AddMana(100.3, 650_000); E.AddMana(100.4, 650_000);
        Wait(100.5);
        Assert.Equal(46.4, Sk("백호의희원").Cd);
        Assert.Equal(100 + 46.4 - 0.1, Sk("백호의희원").Until, 6);
    }

    [Fact]
    public void PartyFormulaUsesPartyManaThenLearnsFromFailLine()
    {
        Start("""{"job":"도사","party_mana_man":80}""");
        Key(100, "2");
        Line(100.2, "ok");
        Assert.Equal(80, Sk("백호의희원'첨").Cd);
        Assert.Equal(179.9, Sk("백호의희원'첨").Until, 6);
        // 바는 끝났는데 게임은 「11초 후」: 실제 쿨타임 91초를 기억해 다음부터 그 값
        Key(180, "2");
        Line(180.2, "fail", 11);
        Assert.Equal(91, S.CheomCd);
        Assert.Equal(91, E.PartyCd());
        Assert.Equal(190.7, Sk("백호의희원'첨").Until, 6);
    }

    [Fact]
    public void SharedGroupStartsTogether()
    {
        Start();
        E.R.Shared.Add(["일격", "돌진"]);     // jobs.json 에 아직 shared 묶음이 없다
        Key(100, "3");
        Assert.Equal(Sk("돌진").Until, Sk("일격").Until);
    }

    [Fact]
    public void FailSecondsTeachCooldownFix()
    {
        Start();
        Key(100, "3");
        Line(100.2, "ok");
        // 게임의 실제 쿨타임은 16초: 남은 초가 바보다 1초쯤 길게 세 번 나옴
        Key(110, "3"); Line(110.2, "fail", 6);
        Key(110.8, "3"); Line(111.0, "fail", 5);
        Key(111.6, "3"); Line(111.8, "fail", 5);
        Assert.Equal(0.9, E.CdFix["돌진"], 6);
        Assert.Equal(0.9, S.CdFix["돌진"], 6);
        Assert.True(S.CdLearn.TryGetValue("돌진", out var en) && en.N == 3);
        Assert.Equal(15.9, E.CdOf(Sk("돌진")), 6);
    }

    [Fact]
    public void BuffWithoutMessageStartsOnKey()
    {
        Start();
        Key(100, "1");
        Assert.Equal((100 + 90 - 0.1, 160.0), (Sk("진백호령").Until, Sk("진백호령").BuffUntil));
        Assert.Empty(E.PendingList);
    }

    [Fact]
    public void ChanceSkillKeepsCooldownOnMiss()
    {
        Start();
        Key(100, "Q");
        Line(100.2, "miss");
        Assert.Equal(100 + 40 - 0.1, Sk("위압").Until, 6);
        Assert.Equal(110, Sk("위압").DebuffUntil, 6);
    }
}
