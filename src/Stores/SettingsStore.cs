/*
 * Keeps app settings loaded from the settings JSON file. Update mutates the state, notifies
 * subscribers, then writes the whole state back. On load, trailing slashes on ApiBaseUrl are
 * trimmed, so ".../api/" becomes ".../api".
 */
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Storage;

namespace ZalraDex.Stores;

public sealed class SettingsStore : Store<AppSettings>
{
    public SettingsStore() : base(Load()) { }

    public AppSettings Current => State;

    public void Save()
    {
        JsonFileStore.Save(AppPaths.SettingsFile, State);
    }

    public void Update(Action<AppSettings> mutate)
    {
        Mutate(mutate);
        Save();
    }

    private static AppSettings Load()
    {
        var s = JsonFileStore.Load<AppSettings>(AppPaths.SettingsFile);
        s.ApiBaseUrl = s.ApiBaseUrl.TrimEnd('/');
        return s;
    }
}
