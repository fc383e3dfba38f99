// HomeScene with the portal stand-in running and GAME_PORTAL_URL pointing at it, as a player clicks.
public class HomeOnlineTests : IClassFixture<Portal>
{
    /// <summary>
    /// The xunit class fixture gives every test in this class the same portal process, so each test
    /// signs up a player name of its own.
    /// </summary>
    readonly Portal portal;
    public HomeOnlineTests(Portal portal) { this.portal = portal; }

    static string Save(string dir, string player) => File.ReadAllText(Path.Combine(dir, "Assets/SaveData", player + ".json"));

    [Fact]
    public void SignInRefusesAWrongPasswordThenSignsInAndChecksContent()
    {
        portal.Account("dave", "pw_dave");
        string dir = Game.Folder();
        // Both sign-ins go into one run: the wrong password first, then the right one.
        string output = Game.Play(dir, portal.Url, Game.SignIn("dave", "wrong").Concat(Game.SignIn("dave", "pw_dave")).ToArray());
        Assert.Contains("DialogPanel/Text: shown, \"ログインできませんでした．\"", output);
        output = output.After("> OnClick sign-in");
        Assert.Contains("daveでログイン成功", output);
        Assert.Contains("sign_inPanel: hidden", output);
        Assert.Contains("mainUI: shown", output);
        Assert.Contains("最新版です", output);
        // A successful sign-in records dave as last_login and keeps his password in his save.
        // Later runs in a folder like this sign in with no input.
        Assert.Contains("\"last_login\": \"dave\"", File.ReadAllText(Path.Combine(dir, "Assets/SaveData/players.json")));
        Assert.Contains("\"password\": \"pw_dave\"", Save(dir, "dave"));
    }

    [Fact]
    public void NewContentIsDownloadedOnceAndAgainAfterAFailedDownload()
    {
        portal.Account("erin", "pw_erin");
        string dir = Game.Folder();
        string mp3 = Path.Combine(AppContext.BaseDirectory, "Content/songs/1.mp3");
        // With song 1's audio moved out of the portal's content, the portal answers 404 for it.
        // The finally restores the file even if the run throws, since the shared portal and later
        // tests read that folder.
        File.Move(mp3, mp3 + ".away");
        string output;
        try { output = Game.Play(dir, portal.Url, Game.SignIn("erin", "pw_erin")); }
        finally { File.Move(mp3 + ".away", mp3); }
        Assert.Contains("DialogPanel/Text: shown, \"HTTP/1.1 404 Not Found\"", output);
        Assert.Contains("Songs/0.mp3を読み込み", output);
        Assert.False(File.Exists(Path.Combine(dir, "Assets/Data/Songs/1.chart")));

        // This run has no input: the remembered player signs in and the content check runs again.
        // It finds song 0 already downloaded and fetches song 1 with a progress display.
        output = Game.Play(dir, portal.Url);
        Assert.Contains("既にダウンロード済み", output);
        foreach (string file in new[] { "0.chart", "0.mp3", "0.png", "1.chart", "1.mp3", "1.png" })
            Assert.True(File.Exists(Path.Combine(dir, "Assets/Data/Songs", file)), file);
        Assert.Matches("DownloadProgress: shown, \"[0-9.]+%\"", output);
        Assert.Contains("Songs/1.mp3を読み込み", output);
        // The same check adds a news entry to erin's save, sets last_check_date, unpacks story
        // chapter 1 and removes its zip.
        Assert.Contains("ストーリー第1章を公開", Save(dir, "erin"));
        Assert.DoesNotContain("\"last_check_date\": null", Save(dir, "erin"));
        foreach (string file in new[] { "1", "2", "3", "maps/1.png", "image/1.png", "movie/1.mp4" })
            Assert.True(File.Exists(Path.Combine(dir, "Assets/Data/Story/chapter/1", file)), file);
        Assert.False(File.Exists(Path.Combine(dir, "Assets/Data/Story/chapter/1.zip")));

        output = Game.Play(dir, portal.Url);
        Assert.Contains("erinでログイン成功", output);
        Assert.Contains("新曲はなかった", output);
        Assert.Contains("お知らせはなかった", output);
        Assert.Contains("新しいストーリーはなかった", output);
    }

    [Fact]
    public void RememberedPlayerSignsInUntilSignOut()
    {
        portal.Account("fay", "pw_fay");
        string dir = Game.Folder();
        Game.Play(dir, portal.Url, Game.SignIn("fay", "pw_fay"));
        // The previous run left fay remembered, so this run signs in without typing, then reloads
        // and signs out.
        string output = Game.Play(dir, portal.Url, "OnClick reload", "OnClick sign-out");
        Assert.Contains("fayでログイン成功", output);
        // From picks the first HomeScene load after the reload click, ahead of the one that
        // follows sign-out.
        Assert.Contains("新曲を確認中", output.After("> OnClick reload").From("== scene loaded: HomeScene"));
        output = output.After("> OnClick sign-out");
        Assert.Contains("fade: shown, alpha 1", output);
        Assert.Contains("== scene loaded: HomeScene", output);
        output = output.After("== scene loaded: HomeScene");
        Assert.Contains("sign_inPanel: shown", output);
        Assert.Contains("ifPlayer: shown, input \"fay\"", output);
        // Sign-out keeps fay's name in the field but blanks her stored password.
        Assert.Contains("\"password\": \"\"", Save(dir, "fay"));

        // With the stored password blank, the next run makes no sign-in attempt and keeps the main
        // UI hidden.
        output = Game.Play(dir, portal.Url);
        Assert.DoesNotContain("ログイン中", output);
        Assert.Contains("ifPlayer: shown, input \"fay\"", output);
        Assert.Contains("mainUI: hidden", output);
    }

