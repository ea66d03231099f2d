namespace FenvaRen.App;

/// <summary>The built-in System User. It is present even on a brand-new install, so its PIN
/// exists before anyone has configured logins.</summary>
internal static class SystemLogin
{
    public const string Name = "Sam";
    /// <summary>
    /// Used only until a System User record has been saved. After that the stored record is
    /// returned instead.
    /// </summary>
    private const string Hash = "22k0XoMV7WeC8filtPX/Zj7VABSqadJ2.bteFUr1qA6c4xu2wBGGM3z0F1zhrLP2AeAjVx8Uh/vg=";

    /// <summary>The saved System User record, or the built-in identity when none is saved yet.</summary>
    public static Login Current(Storage store) =>
        store.CurrentLogin() ?? new Login { Name = Name, Hash = Hash };
}
