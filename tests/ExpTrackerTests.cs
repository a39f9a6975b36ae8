/*
 * ExpTracker on readings every half second: a drop past the 4-billion counter counts as a rollover
 * with its gain, an exchange-sized drop as spending, and the rules around them: small drops, a
 * one-tick misread, and a drop that waits for a rise.
 */
using Misazo;

public class ExpTrackerTests
{
    /// <summary>0.5초마다 읽은 값을 넣고 나온 결과를 더한다</summary>
    static ExpRes Feed(ExpTracker x, double t0, params double[] eok)
    {
        var sum = new ExpRes(0, 0, 0);
        for (int i = 0; i < eok.Length; i++)
            if (x.Feed((long)(eok[i] * 1e8), t0 + i * ExpTracker.Every) is { } r)
                sum = new ExpRes(sum.Gain + r.Gain, sum.Conv + r.Conv, sum.Spent + r.Spent);
        return sum;
    }

    [Fact]
    public void RolloverCountsGainAndFourUnits()
    {
        var x = new ExpTracker();
        x.Start(0);
        var r = Feed(x, 0, 39.0, 39.5, 1.0, 1.2, 1.4, 1.6);
        // 39억 → 40억을 넘겨 1.4억: 번 것은 1억 + 1.4억
        Assert.Equal(new ExpRes(240_000_000, 4, 0), r);
        Assert.Equal((240_000_000L, 4), (x.HuntNow!.Gained, x.HuntNow.Conv));
    }

    [Fact]
    public void ExchangeDropIsSpending()
    {
        var x = new ExpTracker();
        x.Start(0);
        Assert.Equal(new ExpRes(0, 0, 2_000_000_000), Feed(x, 0, 27, 27, 27, 7, 7, 7, 7));
        Assert.Equal(0, x.HuntNow!.Gained);
    }

    [Fact]
    public void SmallDropIsSpentAtOnce() =>
        Assert.Equal(new ExpRes(0, 0, 10_000_000), Feed(new ExpTracker(), 0, 10, 10, 9.9, 9.9));

    [Fact]
    public void OneTickMisreadIsIgnored()
    {
        var x = new ExpTracker();
        Assert.Equal(new ExpRes(0, 0, 0), Feed(x, 0, 10, 10, 2, 10, 10, 10));
        Assert.Equal(1_000_000_000, x.Cur);
    }

    [Fact]
    public void UndecidedDropWaitsForRise()
    {
        // 오르지 않고 멈춰 있던 통이 떨어짐: 다시 오르면 넘김, 20초 동안 안 오르면 쓴 것
        double[] drop = [35, 35, 35, 3, 3, 3, 3];
        var up = new ExpTracker();
        Assert.Equal(new ExpRes(900_000_000, 4, 0), Feed(up, 0, [.. drop, 4, 4, 4]));
        var idle = new ExpTracker();
        Assert.Equal(new ExpRes(0, 0, 3_200_000_000), Feed(idle, 0, [.. drop, .. Enumerable.Repeat(3.0, 40)]));
        // 영역을 다시 고르면 기다리던 떨어짐도 버린다: 그 뒤 오른 것만 센다
        var gap = new ExpTracker();
        Feed(gap, 0, drop);
        gap.ResetRead();
        Assert.Equal(new ExpRes(50_000_000, 0, 0), Feed(gap, 10, 4, 4, 4.5, 4.5));
    }
}
