/*
 * The cooldown bar, the program's main window: a borderless topmost strip that draws the current
 * job's skills that have a hotkey, each with CellArt, placed by BarLayout in the order mode the
 * settings choose. It owns the Engine: a UI timer runs Eng.Tick and redraws each cell from the
 * engine's skill state (cooldown sweep and seconds left, unknown, '확인 중' while a tentative start
 * waits for its line, a ready flash, buff shimmer and debuff time). Log notes each line for
 * statistics and problem reports, keeps it in Ring and appends it to a file in cooldown_debug. Keys
 * come from the low-level keyboard hook (posted to the UI thread) and go to the engine, or one key
 * to KeyCapture while the settings window waits for a key. A scan thread grabs the chat region
 * every scan_ms for Eng.SampleFrame and the mana region for Eng.AddMana. With exp_on the experience
 * region is read every ExpTracker.Every seconds into an ExpTracker; a strip under the cells shows
 * the experience bar, the hunt's units and rate and ▶ / ■, and a stopped hunt goes to hunt_log.
 * With panel_read a panel thread reads the game window's own cooldown panel for the engine.
 * game_only and bar_game_only follow the foreground program. ProblemSnap gets the bar's frames,
 * lines, experience pictures and log lines and sends its reports through a SnapSender; with
 * telemetry on, statistics go now and then and at exit; the update check runs at start. It reads
 * size, alpha, order, row_order, buff_sep, ult_sep, icon_style, buff_fx, buff_fx_off, dur_off,
 * calc_on, panel_read and show_status from the settings tree, can be dragged anywhere, keeps its
 * place under "pos" in config.json, and opens the settings window or closes from its own
 * right-click menu.
 */
using System.Text.Json.Nodes;
using Misazo;
using Misazo.App.CoolBar;
using Misazo.Art;