    [Fact]
    public void SignUpVerifiesTheMailedCode()
    {
        string dir = Game.Folder();
        // Proc is used directly, not through Game.Play, so the input can pause for the portal's
        // mail and the player's replies between sends.
        using var player = new Proc("Player.dll", "", dir, portal.Url);
        player.Send("OnClick sign-up", "set ifPlayer_signup gus", "set ifEmail gus@example.com", "set ifPassword1 pw_gus",
            "set ifPassword2 pw_gus", "OnClick createAccount");
        // Code blocks until the portal prints a verification mail for this address.
        string code = portal.Code("gus@example.com");
        player.Send("set ifVerify 0", "OnClick verify");
        // Waiting for the failure message keeps the right code from being typed before the wrong
        // one has been answered.
        player.WaitFor("認証に失敗しました。");
        player.Send("set ifVerify " + code, "OnClick verify");
        string output = player.Finish();
        Assert.Contains("verificationPanel: shown", output);
        output = output.After("> OnClick verify");
        Assert.Contains("gusでログイン成功", output);
        Assert.Contains("verificationPanel: hidden", output);
        Assert.Contains("mainUI: shown", output);
        Assert.Contains("\"password\": \"pw_gus\"", Save(dir, "gus"));
        Assert.Contains("gusでログイン成功", Game.Play(dir, portal.Url));
    }

    [Fact]
    public void SignUpRefusesEveryProductKey()
    {
        string dir = Game.Folder();
        using var player = new Proc("Player.dll", "", dir, portal.Url);
        player.Send("OnClick sign-up", "set ifPlayer_signup hal", "set ifEmail hal@example.com", "set ifPassword1 pw_hal",
            "set ifPassword2 pw_hal", "set ifProductkey ABCD-1234", "OnClick createAccount");
        // Even the correct mailed code fails once a product key was filled in.
        player.Send("set ifVerify " + portal.Code("hal@example.com"), "OnClick verify");
        string output = player.Finish();
        Assert.Contains("DialogPanel/Text: shown, \"認証に失敗しました。\"", output);
        Assert.DoesNotContain("ログイン成功", output);
    }

    [Fact]
    public void ForgottenPasswordIsReset()
    {
        portal.Account("ivy", "pw_ivy");
        string dir = Game.Folder();
        using var player = new Proc("Player.dll", "", dir, portal.Url);
        player.Send("OnClick forgot_password", "set ifForgot_Player nobody", "OnClick forgot_password_send_mail");
        // The run waits for the unknown-name message before trying the real name.
        player.WaitFor("プレイヤー名が間違っています。");
        player.Send("set ifForgot_Player ivy", "OnClick forgot_password_send_mail");
        // The reset code comes from a mail of kind 'password reset', not 'verification'. The two
        // new passwords differ by one letter, which triggers the mismatch.
        player.Send("set ifForgot_Verification_code " + portal.Code("ivy@example.com", "password reset"), "OnClick forgot_password_verify",
            "set ifNewPassword1 new_ivy", "set ifNewPassword2 new_iv", "OnClick reset_password");
        player.WaitFor("パスワードが一致しません。");
        player.Send("set ifNewPassword2 new_ivy", "OnClick reset_password", "OnClick sign-in");
        string output = player.Finish();
        Assert.Contains("forgot_passwordPanel/contents2: shown", output);
        Assert.Contains("reset_passwordPanel: shown", output);
        output = output.After("> OnClick reset_password");
        Assert.Contains("DialogPanel/Text: shown, \"パスワードを変更しました。\"", output);
        // After the reset, the sign-in form already holds the new password, so the final sign-in
        // click needs no typing.
        Assert.Contains("ifPassword: shown, input \"new_ivy\"", output);
        Assert.Contains("ivyでログイン成功", output.After("> OnClick sign-in"));
        Assert.Contains("\"password\": \"new_ivy\"", Save(dir, "ivy"));
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        portal.Account("jay", "pw_jay");
        string dir = Game.Folder();
        // From the default speed of 1, one speed-up gives 1.1. The second settings click closes
        // the panel, and the next run expects both values back.
        Game.Play(dir, portal.Url, Game.SignIn("jay", "pw_jay").Concat(new[] { "OnClick settings", "OnClick speed-up", "set slSeVol 0.25", "OnClick settings" }).ToArray());
        string output = Game.Play(dir, portal.Url, "OnClick settings");
        Assert.Contains("TMSpeed: shown, \"1.1\"", output);
        Assert.Contains("slSeVol: shown, value 0.25", output);
    }

    [Fact]
    public void OfflineModeButtonLeavesTheSignInPanel()
    {
        // The portal is reachable here, yet offlineMode gives the same offline home screen as
        // having no network.
        string output = Game.Play(Game.Folder(), portal.Url, "OnClick offlineMode");
        Assert.Contains("sign_inPanel: shown", output);
        output = output.After("> OnClick offlineMode");
        Assert.Contains("sign_inPanel: hidden", output);
        Assert.Contains("bStory: shown, not interactable", output);
        Assert.Contains("signOutButton/text: shown, \"Sign in\"", output);
    }

    [Fact]
    public void NewerVersionShowsTheUpdatePanel()
    {
        // A separate portal that reports a newer latest version. The using declaration disposes it
        // at the end of the test, which kills its process.
        using var newer = new Portal("--LatestVersion 1.1");
        newer.Account("kim", "pw_kim");
        Assert.Contains("updatePanel: shown", Game.Play(Game.Folder(), newer.Url, Game.SignIn("kim", "pw_kim")));
    }
}
