/*
 * The settings window on a running bar, through its own checks as the start's switches run them:
 * SelfTest (swap, clear, revert, apply, one-row order, job switch and back through by_job) and the
 * config.json it leaves, UiWalk (every tab, drags onto keys, the order editor), and HotkeyTest
 * importing a drawn hotkey window through the OCR stand-in with its confirmation.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Misazo;

public class SettingsTests : BarTest
{
    SettingsForm Open()
    {
        Start();
        SettingsForm.NoActivate = true;
        var f = new SettingsForm(Bar, S) { ShotOnly = true };
        f.Show();
        Application.DoEvents();
        return f;
    }

    [Fact]
    public void SelfTestEditsAppliesAndSwitchesJob()
    {
        using var f = Open();
        var o = string.Join("\n", f.SelfTest());
        Assert.Contains("→ 파력무참진=1, 진백호령=f1", o);                      // 끌어 놓으면 자리 바꿈
        Assert.Contains("파력무참진 키 해제 → ''", o);                           // 휴지통
        Assert.Contains("되돌리기 → 파력무참진=f1, 진백호령=1, 바뀐 설정 0개", o);
        Assert.Contains("저장된 첫 스킬 위압 (위압 이어야 함)", o);
        Assert.Contains("by_job 에 전사 저장 True", o);
        Assert.Contains("다시 전사: 파력무참진=f1 (f1 이어야 함), 스킬 6개", o);
        var cfg = JsonNode.Parse(File.ReadAllText(Cfg))!;
        Assert.Equal(("전사", 64.0, 0.8), (cfg["job"]!.GetValue<string>(), Settings.Num(cfg["size"]), Settings.Num(cfg["alpha"])));
        Assert.Equal(["진백호령"], cfg["buff_fx_off"]!.AsArray().Select(x => x!.GetValue<string>()));
        Assert.Equal("위압", cfg["row_order"]!["전사"]![0]!.GetValue<string>());
        Assert.Equal("백호의희원", cfg["by_job"]!["도사"]!["skills"]![0]!["n"]!.GetValue<string>());
        Assert.Equal(6, Bar.Eng.Skills.Count);
    }

    [Fact]
    public void UiWalkVisitsTabsAndDrags()
    {
        using var f = Open();
        var o = new List<string>();
        f.UiWalk(o.Add);
        Assert.DoesNotContain(o, l => l.StartsWith("오류"));
        Assert.Equal(5, o.Count(l => l.StartsWith("탭 ")));
        Assert.Equal(6, o.Count(l => l.StartsWith("끌어 놓기 ") && l.EndsWith(": 됨")));
        Assert.Contains("한 줄 순서: 끌어 놓기 됨", o);
        Assert.Contains("한 줄 순서: 맨 뒤로 됨", o);
    }

    [Fact]
    public void HotkeyImportFromPictureAppliesReadKeys()
    {
        using var f = Open();
        var png = Path.Combine(Path.GetDirectoryName(Cfg)!, "hotkeys.png");
        File.WriteAllBytes(png, SnapBundle.Png(Pics.HotkeyWindow()));
        var o = f.HotkeyTest(png);
        Assert.Contains(o, l => l.StartsWith("확인 창 내용: ") && l.Contains("진백호령  →  Q  (글자 인식, 확인 필요)") && l.Contains("키가 없는 마법(제외): 돌진"));
        // 읽은 키를 놓고, 같은 키(Q)를 쓰던 위압은 비운다; 키 없는 돌진은 그대로
        Assert.Contains("불러온 뒤: 파력무참진=Shift+5, 진백호령=Q, 일격=f1, 돌진=3, 위압=, 귀환=", o);
        Assert.Contains(o, l => l.Contains("기억한 키 모양 [Shift+5,Q,f1]"));
    }
}
