/*
 * The program's version, as jobs.json names it (consts.APP_VERSION); reports and statistics carry it.
 * Check is the start-up update check that the update_check setting switches, run off the UI thread:
 * it asks Url for the newest version ({"version": "...", "url": "..."}), and when that is newer and
 * the user agrees, downloads the program, renames the running exe to .old (Windows allows renaming
 * a running exe), writes the new one in its place and calls restart. UseUrls lets config.json point
 * the three server addresses elsewhere.
 */
namespace Misazo;
using System.Text.Json.Nodes;

/// <summary>프로그램 버전과 시작할 때의 새 버전 확인</summary>
public static class Updater
{
    public static string AppVersion => Rules.Root["consts"]!["APP_VERSION"]!.GetValue<string>();

    /// <summary>
    /// Answers {"version", "url"}; url may be relative to this address. An empty Url disables the
    /// check.
    /// </summary>
    public static string Url = "https://update.example/v1/latest";

    /// <summary>config.json 의 telemetry_url·snap_url·update_url 이 있으면 세 주소를 바꾼다 (없으면 코드의 기본값)</summary>
    public static void UseUrls(JsonObject cfg)
    {
        if (cfg["telemetry_url"] is JsonValue t && t.TryGetValue<string>(out var ts)) Telemetry.Url = ts;
        if (cfg["snap_url"] is JsonValue s && s.TryGetValue<string>(out var ss)) ProblemSnap.Url = ss;
        if (cfg["update_url"] is JsonValue u && u.TryGetValue<string>(out var us)) Url = us;
    }

    /// <summary>
    /// 새 버전 확인 — UI 스레드 밖에서 부른다. 새 버전이면 ask(새 버전)로 묻고, 좋다고 하면 받아서 exe 를
    /// 바꾸고 restart(새 exe 시작 + 종료)를 부른다. 바꿨으면 true. 실패는 log 로 "업데이트 실패: …",
    /// "업데이트 교체 실패: …".
    /// </summary>
    public static bool Check(JsonObject cfg, string exe, Func<string, bool> ask, Action<string> log, Action restart)
    {
        if (string.IsNullOrEmpty(Url) || !Settings.Bool(cfg, "update_check", true)) return false;
        byte[] data;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "misazo-cooldown/" + AppVersion);
            var j = JsonNode.Parse(http.GetStringAsync(Url).GetAwaiter().GetResult());
            var ver = j?["version"]?.ToString() ?? "";
            if (!Version.TryParse(ver, out var nv) || nv <= Version.Parse(AppVersion) || !ask(ver)) return false;
            data = http.GetByteArrayAsync(new Uri(new Uri(Url), j!["url"]!.ToString())).GetAwaiter().GetResult();
            // 깨진 파일(오류 페이지 등)로 바꾸지 않도록 Windows 실행 파일 머리(MZ)를 본다
            if (data.Length < 2 || data[0] != 'M' || data[1] != 'Z') throw new InvalidDataException("받은 파일이 실행 파일이 아님");
        }
        catch (Exception e) { log("업데이트 실패: " + e.Message); return false; }
        var old = exe + ".old";
        try
        {
            if (File.Exists(old)) File.Delete(old);   // 지난번 업데이트가 남긴 것
            File.Move(exe, old);                       // 돌고 있는 exe 도 이름은 바꿀 수 있다
            try { File.WriteAllBytes(exe, data); }
            catch { File.Delete(exe); File.Move(old, exe); throw; }   // 못 쓰면 원래 것으로 되돌림
        }
        catch (Exception e) { log("업데이트 교체 실패: " + e.Message); return false; }
        restart();
        return true;
    }
}
