/*
 * BarLayout: the three order modes of the settings window, the buff block with its tag, the bigger
 * ultimates on the left, skills without a hotkey left out, and the rank rules of the one-row order.
 */
using Misazo.App.CoolBar;

public class LayoutTests
{
    const int Z = 40;
    // f1 은 맨 윗줄, 1·2 는 숫자 줄, Q 는 그 아래 줄; 키 없는 스킬은 바에 없다
    static readonly (string, double, string)[] Sk = [("q", 5, "Q"), ("one", 5, "1"), ("f", 5, "f1"), ("two", 5, "2"), ("none", 5, "")];

    static List<LayItem> Cells(Blk b) => [.. b.Items.Where(i => i.Kind == ItemKind.Cell).OrderBy(i => i.R.Y).ThenBy(i => i.R.X)];
    static Blk Build(string order, IList<string>? rowOrder = null, bool buffSep = false, bool ultSep = false, params (string, double, string)[] sk) =>
        BarLayout.Build(sk.Length > 0 ? sk : Sk, order, rowOrder ?? [], Z, buffSep, ultSep, new HashSet<string> { "two" });

    [Fact]
    public void KeyboardRowsGiveOneLinePerKeyboardRow()
    {
        var c = Cells(Build("키보드 배치 (줄별)"));
        Assert.Equal(new[] { 2, 1, 3, 0 }, c.Select(i => i.Idx));
        Assert.Equal(3, c.Select(i => i.R.Y).Distinct().Count());
    }

    [Fact]
    public void OneRowFollowsKeyboardThenUserOrder()
    {
        var c = Cells(Build("한 줄로 키보드 순서"));
        Assert.Single(c.Select(i => i.R.Y).Distinct());
        Assert.Equal(new[] { 2, 1, 3, 0 }, c.Select(i => i.Idx));
        // 사용자가 정한 순서가 먼저, 나머지는 그 뒤에 키보드 순서
        Assert.Equal(new[] { 0, 2, 1, 3 }, Cells(Build("한 줄로 키보드 순서", ["q"])).Select(i => i.Idx));
    }

    [Fact]
    public void ListOrderKeepsSettingsOrder() =>
        Assert.Equal(new[] { 0, 1, 2, 3 }, Cells(Build("설정 목록 순서")).Select(i => i.Idx));

    [Fact]
    public void BuffSepPutsBuffsInTaggedBlock()
    {
        var b = Build("설정 목록 순서", buffSep: true);
        var c = Cells(b);
        var buff = c.Single(i => i.Idx == 3);
        Assert.True(buff.BuffMark);
        Assert.True(c.Where(i => i != buff).All(i => i.R.Right < buff.R.X && !i.BuffMark));
        var tag = b.Items.Single(i => i.Kind == ItemKind.Tag);
        Assert.True(tag.R.Bottom <= buff.R.Y && tag.R.X <= buff.R.X && tag.R.Right >= buff.R.Right);
    }

    [Fact]
    public void UltSepPutsUltimatesBiggerOnTheLeft()
    {
        // 쿨타임 120초 이상이 궁극기, NO_ULT 의 귀환은 아님
        var c = Build("설정 목록 순서", ultSep: true, sk: [("a", 5, "1"), ("u", 180, "2"), ("귀환", 300, "3")]).Items;
        var u = c.Single(i => i.Idx == 1);
        Assert.Equal(Z * 3 / 2, u.R.Width);
        Assert.True(c.Where(i => i != u).All(i => i.R.Width == Z && i.R.X > u.R.Right));
    }

    [Fact]
    public void RowRankRules()
    {
        static int R(string n, string hk) => BarLayout.RowRank(["u", "v"], n, hk);
        Assert.Equal((0, 1), (R("u", "Space"), R("v", "")));      // 사용자 순서의 이름은 키와 상관없이 그 자리
        Assert.True(2 <= R("a", "f1"));
        // 같은 키면 조합이 뒤, 자판에 없는 키는 맨 뒤
        Assert.True(R("a", "1") < R("b", "Shift+1") && R("b", "Shift+1") < R("c", "2"));
        Assert.True(R("c", "Num.") < R("d", "Mouse4"));
    }
}
