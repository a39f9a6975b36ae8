/*
 * Packs one problem report: the part of the SnapRing between s and e as a zip. Chat frames, line
 * crops and experience frames go in as PNG files; a frame that repeats the previous screen is named
 * in the summary only. log.txt holds the log lines, and summary.json the kind, skill, times, the
 * bar's context and what each file is.
 */
namespace Misazo;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>문제 스냅 묶음(zip) 만들기</summary>
public static class SnapBundle
{
    /// <summary>바의 지금 상태: 직업, 메시지 창 영역, 화면 읽기 간격, 마력, 경험치, 스킬별 남은 쿨(초)</summary>
    public sealed record Ctx(string Job, string Region, double ScanMs, double Mana, long Exp, Dictionary<string, double> Left);

    static readonly JsonSerializerOptions Js = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static byte[] Build(SnapRing ring, string kind, string? skill, double tTrig, double s, double e, JsonObject cfg, Ctx ctx)
    {
        using var ms = new MemoryStream();
        var sum = new JsonObject
        {
            ["kind"] = kind, ["skill"] = skill, ["t_trig"] = tTrig, ["s"] = s, ["e"] = e,
            ["v"] = Updater.AppVersion, ["iid"] = cfg["iid"]?.ToString() ?? "",
            ["ctx"] = JsonSerializer.SerializeToNode(ctx, Js),
        };
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var frames = new JsonArray();
            int i = 0;
            foreach (var (t, img, hash) in ring.Frames(s, e))
            {
                string? f = img == null ? null : $"frames/{i++:000}.png";
                if (f != null) Put(zip, f, Png(img!));
                frames.Add(new JsonObject { ["t"] = t, ["hash"] = hash.ToString("x16"), ["file"] = f });
            }
            var lines = new JsonArray();
            i = 0;
            foreach (var (t, img, k, scores, name) in ring.Lines(s, e))
            {
                var f = $"lines/{i++:000}_{k}.png";
                Put(zip, f, Png(img));
                lines.Add(new JsonObject { ["t"] = t, ["kind"] = k, ["name"] = name, ["file"] = f, ["scores"] = JsonSerializer.SerializeToNode(scores) });
            }
            var exps = new JsonArray();
            i = 0;
            foreach (var (t, img, v) in ring.Exps(s, e))
            {
                var f = $"exp/{i++:000}.png";
                Put(zip, f, Png(img));
                exps.Add(new JsonObject { ["t"] = t, ["value"] = v, ["file"] = f });
            }
            var logs = ring.Logs(s, e);
            Put(zip, "log.txt", System.Text.Encoding.UTF8.GetBytes(string.Join("\n", logs.Select(l => $"{l.Item1:0.000} {l.Item2}"))));
            sum["frames"] = frames; sum["lines"] = lines; sum["exps"] = exps; sum["logs"] = logs.Count;
            Put(zip, "summary.json", System.Text.Encoding.UTF8.GetBytes(sum.ToJsonString(Js)));
        }
        return ms.ToArray();
    }

    static void Put(ZipArchive zip, string name, byte[] data)
    {
        using var s = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
        s.Write(data, 0, data.Length);
    }

    /// <summary>RGB 그림 → PNG 바이트</summary>
    public static byte[] Png(RgbImage img)
    {
        using var bmp = new Bitmap(Math.Max(1, img.Width), Math.Max(1, img.Height), PixelFormat.Format24bppRgb);
        var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        var row = new byte[d.Stride];
        for (int y = 0; y < img.Height; y++)
        {
            // RGB → BGR
            for (int x = 0; x < img.Width; x++)
            {
                int p = (y * img.Width + x) * 3;
                row[x * 3] = img.Data[p + 2]; row[x * 3 + 1] = img.Data[p + 1]; row[x * 3 + 2] = img.Data[p];
            }
            Marshal.Copy(row, 0, d.Scan0 + y * d.Stride, d.Stride);
        }
        bmp.UnlockBits(d);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
