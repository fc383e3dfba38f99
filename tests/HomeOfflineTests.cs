// HomeScene and Test_pelrelio1 with no network (GAME_PORTAL_URL unset), as a player clicks.
public class HomeOfflineTests
{
    /// <summary>
    /// Writes a players list whose last_login is carol, and a save for carol with non-default
    /// settings, then returns the SaveData folder. The player process runs with dir as its working
    /// directory, so these files sit under the Assets folder it reads.
    /// </summary>
    static string Saves(string dir)
    {
        string saves = Path.Combine(dir, "Assets/SaveData");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "players.json"), "{\"last_login\": \"carol\"}");
        File.WriteAllText(Path.Combine(saves, "carol.json"), "{\"settings\": {\"scrollSpeed\": 1.9, \"judgeCalibration\": -5, \"bgmVol\": 0.4, \"seVol\": 0.6, \"isKeyTypeDefault\": false}}");
        return saves;
    }

    [Fact]
    public void OfflineStartLoadsTheLastPlayersSave()
    {
        string dir = Game.Folder();
        Saves(dir);
        // A null portal makes Proc remove GAME_PORTAL_URL, so the stub reports NotReachable. The
        // settings click only gets TMSpeed printed, and reload loads HomeScene a second time.
        string output = Game.Play(dir, null, "OnClick settings", "OnClick reload");
        Assert.Contains("sign_inPanel: hidden", output);
        Assert.Contains("mainUI: shown", output);
        Assert.Contains("bStory: shown, not interactable", output);
        Assert.Contains("bPlayersChart: shown, not interactable", output);
        Assert.Contains("DialogPanel/Text: shown, \"オフラインモードでプレイします。", output);
        Assert.Contains("signOutButton/text: shown, \"Sign in\"", output);
        // 1.9 is carol's scrollSpeed, so the save named by last_login was loaded with no sign-in.
        Assert.Contains("TMSpeed: shown, \"1.9\"", output);
        // After cuts at the last scene-load mark, which belongs to the reload, so the asserts
        // below check only the reloaded scene.
        output = output.After("== scene loaded: HomeScene");
        Assert.Contains("sign_inPanel: hidden", output);
        Assert.Contains("mainUI: shown", output);
        Assert.Contains("bStory: shown, not interactable", output);
        Assert.Contains("signOutButton/text: shown, \"Sign in\"", output);
    }

    [Fact]
    public void SettingsStayInTheirBoundsAndEscapeAppliesThem()
    {
        string dir = Game.Folder();
        string saves = Saves(dir);
        string output = Game.Play(dir, null, "OnClick settings", "OnClick speed-up", "OnClick speed-up", "OnClick offset-down",
            "OnClick offset-up", "set slBgmVol 0.5", "set toggles[0] true", "key Escape");
        Assert.Contains("settingPanel: shown, On-Off=True", output);
        // Two speed-ups from 1.9 show 2 but never 2.1, so 2 is the ceiling.
        Assert.Contains("TMSpeed: shown, \"2\"", output);
        Assert.DoesNotContain("TMSpeed: shown, \"2.1\"", output);
        Assert.Contains("TMjudgeTiming: shown, \"-4.99\"", output);
        // This is searched only after the toggle line, so On-Off=False shows that Escape closed
        // the panel.
        Assert.Contains("settingPanel: shown, On-Off=False", output.After("toggles[0]: shown, on"));

        // A fresh run starts again from 1.9 because nothing was written offline. Fifteen steps of
        // 0.1 would reach 0.4, but the value stops at 0.5.
        output = Game.Play(dir, null, "OnClick settings", "OnClick speed-down", "OnClick speed-down", "OnClick speed-down", "OnClick speed-down",
            "OnClick speed-down", "OnClick speed-down", "OnClick speed-down", "OnClick speed-down", "OnClick speed-down", "OnClick speed-down",
            "OnClick speed-down", "OnClick speed-down", "OnClick speed-down", "OnClick speed-down", "OnClick speed-down");
        Assert.Contains("TMSpeed: shown, \"0.5\"", output);
        Assert.DoesNotContain("TMSpeed: shown, \"0.4", output);
        // The file still holds 1.9 after both runs, so neither Escape nor the speed clicks saved
        // anything offline.
        Assert.Contains("\"scrollSpeed\": 1.9", File.ReadAllText(Path.Combine(saves, "carol.json")));
    }

    [Fact]
    public void ScenesPanelsAndLinks()
    {
        string dir = Game.Folder();
        string output = Game.Play(dir, null, "OnClick PlayerChart", "OnClick Cancel_PlayerChart", "OnClick network", "OnClick update",
            "OnClick close_update", "closeDialog", "OnClick PlayerChart", "OnClick Play_PlayerChart", "closeDialog");
        Assert.Contains("playerChartPanel: shown", output);
        Assert.Contains("playerChartPanel: hidden", output.After("Cancel"));
        // After ReplaceLineEndings, the trailing newline pins the end of the root URL, so the
        // longer mypage URL cannot match this by prefix.
        Assert.Contains("OpenURL: https://game-portal.example/\n", output.ReplaceLineEndings("\n"));
        Assert.Contains("OpenURL: https://game-portal.example/mypage/", output);
        Assert.Contains("DialogPanel: hidden", output.After("mypage"));
        Assert.Contains("== scene loaded: PlayerChartSelectScene", output);
        Assert.EndsWith("the game ends here (GameData.chart: , difficulty: ).", output.Trim());

        foreach (var (button, scene) in new[] { ("song_select", "SongSelectionScene"), ("EditChart", "ChartMakerScene_restricted"), ("reload", "HomeScene") })
            Assert.Contains("== scene loaded: " + scene, Game.Play(dir, null, "OnClick " + button).After("== scene loaded: HomeScene"));
    }

    [Fact]
    public void FormsCheckTheirFields()
    {
        string dir = Game.Folder();
        // After starts at the last dialog line, so Split('"')[1] is the text between its first
        // pair of quotes. For example, 'Text: shown, "abc"' gives abc.
        string Dialog(params string[] lines) => Game.Play(dir, null, lines).After("DialogPanel/Text: shown, \"").Split('"')[1];
        Assert.Equal("プレイヤー名とパスワードを入力してください。", Dialog("set ifPlayer alice", "OnClick sign-in"));
        // A complete, matching sign-up form. Each case below appends one line that overrides a
        // single field, then clicks createAccount.
        string[] form = { "OnClick sign-up", "set ifPlayer_signup alice", "set ifEmail a@example.com", "set ifPassword1 pw_1", "set ifPassword2 pw_1" };
        Assert.Equal("パスワードが一致しません。", Dialog(form.Append("set ifPassword2 pw_2").Append("OnClick createAccount").ToArray()));
        Assert.Equal("すべて入力してください。", Dialog(form.Append("set ifEmail").Append("OnClick createAccount").ToArray()));
        Assert.Equal("使用できない文字が含まれています。", Dialog(form.Append("set ifPlayer_signup alice!").Append("OnClick createAccount").ToArray()));
    }

    [Fact]
    public void TestSceneLogsScoresAndWritesNothingOffline()
    {
        string dir = Game.Folder();
        // The scene is started directly and offline, and the record it should read sits in a file
        // named only '.json'.
        string save = Path.Combine(dir, "Assets/SaveData/.json");
        Directory.CreateDirectory(Path.GetDirectoryName(save));
        File.WriteAllText(save, "{\"records\": [{\"songId\": \"0\", \"difficulty\": \"NORMAL\", \"score\": 987, \"result\": \"S\"}]}");
        string output = Game.PlayScene(dir, null, "Test_pelrelio1").ReplaceLineEndings("\n");
        Assert.Contains("== scene loaded: Test_pelrelio1\n987\nS\n0\n\n", output);
        // One file in SaveData, with its content unchanged, shows that the scene wrote no save
        // offline.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(save)));
        Assert.StartsWith("{\"records\"", File.ReadAllText(save));
    }
}
