/*
 * Holds the signed-in user's record as a store. It loads the record from user.json at construction
 * and writes the whole record back after every Set, Update and Reset. Write errors are logged and
 * swallowed, so memory can be ahead of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Storage;
using static ZalraDex.App.Services;

namespace ZalraDex.Stores;

/// <summary>登录用户状态；持久化到 AppPaths.Root/user.json。</summary>
public sealed class UserStore : Store<UserInfo>
{
    private static readonly string FilePath = Path.Combine(AppPaths.Root, "user.json");

    public UserStore() : base(Load()) { }

    public UserInfo Current => State;

    public void Set(UserInfo info)
    {
        Replace(info);
        Save();
    }

    public void Update(Action<UserInfo> mutate)
    {
        Mutate(mutate);
        Save();
    }

    public void Reset()
    {
        // A stored password decides what survives. With one, password, username and display name
        // are kept; without one, all three are blanked.
        var hadCredential = !string.IsNullOrEmpty(State.Password); // 持久身份
        Replace(new UserInfo
        {
            Institutions = new List<Institution>(),
            // 下线只清临时状态，「记住密码」保存的登录凭据保留。
            Password = hadCredential ? State.Password : string.Empty,
            Username = hadCredential ? State.Username : string.Empty,
            UserName = hadCredential ? State.UserName : string.Empty,
            Ip = "--", MachineID = string.Empty,
            Institution = new Institution { PartyGroupName = string.Empty },
            Roles = new Role { RoleTypeName = string.Empty },
        });
        Save();
    }

    private static UserInfo Load()
    {
        var info = JsonFileStore.Load<UserInfo>(FilePath);
        // An empty IP becomes the same "--" placeholder that Reset writes.
        if (string.IsNullOrEmpty(info.Ip)) info.Ip = "--";
        return info;
    }

    private void Save()
    {
        try { JsonFileStore.Save(FilePath, State); }
        catch (Exception ex) { Log.Error(ex, "user.json 写入失败"); }
    }
}
