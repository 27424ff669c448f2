/*
 * Tests AuthService sign-in and staff rights. They cover a wrong password through LoginForm and
 * the block after repeated failures, permissions held by staff, and how a rights change or the
 * user's own password change ends the open session. The data collection keeps these tests from
 * running alongside others over the same data and the static current session.
 */
namespace RALRANOR.Veresiye.Tests;

[Collection("data")]
public class AuthTests
{
    [Fact]
    public void LoginFormRefusesAWrongPasswordAndBlocksRepeatedFailures()
    {
        TestRoot.Create();
        AuthService.CreateFirstAdmin("yonetici", "Parola123!");
        using var login = new LoginForm();
        login.Show();
        var user = Ui.Field<TextBox>(login, "user"); var pass = Ui.Field<TextBox>(login, "pass");
        // Each attempt fills both boxes, presses the action button and returns the texts of the
        // dialogs the form showed.
        string Attempt(string password)
        {
            user.Text = "YONETICI"; pass.Text = password;
            Ui.Field<Button>(login, "action").PerformClick();
            return Dialogs.Texts(login);
        }
        Assert.Contains("Kullanıcı adı veya şifre hatalı. Lütfen tekrar deneyin.", Attempt("yanlis"));
        // A failed attempt also clears the password box.
        Assert.Equal("", pass.Text);
        // Three more failures make four in total, and the fifth attempt then gets the block
        // message.
        for (int i = 0; i < 3; i++) Attempt("yanlis");
        Assert.Contains("Çok fazla giriş denemesi. 5 dakika sonra tekrar deneyin.", Attempt("yanlis"));
        // Blocked: even the right password is refused until the block ends.
        Assert.Contains("Çok fazla giriş denemesi.", Attempt("Parola123!"));
        Assert.Null(AuthService.CurrentUser);
        // The failed attempts are also logged as security events.
        Assert.Contains(AuthService.RecentSecurityEvents(), e => e.Action == "GIRIS_BASARISIZ");
    }

    [Fact]
    public void StaffHoldOnlyTheirRightsAndLoseTheSessionWhenChanged()
    {
        TestRoot.WithAdmin();
        Assert.True(AuthService.IsAdmin);
        Assert.All(AuthService.PermissionKeys, key => Assert.True(AuthService.Can(key)));
        AuthService.AddStaff("kasiyer", "Kasiyer Ayşe", "Kasa123!", new[] { "SALES", "BHS" });
        var staff = AuthService.ListUsers().Single(u => u.Role == "PERSONEL");
        // Permissions come back sorted, not in the order they were given.
        Assert.Equal(new[] { "BHS", "SALES" }, AuthService.GetPermissions(staff.Id));

        AuthService.Logout();
        Assert.True(AuthService.Login("kasiyer", "Kasa123!"));
        Assert.True(AuthService.Can("SALES"));
        Assert.False(AuthService.Can("REPORTS"));
        Assert.False(AuthService.IsAdmin);
        Assert.Throws<UnauthorizedAccessException>(() => AuthService.RequireAdmin());
        Assert.Throws<UnauthorizedAccessException>(() => AuthService.SetActive(staff.Id, false));
        Assert.True(AuthService.TryRecordOperation("SATIS_TAMAMLANDI", "Fis #42"));
        // The sale number 42 is taken from the detail text "Fis #42".
        Assert.Equal(42, AuthService.RecentSecurityEvents().First().SaleNo);

        // The admin changes the rights (on another machine: one process holds one session): the open staff session ends.
        void Become(AuthService.UserSession? session) => typeof(AuthService).GetField("current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, session);
        AuthService.Logout();
        Assert.True(AuthService.Login("yonetici", "Parola123!"));
        var admin = AuthService.CurrentUser;
        AuthService.Logout();
        Assert.True(AuthService.Login("kasiyer", "Kasa123!"));
        var staffSession = AuthService.CurrentUser;
        Become(admin);
        AuthService.SetPermissions(staff.Id, new[] { "SALES" });
        Become(staffSession);
        // The staff session was made before the change, so it is no longer active and loses even
        // the right that was kept.
        Assert.False(AuthService.SessionIsActive());
        Assert.False(AuthService.Can("SALES"));

        // A disabled account can't sign in; the administrator can't be deleted from the staff tools.
        Become(admin);
        AuthService.SetActive(staff.Id, false);
        // Trying to delete the admin account through DeleteStaff throws.
        Assert.Throws<InvalidOperationException>(() => AuthService.DeleteStaff(admin!.Id));
        AuthService.Logout();
        Assert.False(AuthService.Login("kasiyer", "Kasa123!"));
    }

    [Fact]
    public void OwnPasswordChangeEndsTheSessionAndChecksTheOldPassword()
    {
        TestRoot.WithAdmin();
        // Mismatched new passwords are reported even when the current password is right.
        Assert.Equal((false, "Yeni şifreler eşleşmiyor."), AuthService.ChangePassword("Parola123!", "Yeni12345", "Yeni1234"));
        Assert.Equal((false, "Mevcut şifre hatalı."), AuthService.ChangePassword("yanlis", "Yeni12345", "Yeni12345"));
        Assert.True(AuthService.ChangePassword("Parola123!", "Yeni12345", "Yeni12345").Ok);
        // A successful change ends the current session, and afterwards only the new password signs
        // in.
        Assert.False(AuthService.SessionIsActive());
        AuthService.Logout();
        Assert.False(AuthService.Login("yonetici", "Parola123!"));
        Assert.True(AuthService.Login("yonetici", "Yeni12345"));
    }
}
