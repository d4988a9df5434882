/*
 * Forwards a key to I18n.T to get the text in the current language.
 */
using ZalraDex.Localization;

namespace ZalraDex.Services;

/// <summary>页面文案：按 key 取当前语言的文本。</summary>
public static class Repo
{
    public static string Tr(string key) => I18n.T(key);
}
