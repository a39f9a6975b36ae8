/*
 * The program's version, as jobs.json names it (consts.APP_VERSION); reports and statistics carry it.
 */
namespace Misazo;

/// <summary>프로그램 버전</summary>
public static class Updater
{
    public static string AppVersion => Rules.Root["consts"]!["APP_VERSION"]!.GetValue<string>();
}
