/*
 * Reads and writes JSON files under the game's data folder: players.json for the last signed-in
 * player, and one file per player name with settings, story progress, news, play records and the
 * last check time. Both loads replace the in-memory static object, with a fresh default when the
 * file is absent. Saving a player's file is skipped unless GameData.onlineMode is set, though
 * loading is not. Scores and results are looked up from the loaded records by song and difficulty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

//セーブデータ（Assets/SaveData/以下のJSON）
public static class SaveDataManager
{
    public class PlayerData
    {
        //最後にログインしたプレイヤー
        public string last_login;
    }

    public class Settings
    {
        public float scrollSpeed = 1f;
        public float judgeCalibration = 0f;
        public float bgmVol = 1f;
        public float seVol = 1f;
        public bool isKeyTypeDefault = true;
    }

    //曲・難易度ごとのスコアとリザルト（プレイシーンが書く）
    public class Record
    {
        public string songId;
        public string difficulty;
        public int score;
        public string result = "";
    }

    public class SaveData
    {
        public string password = "";
        public Settings settings = new Settings();
        //ストーリーのID（章+部）。1章1部は最初から解放
        public List<string> storyUnlocked = new List<string>() { "11" };
        public List<string> storyRead = new List<string>();
        public List<News> news = new List<News>();
        public List<Record> records = new List<Record>();
        public string last_check_date;
    }

    public static PlayerData playerData = new PlayerData();
    public static SaveData saveData = new SaveData();

    /// <summary>
    /// Fields are written as well as properties, since every class here except News uses public
    /// fields. Relaxed escaping keeps non-ASCII text such as names readable in the file.
    /// </summary>
    static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static string SaveDir()
    {
        return Application.dataPath + "/SaveData/";
    }

    public static void SavePlayers()
    {
        Directory.CreateDirectory(SaveDir());
        File.WriteAllText(SaveDir() + "players.json", JsonSerializer.Serialize(playerData, options));
    }

    public static void LoadPlayers()
    {
        string path = SaveDir() + "players.json";
        playerData = File.Exists(path) ? JsonSerializer.Deserialize<PlayerData>(File.ReadAllText(path), options) : new PlayerData();
    }

    //オフラインモードではセーブしない
    public static void Save(string player_name)
    {
        if (!GameData.onlineMode)
            return;
        Directory.CreateDirectory(SaveDir());
        File.WriteAllText(SaveDir() + player_name + ".json", JsonSerializer.Serialize(saveData, options));
    }

    //セーブがなければ新しいセーブ
    public static void Load(string player_name)
    {
        string path = SaveDir() + player_name + ".json";
        saveData = File.Exists(path) ? JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path), options) : new SaveData();
    }

    public static int GetScore(string songId, string difficulty)
    {
        Record record = Best(songId, difficulty);
        return record == null ? 0 : record.score;
    }

    public static string GetResult(string songId, string difficulty)
    {
        Record record = Best(songId, difficulty);
        return record == null ? "" : record.result;
    }

    /// <summary>
    /// Several records can exist for one song and difficulty. The highest score wins, and among
    /// equal scores the earliest in the list wins, so GetScore and GetResult describe the same
    /// record. With no match it gives null, which they turn into 0 and an empty result.
    /// </summary>
    static Record Best(string songId, string difficulty)
    {
        return saveData.records.Where(r => r.songId == songId && r.difficulty == difficulty).OrderByDescending(r => r.score).FirstOrDefault();
    }
}