/// <summary>쿨타임 바 (프로그램의 주 창)</summary>
internal sealed class BarForm : Form
{
    private readonly Settings _cfg;
    public readonly Engine Eng;
    /// <summary>cooldown_debug (바 옆): 기록 파일과 저장한 화면</summary>
    public static readonly string DebugDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cooldown_debug");
    private readonly List<(DateTime, string)> _ring = new();
    /// <summary>최근 기록 (오래된 것부터, 읽을 때마다 복사본)</summary>
    public List<(DateTime, string)> Ring { get { lock (_ring) return [.. _ring]; } }
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 50 };
    /// <summary>설정의 스킬 목록 (Cell 항목의 Idx 가 이 자리를 가리킨다)</summary>
    private List<JsonObject> _sk = new();
    private Blk _lay = Blk.Empty();
    /// <summary>칸 그림 캐시 (스킬 자리·크기·준비·쿨 단계·용 단계, 글자) — 설정이 바뀌면 비운다</summary>
    private readonly Dictionary<(int, int, bool, int, int), Bitmap> _cells = new();
    private readonly Dictionary<(string, int, Color), Bitmap?> _texts = new();
    private Point? _grab;            // 끌기 시작한 점 (창 기준)
    private readonly Dictionary<int, double> _readyT = new();   // 쿨이 끝난 시각 (한 번 반짝임)
    private readonly HashSet<int> _cooling = new();
    private HashSet<string> _fxOff = new(), _durOff = new();
    private bool _fx = true;
    private SettingsForm? _settings;
    private nint _hook;
    private volatile bool _closing;
    private int _ticks;
    private bool _gameHid;           // 게임이 맨 앞이 아니어서 숨김
    /// <summary>안내 글자 줄 (메시지 창 영역이 없을 때), 없으면 빈 네모</summary>
    private Rectangle _status;
    private Point _downAt;           // 누른 곳 (화면 좌표)
    /// <summary>경험치 줄 (exp_on 일 때), ▶ / ■ 는 그 왼쪽 끝</summary>
    private Rectangle _expRow;
    public readonly ExpTracker Exp = new();
    private double _expT = -99;
    private string? _expErr, _manaErr;
    private RgbImage? _manaImg;      // 마지막으로 뜬 마력 칸
    private readonly ScreenGrab _manaGrab = new(), _expGrab = new();
    /// <summary>설정 창이 키를 기다리는 동안: 다음 키 이름은 엔진 대신 여기로</summary>
    public Action<string>? KeyCapture;
    /// <summary>마력 숫자를 못 읽어 화면을 cooldown_debug 에 저장했음</summary>
    public bool ManaSnapped;
    /// <summary>직업마다 따로 두는 설정 (by_job 에 보관)</summary>
    private static readonly string[] JobKeys = { "skills", "sigs2", "cd_fix", "cd_learn", "panel_names", "gyeok_tpl", "cheom_cd", "name_glyphs" };

    public BarForm(Settings cfg)
    {
        _cfg = cfg;
        Text = "쿨타임 바";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;
        BackColor = CellArt.Bg;
        try { Icon = Icon.FromHandle(CellArt.FromB64(CellArt.AppIconB64).GetHicon()); } catch { }
        var menu = new ContextMenuStrip();
        menu.Items.Add("설정", null, (_, _) => OpenSettings());
        menu.Items.Add("닫기", null, (_, _) => Close());
        ContextMenuStrip = menu;
        Eng = new Engine(cfg)
        {
            Save = () => { lock (_cfg) try { _cfg.SaveFile(); } catch (Exception e) { Log("설정 저장 실패: " + e.Message); } },
            DbgOut = Write,
        };
        Eng.GameOk = () => !_cfg.GameOnly || _cfg.GameExe.Contains(WinApi.FgExe());
        Eng.ManaNow = () => ReadMana(out _);
        Eng.ManaFailSnap = label =>
        {
            if (_manaImg is { } img) SaveSnap(img, label);
            ManaSnapped = true;
        };
        Eng.HuntKey = ToggleHunt;
        Exp.Dbg = Log;
        // 문제 스냅: 바의 화면·줄·기록을 모으고, 보내기는 cooldown_debug/snaps 를 거친다
        Eng.OnLine = (t, crop, li) => ProblemSnap.Ring.Line(t, crop, li.Kind ?? "", li.Scores, "");
        ProblemSnap.Cfg = () => _cfg.Raw;
        ProblemSnap.Save = Eng.Save;
        ProblemSnap.Now = () => Eng.Now();
        ProblemSnap.GameOk = () => Eng.GameOk();
        ProblemSnap.LastChatKey = () => Eng.LastTxt;
        ProblemSnap.Context = () =>
        {
            long mana;
            lock (Eng.ManaLock) mana = Eng.ManaHist.Count > 0 ? Eng.ManaHist[^1].V : 0;
            return new SnapBundle.Ctx(_cfg.Job, string.Join(",", _cfg.Region ?? []), _cfg.ScanMs, mana, Exp.Cur ?? 0,
                Eng.Skills.GroupBy(k => k.N).ToDictionary(g => g.Key, g => Math.Max(0, Math.Round(g.First().Until - Eng.Now(), 1))));
        };
        var snaps = new SnapSender(Path.Combine(DebugDir, "snaps"), () => _cfg.Raw, Updater.AppVersion);
        ProblemSnap.Out = (zip, kind, skill) => snaps.Enqueue(zip, kind, skill ?? "");
        if (cfg.LoadError != null) Log($"설정 파일을 못 읽음: {cfg.LoadError} (복사본: {cfg.BadCopy ?? "없음"})");
        // 제보·통계에 쓰는 익명 번호 (한 번 만든다)
        if (cfg.Raw["iid"] == null) cfg.Raw["iid"] = Guid.NewGuid().ToString("N");
        Updater.UseUrls(cfg.Raw);
        Relayout();
        Eng.LoadPanelNames();
        _hook = WinApi.HookKeys(OnKey);
        if (_hook == 0) Log("키보드 훅을 못 걸었음: 스킬 키를 받지 못합니다");
        new Thread(ScanLoop) { IsBackground = true, Name = "scan" }.Start();
        new Thread(PanelLoop) { IsBackground = true, Name = "panel" }.Start();
        ThreadPool.QueueUserWorkItem(_ => snaps.Retry());
        _tick.Tick += (_, _) =>
        {
            Eng.Tick();
            ProblemSnap.Tick(Eng.Now());
            if (++_ticks % 10 == 0) GameVisible();
            // 통계는 10분마다
            if (_ticks % 12000 == 0) ThreadPool.QueueUserWorkItem(_ => Telemetry.Send(_cfg.Raw));
            ExpTick();
            Invalidate();
        };
        _tick.Start();
        Shown += (_, _) => BeginInvoke(FirstRun);
        FormClosed += (_, _) =>
        {
            _closing = true;
            _tick.Stop();
            if (_hook != 0) WinApi.Unhook(_hook);
            Task.Run(() => Telemetry.Send(_cfg.Raw, 3)).Wait(4000);
        };
        // 저장된 자리, 없으면 주 화면 위쪽 가운데
        var scr = Screen.PrimaryScreen.WorkingArea;
        Location = _cfg.Raw["pos"] is JsonArray { Count: 2 } p
            ? new Point((int)Settings.Num(p[0]), (int)Settings.Num(p[1]))
            : new Point(scr.X + (scr.Width - Width) / 2, scr.Y + 40);
    }

    // ── 입력: 키 · 메시지 창 ──

    /// <summary>UI 스레드에서 (훅이 넘겨 줌): 키 이름으로 바꿔 엔진에, 설정 창이 키를 기다리면 키 하나만 그리로 넘긴다</summary>
    private void OnKey(int vk, bool down)
    {
        var n = KeyNames.FromVk(vk);
        if (!down) { Eng.OnRelease(n); return; }
        if (KeyCapture is { } kc)
        {
            // 조합키 홀로는 다음 키를 기다린다
            if (Eng.CaptureName(n) is string c) { KeyCapture = null; kc(c); }
            return;
        }
        Eng.OnPress(n);
    }

    /// <summary>scan_ms 마다 메시지 창 영역을 떠서 엔진에 넘긴다 (겹치지 않게 한 스레드에서)</summary>
    private void ScanLoop()
    {
        using var sg = new ScreenGrab();
        string? err = null;
        while (!_closing)
        {
            var t0 = DateTime.UtcNow;
            if (_cfg.Raw["mana_region"] is JsonArray && ReadMana(out var mt) is long mv) Eng.AddMana(mt, mv);
            if (_cfg.Region is { } r)
                try
                {
                    var t = Eng.Now();
                    var img = sg.Grab(r[0], r[1], r[2], r[3]);
                    ProblemSnap.Ring.Frame(t, img);
                    Eng.SampleFrame(t, img);
                    err = null;
                }
                catch (Exception e)
                {
                    // 같은 오류는 한 번만 적는다
                    if (err != e.Message) Log("빠른 화면 읽기 못 씀: " + e.Message);
                    err = e.Message;
                }
            var wait = Math.Max(5, _cfg.ScanMs - (DateTime.UtcNow - t0).TotalMilliseconds);
            Thread.Sleep((int)wait);
        }
    }

    /// <summary>설정의 [x0, y0, x1, y1] 영역</summary>
    private int[]? Area(string key) => _cfg.Raw[key] is JsonArray { Count: 4 } a ? a.Select(x => (int)Settings.Num(x)).ToArray() : null;

    /// <summary>마력 칸을 떠서 숫자를 읽는다 (읽은 시각 t, 못 읽으면 null)</summary>
    private long? ReadMana(out double t)
    {
        t = Eng.Now();
        if (Area("mana_region") is not { } r) return null;
        try
        {
            lock (_manaGrab) _manaImg = _manaGrab.Grab(r[0], r[1], r[2], r[3]);
            _manaErr = null;
            return NumberReader.Read(_manaImg);
        }
        catch (Exception e)
        {
            // 같은 오류는 한 번만 적는다
            if (_manaErr != e.Message) Log("마력 영역 읽기 오류: " + e.Message);
            _manaErr = e.Message;
            return null;
        }
    }

    // ── 경험치 · 사냥 ──

    /// <summary>ExpTracker.Every 마다 경험치 칸을 읽어 넣고, 자동 시작과 쉬는 사냥 끝내기를 본다</summary>
    private void ExpTick()
    {
        double now = Eng.Now();
        if (_expRow.Height == 0 || now - _expT < ExpTracker.Every || Area("exp_region") is not { } r) return;
        _expT = now;
        long? v;
        try
        {
            var img = _expGrab.Grab(r[0], r[1], r[2], r[3]);
            v = NumberReader.Read(img);
            ProblemSnap.Ring.ExpFrame(now, img, v);
            _expErr = null;
        }
        catch (Exception e)
        {
            if (_expErr != e.Message) Log("경험치 영역 읽기 오류: " + e.Message);
            _expErr = e.Message;
            return;
        }
        Exp.MassT = Eng.LastFloodT;
        Exp.SkillT = Eng.LastSkillKey;
        var res = Exp.Feed(v, now);
        // 자동 시작: 사냥 중이 아닐 때 경험치가 오르면
        if (Exp.HuntNow == null && res is { Gain: > 0 } && Settings.Bool(_cfg.Raw, "hunt_auto", true))
        {
            Exp.Start(now, res);
            Log("사냥 자동 시작 (경험치가 오름)");
        }
        if (Exp.HuntNow is { } h && now - h.Last >= ExpTracker.Idle) StopHunt(h.Last, "쉬는 시간이 길어 사냥 끝");
    }

    /// <summary>▶ / ■ 와 사냥 단축키</summary>
    private void ToggleHunt()
    {
        if (Exp.HuntNow != null) StopHunt(Eng.Now(), "사냥 끝");
        else { Exp.Start(Eng.Now()); Log("사냥 시작"); }
        Invalidate();
    }

    /// <summary>사냥을 끝내 hunt_log 에 적는다 (최근 HuntLogMax 개)</summary>
    private void StopHunt(double t, string why)
    {
        if (Exp.Stop(t) is not { } h) return;
        var log = _cfg.Raw["hunt_log"] as JsonArray ?? (JsonArray)(_cfg.Raw["hunt_log"] = new JsonArray());
        log.Add(new JsonObject
        {
            ["end"] = DateTime.Now.AddSeconds(t - Eng.Now()).ToString("MM-dd HH:mm"), ["active"] = Math.Round(h.ActiveNow),
            ["gained"] = h.Gained, ["conv"] = h.Conv,
            ["rate"] = h.ActiveNow > 0 ? Math.Round(h.Gained * 3600.0 / h.ActiveNow) : 0,
        });
        while (log.Count > ExpTracker.HuntLogMax) log.RemoveAt(0);
        Log($"{why}: {ExpTracker.FmtHms(h.ActiveNow)} · {ExpTracker.FmtExp(h.Gained, true)} · 십억경 {h.Conv}개");
        Eng.Save();
        _settings?.HuntLogChanged();
    }

    /// <summary>게임 창 왼쪽 위의 쿨타임 패널을 읽어 엔진에 넘긴다 (panel_read 일 때, 게임 창이 맨 앞일 때만)</summary>
    private void PanelLoop()
    {
        using var sg = new ScreenGrab();
        string? err = null;
        while (!_closing)
        {
            Thread.Sleep(150);
            if (!Eng.PanelOn || !_cfg.GameExe.Contains(WinApi.FgExe()) || WinApi.FgRect() is not { } g) continue;
            try
            {
                var t = Eng.Now();
                var img = sg.Grab(g.X, g.Y, g.X + Math.Min(g.Width, 400), g.Y + Math.Min(g.Height, 300));
                Eng.Q.Enqueue(("panel", t, PanelReader.Read(img, Eng.PanelNamesCopy())));
                err = null;
            }
            catch (Exception e)
            {
                if (err != e.Message) Log("게임 패널 못 읽음: " + e.Message);
                err = e.Message;
            }
        }
    }

    /// <summary>처음 한 번: 통계·문제 화면 보내기를 묻고, 새 버전을 확인한다</summary>
    private void FirstRun()
    {
        var raw = _cfg.Raw;
        if (!Settings.Bool(raw, "tele_asked", false))
        {
            bool yes = MessageBox.Show(this, "판정이 맞았는지·틀렸는지 횟수만 익명으로 보내 판정 고치기에 쓸까요?\n(화면·채팅·캐릭터 이름은 보내지 않습니다. 설정에서 바꿀 수 있습니다)",
                "익명 사용 통계", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            raw["telemetry"] = yes; raw["tele_asked"] = true;
            _settings?.TeleAnswered(yes);
        }
        if (!Settings.Bool(raw, "snap_asked", false))
        {
            bool yes = MessageBox.Show(this, "판정이 어긋난 순간의 상태창 그림(앞뒤 5초)을 보내 판정 고치기에 쓸까요?\n(다른 분의 채팅이 섞일 수 있고, 30일 뒤 지웁니다. 설정에서 바꿀 수 있습니다)",
                "문제 화면 보내기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            raw["snap_send"] = yes; raw["snap_asked"] = true;
            _settings?.SnapAnswered(yes);
        }
        Eng.Save();
        ThreadPool.QueueUserWorkItem(_ => Updater.Check(raw, Application.ExecutablePath,
            v => (bool)Invoke(() => MessageBox.Show(this, $"새 버전 {v} 이 있습니다 (지금 {Updater.AppVersion}). 받아서 바꿀까요?", "업데이트",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes),
            Log, () => BeginInvoke(() => { Application.Restart(); Close(); })));
    }

    /// <summary>bar_game_only: 게임(또는 이 프로그램)이 맨 앞이 아니면 바를 숨긴다</summary>
    private void GameVisible()
    {
        var fg = WinApi.FgExe();
        bool show = !Settings.Bool(_cfg.Raw, "bar_game_only", true) || fg == "" || _cfg.GameExe.Contains(fg)
            || fg == (System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe").ToLowerInvariant();
        // 숨긴 것만 다시 보인다 (띄운 적 없는 바는 그대로)
        if (!show && Visible) { Hide(); _gameHid = true; }
        else if (show && _gameHid) { Show(); _gameHid = false; }
    }

    /// <summary>기록 한 줄: 통계·문제 스냅에 한 번 알리고 (Telemetry.Note) 적는다 (어느 스레드에서나)</summary>
    public void Log(string msg)
    {
        Telemetry.Note(msg);
        Write(msg);
    }

    /// <summary>Ring 에 시각과 함께 두고 기록 파일에 붙인다 (엔진 줄은 Engine.Dbg 가 이미 알렸다)</summary>
    private void Write(string msg)
    {
        var now = DateTime.Now;
        ProblemSnap.Ring.Log(Eng.Now(), JsonValue.Create(msg)!.ToJsonString());
        lock (_ring)
        {
            _ring.Add((now, msg));
            if (_ring.Count > 500) _ring.RemoveAt(0);
            try
            {
                Directory.CreateDirectory(DebugDir);
                File.AppendAllText(Path.Combine(DebugDir, "cooldown_log.txt"), $"{now:HH:mm:ss.fff} {msg}\n");
            }
            catch { }
        }
    }

    /// <summary>설정 창을 연다 (하나만, tab 이 있으면 그 탭으로)</summary>
    public void OpenSettings(string? tab = null)
    {
        if (_settings is not { IsDisposed: false }) { _settings = new SettingsForm(this, _cfg); _settings.Show(); }
        else _settings.Activate();
        if (tab != null) _settings.ShowTab(tab);
    }

    public void SettingsClosed()
    {
        _settings = null;
        KeyCapture = null;
    }

    /// <summary>직업 바꾸기: 떠나는 직업의 설정은 by_job 에 두고, 오는 직업 것(없으면 jobs.json 기본 스킬)을 꺼낸다</summary>
    public void SwitchJob(string job)
    {
        var raw = _cfg.Raw;
        var old = _cfg.Job;
        if (job == old) return;
        var by = raw["by_job"] as JsonObject ?? (JsonObject)(raw["by_job"] = new JsonObject());
        var keep = new JsonObject();
        foreach (var k in JobKeys)
            if (raw[k] is JsonNode n) { raw.Remove(k); keep[k] = n; }
        by[old] = keep;
        if (by[job] is JsonObject back)
            foreach (var (k, v) in back.ToList()) { back.Remove(k); raw[k] = v; }
        raw["job"] = job;
        if (raw["skills"] is not JsonArray)
            raw["skills"] = (Rules.Root["jobs"]?[job]?["default"] as JsonArray)?.DeepClone() ?? new JsonArray();
        Log($"직업 바꿈: {old} → {job}");
        Eng.LoadFromCfg();
        Eng.LoadPanelNames();
        Eng.PendingList.Clear();
        ApplySettings();
    }

    /// <summary>화면 그림을 cooldown_debug 에 PNG 로 저장</summary>
    public void SaveSnap(RgbImage img, string label)
    {
        try
        {
            Directory.CreateDirectory(DebugDir);
            var path = Path.Combine(DebugDir, $"{label}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            File.WriteAllBytes(path, SnapBundle.Png(img));
            Log($"화면 저장: {Path.GetFileName(path)}");
        }
        catch (Exception e) { Log("화면 저장 실패: " + e.Message); }
    }

    // ── 영역 지정 ──

    public void PickRegion(Form owner, Action done) => Pick(owner, "메시지 창 영역", r =>
    {
        _cfg.Region = [r.Left, r.Top, r.Right, r.Bottom];
        Eng.ForgetFrame();
        Relayout();
        done();
    });

    public void PickManaRegion(Form owner, Action done) => Pick(owner, "마력 숫자 영역", r =>
    {
        _cfg.Raw["mana_region"] = new JsonArray(r.Left, r.Top, r.Right, r.Bottom);
        ManaSnapped = false;
        done();
    });

    public void PickExpRegion(Form owner, Action done) => Pick(owner, "경험치 숫자 영역", r =>
    {
        _cfg.Raw["exp_region"] = new JsonArray(r.Left, r.Top, r.Right, r.Bottom);
        _cfg.Raw["exp_on"] = true;
        Exp.ResetRead();
        Relayout();
        done();
    });

    /// <summary>게임 단축키 창을 영역으로 골라 그 부분 화면을 넘긴다</summary>
    public void PickHotkeys(Form owner, Action<RgbImage> done) => Pick(owner, "단축키 창", r =>
    {
        RgbImage img;
        try { using var sg = new ScreenGrab(); img = sg.Grab(r.Left, r.Top, r.Right, r.Bottom); }
        catch (Exception e) { Log("단축키 창 화면 읽기 실패: " + e.Message); return; }
        done(img);
    }, false);

    /// <summary>
    /// Shows a screen-wide overlay over a still of the screen (a dark veil when the screen can't
    /// be grabbed) and lets the user drag a rectangle; Escape or a click without a drag cancels.
    /// The owner is hidden meanwhile. A picked region is saved before pick runs, unless save is
    /// false.
    /// </summary>
    private void Pick(Form owner, string what, Action<Rectangle> pick, bool save = true)
    {
        var vs = SystemInformation.VirtualScreen;
        owner.Hide();
        Hide();
        // 숨긴 창이 화면에서 빠진 뒤에 뜬다
        Application.DoEvents();
        Thread.Sleep(200);
        Bitmap? still = null;
        try { using var sg = new ScreenGrab(); using var ms = new MemoryStream(SnapBundle.Png(sg.Grab(vs.Left, vs.Top, vs.Right, vs.Bottom))); still = new Bitmap(ms); }
        catch (Exception e) { Log("화면 읽기 실패 (영역 지정): " + e.Message); }
        var f = new RegionPick(vs, still, what + "을 끌어서 지정하세요 (Esc 취소)");
        f.FormClosed += (_, _) =>
        {
            still?.Dispose();
            Show();
            owner.Show();
            if (f.Picked is not { } r) return;
            Log($"{what} 지정: {r.Left},{r.Top} ~ {r.Right},{r.Bottom}");
            pick(r);
            if (save) Eng.Save();
        };
        f.Show();
    }

    /// <summary>화면 전체를 덮고 끌어서 네모를 고르는 창</summary>
    private sealed class RegionPick : Form
    {
        private readonly string _hint;
        private Point? _a, _b;
        public Rectangle? Picked;

        public RegionPick(Rectangle vs, Bitmap? still, string hint)
        {
            _hint = hint;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = vs;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            BackColor = Color.FromArgb(20, 20, 24);
            if (still != null) BackgroundImage = still;
            else Opacity = 0.4;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            using (var hb = new SolidBrush(Color.FromArgb(200, 20, 10, 4))) g.FillRectangle(hb, 0, 0, Width, 34);
            using (var f = new Font(Pix.UiFamilyName, 12, FontStyle.Bold)) TextRenderer.DrawText(g, _hint, f, new Point(12, 7), CellArt.GoldL);
            if (Sel() is { } r) using (var p = new Pen(Color.FromArgb(255, 90, 40), 2)) g.DrawRectangle(p, r);
        }

        private Rectangle? Sel() => _a is { } a && _b is { } b
            ? Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)) : null;

        protected override void OnMouseDown(MouseEventArgs e) { _a = _b = e.Location; Invalidate(); }
        protected override void OnMouseMove(MouseEventArgs e) { if (_a != null && e.Button == MouseButtons.Left) { _b = e.Location; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            _b = e.Location;
            // 창 좌표 → 화면 좌표
            if (Sel() is { Width: > 3, Height: > 3 } r) Picked = new Rectangle(r.X + Left, r.Y + Top, r.Width, r.Height);
            Close();
        }
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); }
    }

    /// <summary>설정을 저장하고 바뀐 값을 모두 바로 쓴다 (엔진 스킬·계산·패널, 바 모양)</summary>
    public void ApplySettings()
    {
        Eng.Save();
        Eng.ReloadSkills();
        Relayout();
    }

    /// <summary>설정 트리에서 모양(크기·투명도·순서·나눔·그림 방식·반짝임)과 엔진 스위치를 다시 읽어 배치한다</summary>
    private void Relayout()
    {
        var raw = _cfg.Raw;
        Eng.CalcOn = Settings.Bool(raw, "calc_on", true);
        Eng.PanelOn = Settings.Bool(raw, "panel_read", true);
        _fx = Settings.Bool(raw, "buff_fx", true);
        _fxOff = (raw["buff_fx_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        _durOff = (raw["dur_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        _sk = (raw["skills"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        CellArt.PixelStyle = (raw["icon_style"]?.GetValue<string>() ?? "pixel") == "pixel";
        int z = Math.Max(24, (int)Settings.Num(raw["size"], 60));
        var rowOrd = (raw["row_order"] as JsonObject)?[_cfg.Job] is JsonArray a
            ? a.Select(x => x?.GetValue<string>() ?? "").ToList() : new List<string>();
        var buffs = new Rules(_cfg.Job).Buff.Keys.ToHashSet();
        _lay = BarLayout.Build(_sk.Select(o => { var l = SettingsForm.Look(o); return (l.N, l.Cd, l.Hk); }).ToList(),
            raw["order"]?.GetValue<string>() ?? "", rowOrd, z,
            Settings.Bool(raw, "buff_sep", true), Settings.Bool(raw, "ult_sep", true), buffs);
        foreach (var b in _cells.Values) b.Dispose();
        _cells.Clear();
        _readyT.Clear(); _cooling.Clear();
        // 메시지 창 영역을 지정하지 않았을 때 안내 글자
        _status = Settings.Bool(raw, "show_status", true) && _cfg.Region == null ? new Rectangle(0, _lay.H, Math.Max(z, _lay.W), 18) : Rectangle.Empty;
        _expRow = Settings.Bool(raw, "exp_on", false) ? new Rectangle(0, _lay.H + _status.Height, Math.Max(z, _lay.W), 20) : Rectangle.Empty;
        ClientSize = new Size(Math.Max(z, _lay.W), Math.Max(z / 2, _lay.H) + _status.Height + _expRow.Height);
        Opacity = Math.Clamp(Settings.Num(raw["alpha"], 0.95), 0.2, 1.0);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        foreach (var it in _lay.Items)
        {
            if (it.Kind == ItemKind.Cell) DrawCell(g, it.Idx, it.R);
            else if (it.Kind == ItemKind.Tag)
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Pix.Outlined(g, it.R.X + it.R.Width / 2.0, it.R.Y + it.R.Height / 2.0, "버프", it.R.Height * 0.8, CellArt.GoldL, Color.Black, 1);
            }
        }
        if (_status.Height > 0)
            Pix.Outlined(g, _status.X + _status.Width / 2.0, _status.Y + _status.Height / 2.0, "메시지 창 영역을 지정하세요 (누르면 설정)", 11, CellArt.GoldL, Color.Black, 1);
        if (_expRow.Height > 0) DrawExp(g, _expRow);
    }

    /// <summary>경험치 줄: ▶ / ■, 40억까지 채우는 막대, 이번 사냥 십억경 개수와 시간당 경험치</summary>
    private void DrawExp(Graphics g, Rectangle r)
    {
        var h = Exp.HuntNow;
        Pix.Outlined(g, r.X + 12, r.Y + r.Height / 2.0, h == null ? "▶" : "■", 14, h == null ? CellArt.GoldL : Color.FromArgb(255, 110, 90), Color.Black, 1);
        var bar = new Rectangle(r.X + 24, r.Y + 4, r.Width - 30, r.Height - 8);
        using (var b = new SolidBrush(Color.FromArgb(60, 40, 20))) g.FillRectangle(b, bar);
        double f = Math.Clamp((Exp.Cur ?? 0) / (double)ExpTracker.Cap, 0, 1);
        using (var b = new SolidBrush(CellArt.Gold)) g.FillRectangle(b, bar.X, bar.Y, (int)(bar.Width * f), bar.Height);
        var t = Exp.Cur is long c ? ExpTracker.FmtExp(c) : "경험치 못 읽음";
        if (h != null) t += $" · 십억경 {h.Conv}개 · {ExpTracker.FmtExp(Exp.Rate(Eng.Now()))}/시간";
        Pix.Outlined(g, bar.X + bar.Width / 2.0, r.Y + r.Height / 2.0, t, 11, Color.White, Color.Black, 1);
    }

    /// <summary>
    /// One skill cell from the engine's state: cooling shows the sweep and the seconds left, Unk a
    /// grey cell with '?', a cell that just came ready flashes once, a running buff shimmers and a
    /// running debuff shows its time left at the top, and a tentative start shows '확인 중'.
    /// </summary>
    private void DrawCell(Graphics g, int i, Rectangle r)
    {
        double now = Eng.Now();
        var look = SettingsForm.Look(_sk[i]);
        var sk = i < Eng.Skills.Count && Eng.Skills[i].N == look.N ? Eng.Skills[i] : null;
        bool unk = sk?.Unk == true, cool = sk != null && (unk || sk.Until > now);
        int z = r.Width;
        // 쿨 단계: 남은 비율만큼 어둡게 (1..CdSteps), 모르면 -1 (처음부터 회색)
        int step = cool && !unk ? Math.Clamp((int)Math.Ceiling((sk!.Until - now) / Math.Max(1.0, sk.Cd) * CellArt.CdSteps), 1, CellArt.CdSteps) : -1;
        int dp = !cool && CellArt.IsUlt(look.N, look.Cd) ? (int)(now * 12) % CellArt.DragonSteps : 0;
        var key = (i, z, !cool, step, dp);
        if (!_cells.TryGetValue(key, out var bmp)) _cells[key] = bmp = CellArt.Render(look, z, !cool, false, dp, step);
        Bitmap? over = null;
        if (cool) { _cooling.Add(i); _readyT.Remove(i); }
        else if (_cooling.Remove(i)) _readyT[i] = now;
        if (_readyT.TryGetValue(i, out var rt))
        {
            int gs = (int)((now - rt) / CellArt.GlowSec * (CellArt.GlowSteps - 1));
            if (gs < CellArt.GlowSteps) over = CellArt.ReadyGlow(bmp, gs, CellArt.TierColor(look.Cd));
            else _readyT.Remove(i);
        }
        else if (sk != null && BuffRuns(sk, now) && _fx && !_fxOff.Contains(look.N))
            over = CellArt.BuffShimmer(bmp, (int)(now % CellArt.BuffSec / CellArt.BuffSec * CellArt.BuffSteps), ShimmerColor(look.C));
        g.DrawImage(over ?? bmp, r);
        over?.Dispose();
        if (cool) CountAt(g, unk ? "?" : $"{Math.Ceiling(sk!.Until - now):0}", z * 0.3, Color.White, r, 0.45);
        if (sk != null && sk.DebuffUntil > now && !_durOff.Contains(look.N))
            CountAt(g, $"{Math.Ceiling(sk.DebuffUntil - now):0}", z * 0.18, Color.FromArgb(255, 170, 90), r, 0.15);
        // 누르는 순간 시작한 쿨타임이 스킬 글을 기다리는 동안
        if (sk != null && Eng.PendingList.Any(q => q.K == i && q.Tent != null)) CountAt(g, "확인 중", z * 0.16, CellArt.GoldL, r, 0.8);
    }

    /// <summary>버프가 도는 중: 파력무참진은 읽은 켜짐·끝 글을 따른다 (버프 시작 뒤의 끝 글이면 끝, 마지막 글이 켜짐이면 그때부터 지속 시간 동안)</summary>
    private bool BuffRuns(Skill sk, double now)
    {
        if (sk.N != "파력무참진" || !Eng.R.Buff.TryGetValue(sk.N, out var b)) return sk.BuffUntil > now;
        if (Eng.BuffOn > Eng.BuffOff) return now < Math.Max(sk.BuffUntil, Eng.BuffOn + b.dur);
        return sk.BuffUntil > now && Eng.BuffOff < sk.BuffUntil - b.dur;
    }

    /// <summary>칸 위에 글자 (cy: 칸 높이 비율 위치)</summary>
    private void CountAt(Graphics g, string t, double fs, Color col, Rectangle r, double cy)
    {
        var key = (t, (int)fs, col);
        if (!_texts.TryGetValue(key, out var b)) _texts[key] = b = CellArt.CountText(t, (int)fs, col, r.Width);
        if (b != null) g.DrawImage(b, r.X + (r.Width - b.Width) / 2, r.Y + (int)(r.Height * cy) - b.Height / 2 + r.Height / 10);
    }

    /// <summary>버프 반짝임 색: 스킬 색에 가장 가까운 것</summary>
    private static string ShimmerColor(Color c) =>
        CellArt.GlowFill.OrderBy(kv => Math.Abs(kv.Value.R - c.R) + Math.Abs(kv.Value.G - c.G) + Math.Abs(kv.Value.B - c.B)).First().Key;

    // ── 끌어서 옮기기 ──

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _grab = e.Location; _downAt = Cursor.Position; }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_grab is { } p) Location = new Point(Left + e.X - p.X, Top + e.Y - p.Y);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_grab != null && e.Button == MouseButtons.Left)
        {
            _grab = null;
            // 움직이지 않고 안내 글자를 누르면 게임 연동 탭으로
            if (Cursor.Position == _downAt && _status.Contains(e.Location)) { OpenSettings("game"); return; }
            if (Cursor.Position == _downAt && _expRow.Contains(e.Location) && e.X < 24) { ToggleHunt(); return; }
            _cfg.Raw["pos"] = new JsonArray(Left, Top);
            try { _cfg.SaveFile(); } catch { }
        }
        base.OnMouseUp(e);
    }
}
