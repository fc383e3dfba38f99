// StoryScene, reached as a player does: signed in (the content check unpacks chapter 1), then `story_scene`.
public class StoryTests : IClassFixture<Portal>
{
    readonly Portal portal;
    public StoryTests(Portal portal) { this.portal = portal; }

    /// <summary>A game folder whose player has signed in once and stays remembered.</summary>
    string SignedIn(string player, string save = null)
    {
        portal.Account(player, "pw_" + player);
        string dir = Game.Folder();
        // A save written before the first sign-in sets which parts the player starts with
        // unlocked.
        if (save != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Assets/SaveData"));
            File.WriteAllText(Path.Combine(dir, "Assets/SaveData", player + ".json"), save);
        }
        Game.Play(dir, portal.Url, Game.SignIn(player, "pw_" + player));
        return dir;
    }

    [Fact]
    public void MapMovesBetweenChaptersAndPartsAndStaysAfterARead()
    {
        string dir = SignedIn("leo", "{\"storyUnlocked\": [\"11\", \"21\"]}");
        string chapters = Path.Combine(dir, "Assets/Data/Story/chapter");
        // Chapter 2 gets chapter 1's image/1.png as both its map and its image, plus chapter 1's
        // three part files. That makes the 160x90 sprite below mark chapter 2's map.
        foreach (string image in new[] { "maps/2.png", "image/1.png" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(chapters, "2", image)));
            File.Copy(Path.Combine(chapters, "1/image/1.png"), Path.Combine(chapters, "2", image));
        }
        foreach (string part in new[] { "1", "2", "3" }) File.Copy(Path.Combine(chapters, "1", part), Path.Combine(chapters, "2", part));
        // IncreaseStoryChapter and IncreaseStoryPart are typed as calls with their argument.
        // Return then starts a read that the four DownArrows finish.
        string output = Game.Play(dir, portal.Url, "OnClick story_scene", "key UpArrow", "IncreaseStoryChapter false",
            "key RightArrow", "key RightArrow", "key RightArrow", "IncreaseStoryPart false", "key UpArrow", "key LeftArrow", "key Return",
            "key DownArrow", "key DownArrow", "key DownArrow", "key DownArrow");
        // After the read the buttons show again, and no 160x90 map is drawn.
        Assert.Contains("buttons: shown, alpha 1", output.After("> key DownArrow"));
        Assert.DoesNotContain("160x90", output.After("> key DownArrow"));
        output = output.From("> key UpArrow").Split("> key Return")[0];
        // Before IncreaseStoryChapter false, the map is chapter 1's 320x180 image with the up
        // arrow at alpha 0.
        Assert.Contains("backGround: shown, fill 1, sprite 320x180\n  uArrow: shown, alpha 0", output.ReplaceLineEndings("\n"));
        output = output.After("> IncreaseStoryChapter false");
        Assert.Contains("backGround: shown, fill 1, sprite 160x90\n  dArrow: shown, alpha 0\n  uArrow: shown, alpha 1", output.ReplaceLineEndings("\n"));
        // Three RightArrows reach part 3, and IncreaseStoryPart false steps back to part 2.
        Assert.Contains("tPart: shown, \"3\"", output);
        Assert.Contains("tPart: shown, \"2\"", output.After("> IncreaseStoryPart false"));
    }

    [Fact]
    public void ReadingAPartUnlocksTheNext()
    {
        string dir = SignedIn("mia");
        // Part 2 is clicked while still locked, then part 1 is read through, then part 2 is opened
        // again once unlocked.
        string output = Game.Play(dir, portal.Url, "OnClick story_scene", "OnClick 2", "OnClick 1", "key DownArrow", "DisplayHistory",
            "key DownArrow", "key DownArrow", "key DownArrow", "OnClick 2", "key DownArrow", "key DownArrow", "key DownArrow", "key DownArrow");
        Assert.Contains("12 is Locked!!", output);
        Assert.DoesNotContain("text: shown", output.From("> OnClick 2").Split("> OnClick 1")[0]);
        output = output.From("> OnClick 1");
        Assert.Contains("text: shown, \"風が吹いていた。\n街はまだ眠っている。\n\"", output.ReplaceLineEndings("\n"));
        Assert.Contains("characterName: shown, \"ミナ\"", output);
        Assert.Contains("storyHistoryText: shown, \"風が吹いていた。\n街はまだ眠っている。\nおはよう、今日もいい天気だね。\"", output.ReplaceLineEndings("\n"));
        Assert.Contains("sprite 320x180", output);
        Assert.Contains("text: shown, \"その日、すべてが始まった。\n\"", output.ReplaceLineEndings("\n"));
        Assert.Contains("buttons: shown, alpha 1", output);
        output = output.After("> OnClick 2");
        // The video path starts with the game folder, because the stub's dataPath is the full path
        // of Assets in the working directory.
        Assert.Contains("VideoPlayer: " + dir + "/Assets/Data/Story/chapter/1/movie/1.mp4", output);
        // The stub video ends on the next frame, so the line after the video shows without
        // waiting.
        Assert.Contains("text: shown, \"映像が終わると、静けさが戻った。\n\"", output.ReplaceLineEndings("\n"));
        string save = File.ReadAllText(Path.Combine(dir, "Assets/SaveData/mia.json"));
        // Reading 11 and then 12 leaves 12 and 13 unlocked, with both listed as read.
        Assert.Matches("\"storyUnlocked\": \\[\\s*\"11\",\\s*\"12\",\\s*\"13\"\\s*\\]", save);
        Assert.Matches("\"storyRead\": \\[\\s*\"11\",\\s*\"12\"\\s*\\]", save);
    }

    [Fact]
    public void BossLineLoadsItsSongAtHard()
    {
        string dir = SignedIn("ned", "{\"storyUnlocked\": [\"11\", \"12\", \"13\"]}");
        // Two part increases from part 1 reach the third unlocked part, whose boss line hands off
        // to song 0 at HARD.
        string output = Game.Play(dir, portal.Url, "OnClick story_scene", "IncreaseStoryPart true", "IncreaseStoryPart true", "key Return", "key DownArrow");
        Assert.Contains("text: shown, \"来るよ、構えて！\"", output);
        Assert.EndsWith("GameScene3D is not in this project: the game ends here (GameData.chart: 0, difficulty: HARD).", output.Trim());
    }

    [Fact]
    public void BackHomeSignedInAndReadAgain()
    {
        // The read runs through, then LoadScene goes home mid-run and the story is opened again;
        // only the output after the LoadScene line is checked.
        string output = Game.Play(SignedIn("oli"), portal.Url, "OnClick story_scene", "OnClick 1", "key DownArrow", "key DownArrow",
            "key DownArrow", "key DownArrow", "LoadScene HomeScene", "OnClick story_scene", "OnClick 1").After("> LoadScene HomeScene");
        Assert.Contains("== scene loaded: HomeScene", output);
        Assert.Contains("mainUI: shown", output);
        Assert.Contains("新曲はなかった", output);
        Assert.Contains("text: shown, \"風が吹いていた。", output.After("> OnClick 1"));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void EachEntryIsReadOnceAndAMissingPartEndsTheRead()
    {
        // Offline and with no sign-in, chapter 1 gets only its map and image, copied from the
        // portal's content, and no part files.
        string dir = Game.Folder();
        string chapter = Path.Combine(dir, "Assets/Data/Story/chapter/1");
        foreach (string image in new[] { "maps", "image" })
        {
            Directory.CreateDirectory(Path.Combine(chapter, image));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Content/story/1", image, "1.png"), Path.Combine(chapter, image, "1.png"));
        }
        string output = Game.PlayScene(dir, null, "StoryScene", "OnClick 1");
        // With the part file missing, clicking part 1 ends the read at once, leaving the history
        // button at alpha 0 and throwing nothing.
        Assert.Contains("bHistory: shown, alpha 0", output.After("> OnClick 1"));
        Assert.DoesNotContain("Exception", output);

        // A hand-written part: a // line, plain lines, a say line with a name, an img line, a
        // blank line and an end line.
        File.WriteAllText(Path.Combine(chapter, "1"), "// test\none\n<say>A</say>two\n<img>1\nthree\n\nfour\n<end>\n");
        output = Game.PlayScene(dir, null, "StoryScene", "OnClick 1", "key DownArrow", "key DownArrow", "key DownArrow DownArrow",
            "key DownArrow", "key DownArrow").ReplaceLineEndings("\n");
        Assert.Contains("> OnClick 1\n", output);
        // Splitting at '> key DownArrow' gives the output after each press in turn. The echo of
        // the double-key line also contains the mark, so piece 3 follows it and shows that it
        // moves only one entry.
        Assert.Contains("text: shown, \"one\n\"", output.Split("> key DownArrow")[0]);
        Assert.Contains("text: shown, \"two\"", output.Split("> key DownArrow")[1]);
        Assert.Contains("sprite 320x180", output.Split("> key DownArrow")[2]);
        Assert.Contains("text: shown, \"three\n\"", output.Split("> key DownArrow")[3]);
        // four comes straight after three, so the blank line is not an entry of its own.
        Assert.Contains("text: shown, \"four\n\"", output.Split("> key DownArrow")[4]);
        Assert.Contains("buttons: shown, alpha 1", output.Split("> key DownArrow")[5]);
    }
}
