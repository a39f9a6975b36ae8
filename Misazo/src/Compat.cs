/*
 * The few newer .NET members the sources call that neither net48 nor the Polyfill package has,
 * added as C# 14 extension members so the callers stay as written. The program compiles this same
 * file into its own assembly, since the members are internal.
 */
using System.Numerics;

namespace System;

/// <summary>net48에 없는 최신 API 몇 개 (호출부는 그대로 둔다)</summary>
internal static class Compat
{
    extension(Environment)
    {
        public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Array)
    {
        public static void Fill<T>(T[] a, T v) { for (int i = 0; i < a.Length; i++) a[i] = v; }
        public static void Clear(Array a) => Array.Clear(a, 0, a.Length);
    }

    extension(BitOperations)
    {
        public static int PopCount(uint v) { int n = 0; for (; v != 0; v &= v - 1) n++; return n; }
    }

    extension(ref HashCode h)
    {
        public void AddBytes(ReadOnlySpan<byte> bytes) { foreach (var b in bytes) h.Add(b); }
    }
}
