// SaveDataManager's rules, through its own calls, each test in a game folder of its own.
public class SaveDataTests : IDisposable
{
    /// <summary>
    /// The test process's working directory from before the test, restored by Dispose.
    /// </summary>
    readonly string before = Directory.GetCurrentDirectory();

    public SaveDataTests()
    {
        // Each test runs in a fresh game folder as the working directory, with onlineMode on. Both
        // are process-wide, which is why the assembly turns off parallel tests.
        Directory.SetCurrentDirectory(Game.Folder());
        GameData.onlineMode = true;
    }

    public void Dispose() => Directory.SetCurrentDirectory(before);

    [Fact]
    public void EachPlayersSaveIsReadBackAsWritten()
    {
        // alice has no save yet, so these are the defaults: story 11 unlocked, no last check date,
        // speed 1.
        SaveDataManager.Load("alice");
        Assert.Equal(new[] { "11" }, SaveDataManager.saveData.storyUnlocked);
        Assert.Null(SaveDataManager.saveData.last_check_date);
        Assert.Equal(1f, SaveDataManager.saveData.settings.scrollSpeed);
        SaveDataManager.saveData.settings.scrollSpeed = 1.5f;
        SaveDataManager.saveData.news.Add(new News { title = "t", date = "d", text = "x" });
        SaveDataManager.Save("alice");
        SaveDataManager.Load("bob");
        Assert.Equal(1f, SaveDataManager.saveData.settings.scrollSpeed);
        SaveDataManager.saveData.storyUnlocked.Add("12");
        SaveDataManager.Save("bob");

        // Each save comes back with only its own changes: alice's speed and news, and bob's extra
        // unlock.
        SaveDataManager.Load("alice");
        Assert.Equal(1.5f, SaveDataManager.saveData.settings.scrollSpeed);
        Assert.Equal("x", Assert.Single(SaveDataManager.saveData.news).text);
        Assert.Equal(new[] { "11" }, SaveDataManager.saveData.storyUnlocked);
        SaveDataManager.Load("bob");
        Assert.Equal(new[] { "11", "12" }, SaveDataManager.saveData.storyUnlocked);

        // last_login is cleared in memory, so the value read back must come from the players file.
        SaveDataManager.playerData.last_login = "bob";
        SaveDataManager.SavePlayers();
        SaveDataManager.playerData.last_login = null;
        SaveDataManager.LoadPlayers();
        Assert.Equal("bob", SaveDataManager.playerData.last_login);
    }

    [Fact]
    public void OfflineNothingIsWritten()
    {
        // Offline, Load and Save leave the disk untouched; not even the SaveData folder is
        // created.
        GameData.onlineMode = false;
        SaveDataManager.Load("alice");
        SaveDataManager.Save("alice");
        Assert.False(Directory.Exists("Assets/SaveData"));
    }

    [Fact]
    public void ScoreAndResultAreTheBestOfThatSongAndDifficulty()
    {
        SaveDataManager.Load("alice");
        SaveDataManager.saveData.records.Add(new SaveDataManager.Record { songId = "0", difficulty = "NORMAL", score = 800, result = "B" });
        SaveDataManager.saveData.records.Add(new SaveDataManager.Record { songId = "0", difficulty = "NORMAL", score = 950, result = "S" });
        SaveDataManager.saveData.records.Add(new SaveDataManager.Record { songId = "0", difficulty = "HARD", score = 990, result = "SS" });
        // The best NORMAL score for song 0 is 950, because the HARD record's 990 does not count.
        Assert.Equal(950, SaveDataManager.GetScore("0", "NORMAL"));
        Assert.Equal("S", SaveDataManager.GetResult("0", "NORMAL"));
        // A song with no record gives 0 and an empty result.
        Assert.Equal(0, SaveDataManager.GetScore("1", "NORMAL"));
        Assert.Equal("", SaveDataManager.GetResult("1", "NORMAL"));
    }
}
