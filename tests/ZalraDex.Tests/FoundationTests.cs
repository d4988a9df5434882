/*
 * Tests the app's base services against the temporary data folder: store change notices, settings
 * saved to JSON, recovery from corrupt JSON, language switching and log rotation. The tests share
 * that folder and static state such as I18n and App.Services. For that reason the language test
 * puts Chinese back in a finally block before it checks the Chinese text.
 */
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Logging;
using ZalraDex.Services.Storage;
using ZalraDex.Stores;

namespace ZalraDex.Tests;

public sealed class FoundationTests
{
    [Fact]
    public void StoreChangeReachesSubscribersWithNewVersion()
    {
        var toasts = new ToastStore();
        var seen = new List<int>();
        using var sub = toasts.Subscribe(() => seen.Add(toasts.Version));
        // The same error text is raised twice, yet the asserts expect one notice carrying Version
        // 1 and a single item. So a repeated toast is collapsed and does not bump Version.
        toasts.Error("boom");
        toasts.Error("boom");
        Assert.Equal(new[] { 1 }, seen);
        Assert.Single(toasts.Items);
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        new SettingsStore().Update(s => s.ApiBaseUrl = "http://127.0.0.1:9/");
        // A second SettingsStore reads what the first wrote, which proves the value reached disk.
        // The trailing slash is gone by the time it is read back.
        Assert.Equal("http://127.0.0.1:9", new SettingsStore().Current.ApiBaseUrl);
        // No ".tmp" sibling is left behind after a save.
        Assert.False(File.Exists(AppPaths.SettingsFile + ".tmp"));
    }

    [Fact]
    public void CorruptJsonIsKeptAsideAndDefaultsComeBack()
    {
        var path = Path.Combine(AppPaths.Root, "corrupt-test.json");
        File.WriteAllText(path, "{ not json");
        // Unparsable content makes Load return defaults: Language is "zh-CN".
        var loaded = JsonFileStore.Load<AppSettings>(path);
        Assert.Equal("zh-CN", loaded.Language);
        // The bad text is not lost. It is moved unchanged into a ".corrupt" sibling file.
        Assert.Equal("{ not json", File.ReadAllText(path + ".corrupt"));
    }

    [Fact]
    public void I18nSwitchesLanguageFormatsAndFallsBackToKey()
    {
        var changed = 0;
        Action onChanged = () => changed++;
        I18n.Changed += onChanged;
        try
        {
            I18n.SetLanguage("en-US");
            // Exactly one Changed event per SetLanguage call, and the choice is also written into
            // the shared settings.
            Assert.Equal(1, changed);
            Assert.Equal("en-US", App.Services.Settings.Current.Language);
            // The "{0}" placeholder is filled with the argument rather than left in the text.
            Assert.DoesNotContain("{0}", I18n.T("homePage.searchNoResult", "abc"));
            Assert.Contains("abc", I18n.T("homePage.searchNoResult", "abc"));
            // An unknown key comes back as the key itself.
            Assert.Equal("no.such.key", I18n.T("no.such.key"));
        }
        finally
        {
            I18n.SetLanguage("zh-CN");
            I18n.Changed -= onChanged;
        }
        Assert.Equal("未找到 \"abc\" 的结果", I18n.T("homePage.searchNoResult", "abc"));
    }

    [Fact]
    public void LogServiceWritesAndRotates()
    {
        var file = Path.Combine(AppPaths.LogsDir, "brivivio.log");
        var log = new LogService();
        // A 5 MiB file (5,242,880 zero bytes) is put in place before the first write. The warning
        // should then move it whole to ".1" and start a fresh log that holds the new line.
        File.WriteAllBytes(file, new byte[5 * 1024 * 1024]);
        log.Warn("after rotation");
        Assert.Equal(5 * 1024 * 1024, new FileInfo(file + ".1").Length);
        Assert.Contains("[WRN] after rotation", File.ReadAllText(file));
    }
}
