/*
 * Plain data holders with no behaviour: Skill keeps one skill window's timers and readings,
 * Pending records a fired key awaiting its result, and MsgEvent holds one message-log event.
 */
#pragma warning disable CS0067, CS0169, CS0414, CS8618
namespace Misazo {
/// <summary>스킬 창 하나의 상태.</summary>
public sealed class Skill
{
    public string N = "";         // 이름
    public string Hk = "";        // 단축키 표시
    public double Cd;             // CD(초)
    public double Until;
    public bool Unk;
    public double BuffUntil;
    public double DebuffUntil;
    public double Du;
    public double Bu;
    public double GyCut;
    public double? GyLast;
    public double? Mk;
}

/// <summary>시전 시도 — 키를 쏜 뒤 결과를 기다리는 기록.</summary>
public sealed class Pending
{
    public int K;
    public double T;
    public double Left;
    public bool Chat;
    /// <summary>
    /// Null until a tentative start; otherwise the skill's Until, Unk and DebuffUntil before it.
    /// </summary>
    public (double Until, bool Unk, double DebuffUntil)? Tent;
}

public sealed class MsgEvent
{
    public double T;
    public string Kind = "";
    public GrayImage? Sig;
    public bool Used;
}
}
