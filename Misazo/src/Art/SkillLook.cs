/*
 * What the cell and UI art need to draw one skill: its name, the glyph shown when no icon exists,
 * the base colour, the hotkey label, the cooldown in seconds and an optional image path ("" for
 * none).
 */
using System.Drawing;

namespace Misazo.Art;

/// <summary>스킬 하나의 그림 재료 (이름·글자·색·단축키·쿨·그림 경로)</summary>
public sealed record SkillLook(string N, string G, Color C, string Hk, double Cd, string Img);
