namespace FenvaRen.App;

/// <summary>The built-in System User. It is present even on a brand-new install, so its PIN
/// exists before anyone has configured logins.</summary>
internal static class SystemLogin
{
    public const string Name = "Sam";
    private const string Hash = "<SYSTEM_PIN_HASH>";

    /// <summary>The saved System User record, or the built-in identity when none is saved yet.</summary>
    public static Login Current(Storage store) =>
        store.CurrentLogin() ?? new Login { Name = Name, Hash = Hash };
}
