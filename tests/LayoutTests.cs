using Misazo.App.CoolBar;

public class LayoutTests
{
    [Fact]
    public void Smoke()
    {
        var b = BarLayout.Build([("a", 5, "Q"), ("b", 5, "1")], "", [], 40, true, true, new HashSet<string>());
        Assert.Equal(2, b.Items.Count);
    }
}
