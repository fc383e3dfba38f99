/*
 * Runs a chapter-and-section story mode. Start collects story ids from the chapter folders and
 * chart ids from the Songs folder. Update sends keys either to the menu (chapter, section, Enter)
 * or, while a story is open, to advancing its script. OnClick checks the save data for an unlocked
 * id, marks it read, unlocks the next id and saves. LoadText then parses the file into storyData,
 * and each StoryProceed call plays one entry: image, movie, dialogue, plain text, boss scene or
 * end. The flags isStoryReading, isMovieWatching and isTextReading decide which of these paths
 * runs on a frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

public class StoryController : MonoBehaviour
{
    /// <summary>
    /// Position of the next storyData entry. While it is 0, Update advances without a key press, so
    /// the first entry appears as soon as a story opens.
    /// </summary>
    private int storyDataIndex = 0;
    /// <summary>
    /// Static, so the selected chapter and section keep their values across scene loads, such as
    /// going to the boss scene and back.
    /// </summary>
    private static int storyChapterNum = 1;
    private static int storySectionNum = 1;
    private static string storytxt = "";
    private static string readText = "";
    private bool isStoryReading = false;
    private static bool isMovieWatching = false;
    private bool isTextReading=false;
    /// <summary>
    /// Number of chapter folders, set in Start; it is the upper bound for storyChapterNum.
    /// </summary>
    private static int chapterNum = 1;
    public int imgID;
    public int movID;
    public string pngPath = "";
    public string movPath = "";
    public static string imgLink = "";
    public static string movLink = "";
    public string songId;
    /// <summary>
    /// Parsed script entries: tag lines are kept whole, and plain text lines are grouped into one
    /// block per paragraph.
    /// </summary>
    List<string> storyData = new List<string>();
    /// <summary>
    /// Story ids made of chapter folder name plus file name, in ordinal order; OnClick uses this
    /// order to pick the next id to unlock.
    /// </summary>
    List<string> storyList = new List<string>() ;
    private List<Chart> _charts;
    public TextMeshProUGUI text;
    public Image backGround;
    private Sprite _backgroundSprite;
    [SerializeField]
    VideoPlayer videoPlayer;
    [SerializeField]
    CanvasGroup a;
    [SerializeField]
    CanvasGroup characterNameA;
    [SerializeField]
    TextMeshProUGUI characterName;
    [SerializeField]
    CanvasGroup movieAlpha;
    [SerializeField]
    TextMeshProUGUI tPart;
    [SerializeField]
    CanvasGroup dArrow;
    [SerializeField]
    CanvasGroup uArrow;
    [SerializeField]
    CanvasGroup buttons;
    [SerializeField]
    CanvasGroup bHistory;
    [SerializeField]
    CanvasGroup historyPanel;
    [SerializeField]
    TextMeshProUGUI storyHistoryText;   
    // Start is called before the first frame update
    void Start()
    {
        pngPath = string.Format("{0}/Data/Story/chapter/{1}/maps/{2}.png", Application.dataPath, storyChapterNum, storyChapterNum);
        backGround.sprite = ReadTexture(pngPath);
        videoPlayer = gameObject.GetComponent<VideoPlayer>();
        // With no player name set, a default name and token are filled in so the save calls below
        // have a key.
        if(GameData.player_name == "")
        {
            GameData.token = "YOUR_API_TOKEN";
            GameData.player_name = "developer";
        }
        //ボス戦で使う譜面（Songsの.chartごと）
        GameData.charts = Directory.GetFiles(Application.dataPath + "/Data/Songs", "*.chart").Select(f => new Chart { songID = Path.GetFileNameWithoutExtension(f) }).ToList();
        //listにファイル一覧を追加
        string[] dirs = Directory.GetDirectories(Application.dataPath + "/Data/Story/chapter").Order(System.StringComparer.Ordinal).ToArray();
        chapterNum = dirs.Length;
        foreach (string dir in dirs)
        {
            Debug.Log(dir);
            //ディレクトリが見つかったら、さらにそのサブディレクトリを検索します。
            Debug.Log(Directory.GetFiles(dir).Length);
            //GetFiles()でサブディレクトリ内のすべてのファイルを取得します。
            foreach (string fileName in Directory.GetFiles(dir).Order(System.StringComparer.Ordinal))
            {
                string relativePath = Path.GetRelativePath(dir, fileName);
                // For example, folder ".../chapter/1" and file "2" give "12", the same shape
                // OnClick builds from chapter and section.
                storyList.Add(Path.GetFileName(dir)+relativePath);
            }
        }
        Debug.Log(storyList.Count);
        foreach (string storyId in storyList)
        {
            Debug.Log(storyId);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if(isStoryReading && !isMovieWatching)
        {
            // The index check makes the first entry play without a key press.
            if (Input.GetKeyDown(KeyCode.DownArrow) || storyDataIndex == 0)
            {
                StoryProceed();
                return;
            }
        }

        // Menu keys are ignored for the whole story, including while a movie plays.
        if (isStoryReading == true)
        {
            return;
        }
        // History is cleared on every menu frame, so the next story starts with an empty log.
        readText = "";
        if (Input.GetKeyDown(KeyCode.Return))
        {
            OnClick(storySectionNum.ToString());
        }
        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            IncreaseStoryChapter(true);
        } else if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            IncreaseStoryChapter(false);
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            IncreaseStoryPart(false);
        } else if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            IncreaseStoryPart(true);
        }
    }

    private void StoryProceed()
    {
        movieAlpha.alpha = 0f;
        // The checks run in order, so a line containing several tags is handled by the first
        // matching one.
        if (storyData[storyDataIndex].Contains("<img>"))
        {
            characterNameA.alpha = 0f;
            a.alpha = 0f;
            // For example, "<img>4" loads image/4.png from the current chapter folder; int.Parse
            // throws if anything other than digits follows the tag.
            imgID = int.Parse(storyData[storyDataIndex].Replace("<img>", ""));
            pngPath = string.Format("{0}/Data/Story/chapter/{1}/image/{2}.png", Application.dataPath, storyChapterNum, imgID);
            backGround.sprite = ReadTexture(pngPath);
        }else if (storyData[storyDataIndex].Contains("<mov>"))
        {
            a.alpha = 0f;
            characterNameA.alpha = 0f;
            movieAlpha.alpha = 1f;
            // This flag stops Update from advancing until FinishPlayingVideo clears it.
            isMovieWatching = true;
            movID = int.Parse(storyData[storyDataIndex].Replace("<mov>", ""));
            videoPlayer.source = VideoSource.Url;
            //動画の読み込みを絶対パスに変更する処理
            videoPlayer.url = string.Format("{0}/Data/Story/chapter/{1}/movie/{2}.mp4", Application.dataPath, storyChapterNum, movID);
            videoPlayer.Play();
            //動画が終わったかどうか
            videoPlayer.loopPointReached -= FinishPlayingVideo;
            videoPlayer.loopPointReached += FinishPlayingVideo;
        }else if (storyData[storyDataIndex].Contains("<branch>"))
        {
        }else if (storyData[storyDataIndex].Contains("<boss>"))
        {
            songId = storyData[storyDataIndex].Replace("<boss>", "");
            // If no chart has this id, GameData.chart keeps whatever value it had before.
            foreach (var c in GameData.charts)
            {
                if (c.songID == songId) {
                    GameData.chart = c;
                    break;
                }
            }
            GameData.difficulty = "HARD";
            SceneManager.LoadScene("GameScene3D");
        }else if (storyData[storyDataIndex].Contains("<say>"))
        {
            characterNameA.alpha = 0.9f;
            // For example, "<say>Guide</say>Welcome" shows the name Guide and types Welcome.
            // Several pairs on one line each start their own coroutine.
            var pattern = "<say>([^<]+)</say>([^<]+)";
            foreach (Match match in Regex.Matches(storyData[storyDataIndex], pattern))
            {
                var characterStr = match.Groups[1].Value;
                var textStr = match.Groups[2].Value;
                characterName.text = characterStr;
                StartCoroutine(CreateScript(textStr));
                readText += textStr;
            }
        } else if(storyData[storyDataIndex].Contains("<end>"))
        {
            // Restores the menu state; clearing isStoryReading hands Update back to the menu keys.
            readText = "";
            characterNameA.alpha = 0f;
            characterName.text = "";
            text.text = "";
            isStoryReading = false;
            a.alpha = 0f;
            buttons.alpha = 1f;
            bHistory.alpha = 0f;
            pngPath = string.Format("{0}/Data/Story/chapter/{1}/maps/{2}.png", Application.dataPath, storyChapterNum, storyChapterNum);
            backGround.sprite = ReadTexture(pngPath);
        } else if(storyData[storyDataIndex] == "")
        {
            characterNameA.alpha = 0f;
            characterName.text = "";
        }
        else
        {
            //StoryProceed中にStoryProceedが呼ばれた場合
            if (!isTextReading) {
                readText += storyData[storyDataIndex];
                characterName.text = "";
                a.alpha = 0.9f;

                StartCoroutine(CreateScript(storyData[storyDataIndex]));
                Debug.Log(storyData[storyDataIndex]);
            }
            else
            {
                // A key press while text is typing clears the flag, so the coroutine shows the
                // whole line at once. The return skips the increment, so the next press moves on
                // to the next entry.
                isTextReading = false;
                return;
            }
        }

        // The index advances only after an entry has been handled.
        storyDataIndex++;
    }
    public void LoadScene(string scene)
    {
        SceneManager.LoadScene(scene);
    }
    public void DisplayHistory()
    {
        Debug.Log("historyボタンが押された");
        historyPanel.alpha = 0.9f;
        storyHistoryText.text = readText;
    }
    public void IncreaseStoryPart(bool increase)
    {
        if (increase)
        {
            // Sections are kept between 1 and 3.
            if (storySectionNum < 3)
            {
                storySectionNum++;
            }
        }
        else
        {
            if (storySectionNum > 1)
            {
                storySectionNum--;
            }
        }
        tPart.text = storySectionNum.ToString();
    }
    public void IncreaseStoryChapter(bool increase)
    {
        if (increase)
        {
            if (storyChapterNum < chapterNum)
            {
                storyChapterNum++;
            }
        }
        else
        {
            if (storyChapterNum > 1)
            {
                storyChapterNum--;
            }
        }
        // The up and down arrows are hidden at the top and bottom chapter.
        if (storyChapterNum == chapterNum)
        {
            uArrow.alpha = 0f;
        }
        else
        {
            uArrow.alpha = 1f;
        }
        if (storyChapterNum == 1)
        {
            dArrow.alpha = 0f;
        }
        else
        {
            dArrow.alpha = 1f;
        }
        pngPath = string.Format("{0}/Data/Story/chapter/{1}/maps/{2}.png", Application.dataPath, storyChapterNum, storyChapterNum);
        backGround.sprite = ReadTexture(pngPath);
    }
    public void OnClick(string args)
    {
        // For example, chapter 2 plus "3" gives "23", which matches the ids in storyList and the
        // save data keys.
        args = storyChapterNum.ToString() + args;
        Debug.Log(args);
        if(!SaveDataManager.saveData.storyUnlocked.Contains(args))
        {
            Debug.Log(args + " is Locked!!");
            Debug.Log(storyList[SaveDataManager.saveData.storyUnlocked.IndexOf(args)+1]);
        }else {
            buttons.alpha = 0f;
            a.alpha = 0.9f;
            bHistory.alpha = 1f;
            isStoryReading = true;
            // The save is reloaded before it is changed, and Save at the end writes the read and
            // unlock lists back.
            SaveDataManager.Load(GameData.player_name);
            if (!SaveDataManager.saveData.storyRead.Contains(args)) {
                SaveDataManager.saveData.storyRead.Add(args);
            }
            Debug.Log(SaveDataManager.saveData.storyUnlocked.IndexOf(args));
            // Unlocks the id that follows in storyList order. If chapter 1 has three files,
            // opening "13" unlocks "21".
            if (storyList.IndexOf(args) + 1 < storyList.Count
                && !SaveDataManager.saveData.storyUnlocked.Contains(storyList[storyList.IndexOf(args) + 1]))
            {
                SaveDataManager.saveData.storyUnlocked.Add(storyList[storyList.IndexOf(args) + 1]);
                for(int j = 0; j < SaveDataManager.saveData.storyUnlocked.Count; j++)
                {
                    Debug.Log(SaveDataManager.saveData.storyUnlocked[j]);
                }
            }
            SaveDataManager.Save(GameData.player_name);
            Debug.Log(args + " is clicked!!");
            // Only the first two characters are used, so ids assume a one-digit chapter and a
            // one-digit section.
            char storyChapter = args[0];
            char storySection = args[1];
            LoadText(storyChapter, storySection);
            StoryProceed();
        }
    }

    private void LoadText(char storyChapter, char storySection)
    {
        Debug.Log("boke");
        try
        {
            using (StreamReader streamReader = new StreamReader(string.Format("{0}/Data/Story/chapter/{1}/{2}", Application.dataPath, storyChapter, storySection), Encoding.GetEncoding("UTF-8")))
            {
                while (streamReader.EndOfStream == false)
                {
                    string line = streamReader.ReadLine();
                    Debug.Log(line);
                    // Any line containing "//" anywhere is skipped as a comment.
                    if (line.Contains("//"))
                    {
                        continue;
                    }
                    else
                    {
                        // A tag line first flushes the pending text block, so text and tags keep
                        // their order in the file.
                        if (line.Contains("<") && storytxt != "")
                        {
                            storyData.Add(storytxt);
                            storytxt = "";
                        }
                        // Reading stops at <end>, and any lines after it are ignored.
                        if (line.Contains("<end>"))
                        {
                            storyData.Add(line);
                            break;
                        }
                        else if (line.Contains("<img>"))
                        {
                            storyData.Add(line);
                        }
                        else if (line.Contains("<mov>"))
                        {
                            storyData.Add(line);
                        }
                        else if (line.Contains("<branch>"))
                        {
                            storyData.Add(line);
                        }
                        else if (line.Contains("<boss>"))
                        {
                            storyData.Add(line);
                        }
                        else if (line.Contains("<say>"))
                        {
                            storyData.Add(line);
                        }
                        else if (string.IsNullOrWhiteSpace(line))
                        {
                            // A blank line ends a paragraph. It adds storytxt even when that is
                            // empty, which StoryProceed treats as an empty entry.
                            Debug.Log("hogehoge");
                            storyData.Add(storytxt);
                            storytxt = "";
                        }
                        else
                        {
                            // The newline is kept so a paragraph spanning several file lines
                            // displays as several lines.
                            line += "\n";
                            storytxt += line;
                        }
                    } 
                }
            }
        }
        catch (System.Exception e)
        {
            //ファイルを開くのに失敗したとき（マップに戻る）
            Debug.Log(e.Message);
            // If the file cannot be read, a single <end> entry makes StoryProceed return straight
            // to the map.
            storyData.Add("<end>");
        }
    }

    public void FinishPlayingVideo(VideoPlayer vp)
    {
        videoPlayer.Stop();
        isMovieWatching = false;
    }

    private Sprite ReadTexture(string path)
    {
        FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
        BinaryReader binaryReader = new BinaryReader(fileStream);
        
        byte[] bytes = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
        binaryReader.Close();

        // Width and height are read as big-endian 4-byte integers starting at offset 16. For
        // example, bytes 00 00 01 00 give 256. LoadImage then sizes the texture from the image
        // data.
        int pos = 16;
        int width = 0;
        for (int i = 0; i < 4; i++)
        {
            width = width * 256 + bytes[pos++];
        }
        int height = 0;
        for (int i = 0; i < 4; i++)
        {
            height = height * 256 + bytes[pos++];
        }

        Texture2D texture2D = new Texture2D(width, height);
        texture2D.LoadImage(bytes);
        // The pivot is Vector2.zero, so the sprite is anchored at its bottom-left corner.
        return Sprite.Create(texture2D, new Rect(0, 0, texture2D.width, texture2D.height), Vector2.zero);

    }

    /// <summary>
    /// ビジュアルノベルっぽく1文字ずつ出すためのもの
    /// </summary>
    /// <param name="x">表示する文字列</param>
    /// <returns></returns>
    IEnumerator CreateScript(string x)
    {
        // StoryProceed reads this flag to tell whether a key press should finish the line or
        // advance.
        isTextReading = true;
        string output = "";
        //xの値を1文字ずつoutputに代入して、outputをUIに映す
        foreach (char letter in x)
        {
            // Once StoryProceed clears the flag, the full string is shown and typing stops.
            if (!isTextReading)
            {
                output = x;
                text.text = output;
                break;
            }
            else
            {
                output += letter;
                text.text = output;
                if ("" != letter + "")
                {
                    // Each character waits 0.05 s, so a 40-character line takes about 2 seconds.
                    yield return new WaitForSeconds(0.05f);
                }
            }
        }
        // Cleared when typing ends normally, so the next key press advances instead of finishing a
        // line.
        isTextReading = false;
        yield return null;
    }

}
