/*
 * Checks that SettingsService saves settings and reads them back after Reload, hands out a
 * separate copy on each Load, and falls back to defaults when the file is missing or unparsable.
 * It also checks that LockService salts each hash afresh and accepts a password only with its own
 * hash and salt. The lock counts as enabled only while the saved settings hold a hash.
 */
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Tests;

public class SettingsAndLockTests
{
    /// <summary>
    /// This is the settings file inside the temp data folder that TestData sets up.
    /// </summary>
    private static string SettingsFile => Path.Combine(TestData.AppFolder, "settings.json");

    [Fact]
    public void SavedSettingsAreReadBackAfterReload_AndEachLoadIsAFreshCopy()
    {
        var s = SettingsService.Instance.Load();
        s.Language = "en";
        s.DefaultWidth = 333;
        s.FavoriteFriends.Add("MEMO-ABCD");
        SettingsService.Instance.Save(s);

        // Save takes its own snapshot, so this later change never reaches the stored file.
        s.Language = "ja"; // a change after Save stays in the caller's copy
        SettingsService.Instance.Reload();
        var back = SettingsService.Instance.Load();
        Assert.Equal("en", back.Language);
        Assert.Equal(333, back.DefaultWidth);
        Assert.Equal(["MEMO-ABCD"], back.FavoriteFriends);
        // Two Loads return different objects, so editing one copy never changes the other.
        Assert.NotSame(back, SettingsService.Instance.Load());
    }

    [Fact]
    public void MissingOrBrokenFileGivesTheDefaults()
    {
        Directory.CreateDirectory(TestData.AppFolder);
        // Unparsable JSON gives the same defaults as a missing file.
        File.WriteAllText(SettingsFile, "{ not json");
        SettingsService.Instance.Reload();
        var s = SettingsService.Instance.Load();
        Assert.Equal("ko", s.Language);
        Assert.Equal("Ctrl+Shift+N", s.HotkeyNewNote);

        File.Delete(SettingsFile);
        SettingsService.Instance.Reload();
        Assert.Equal("light", SettingsService.Instance.Load().Theme);
    }

    [Fact]
    public void LockVerifiesOnlyTheRightPasswordWithItsOwnSalt()
    {
        var (hash, salt) = LockService.Hash("1234");
        var (_, otherSalt) = LockService.Hash("1234");
        // The same password gets a different salt each time, and a hash verifies only with the
        // salt it was made with.
        Assert.NotEqual(salt, otherSalt);
        Assert.True(LockService.Verify("1234", hash, salt));
        Assert.False(LockService.Verify("1235", hash, salt));
        Assert.False(LockService.Verify("1234", hash, otherSalt));
    }

    [Fact]
    public void LockIsEnabledOnlyWithAStoredHash()
    {
        var s = SettingsService.Instance.Load();
        (s.AppLockHash, s.AppLockSalt) = LockService.Hash("pw");
        SettingsService.Instance.Save(s);
        Assert.True(LockService.IsEnabled());
        // Saving fresh default settings stores no hash, which turns the lock off.
        SettingsService.Instance.Save(new AppSettings());
        Assert.False(LockService.IsEnabled());
    }
}
