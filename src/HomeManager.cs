/*
 * Runs the home scene. On start it picks one of three paths: sign in automatically as the last
 * saved player, play offline, or return to a session that is already signed in. Then it fades the
 * screen in. UI buttons reach OnClick through a string key, and the account cases start coroutines
 * that post forms to the game server and switch panels on the reply. After a sign-in succeeds,
 * Check_Songs_and_News fetches songs and story chapters that are not yet on disk, stores any news,
 * and UpdateCheck then compares the server's version text. State that lasts across scenes lives in
 * the static GameData and SaveDataManager, and the token a sign-in stores in GameData.token is
 * what later requests send.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using System.IO;
using System.Text.RegularExpressions;
using System;
using System.Linq;
using System.Text.Json;
using System.IO.Compression;


/// <summary>
/// Start calls GetComponent on settingPanel, mainUI, fade and mainUI_blackOut, so those inspector
/// references must be assigned or the scene fails when it loads.
/// </summary>
public class HomeManager : MonoBehaviour
{
    /// <summary>
    /// Set only in Main, from Unity's reachability check. That check reports whether a network
    /// route exists, not whether the server answers.
    /// </summary>
    bool online;

    //各種Panel
    public GameObject sign_inPanel, sign_upPanel, verificationPanel, forgot_passwordPanel, forgot_password_verifyPanel, reset_passwordPanel, mainUI, settingPanel, songDownloadPanel;

    //settingPanel
    Animator settingAnim;
    /// <summary>
    /// True while the settings panel is open. OnClick("settings") and the Escape check in Update
    /// both read it to choose between opening the panel and applying it.
    /// </summary>
    bool setting_On;
    /// <summary>
    /// Only element 0 is read or written here, and it holds the key type setting.
    /// </summary>
    public Toggle[] toggles = new Toggle[2];
    public GameObject playerChartPanel;

    //sign-in_up
    public TMP_InputField ifPlayer, ifPassword, ifPlayer_signup, ifEmail, ifPassword1, ifPassword2, ifProductkey, ifNewPassword1, ifNewPassword2, ifForgot_Player, ifForgot_Verification_code,
        ifVerify;

    //mainUI
    public TextMeshProUGUI TMSpeed;
    public Button speed_up, speed_down;
    public TextMeshProUGUI TMjudgeTiming;
    public Button offset_up, offset_dowm;
    public Slider slBgmVol, slSeVol;
    public Image imDownload;
    public TextMeshProUGUI DownloadProgress;
    Vector3[] infoHiddenPos = new Vector3[7];
    Vector3[] infoShownPos = new Vector3[7];
    public GameObject infoList, infoPrefab;
    /// <summary>
    /// The sprite whose alpha FadeToBlack and FadeToWhite animate.
    /// </summary>
    public GameObject fade;
    SpriteRenderer fade_SpRen;

    //シーン遷移時の画面暗転
    public GameObject mainUI_blackOut;
    Animator mainUIAnim;
    Graphic blackOutGraphic;

    //タイトルテロップ
    Vector3[] popUpPos = new Vector3[4];

    //DLパネル
    public GameObject grid;

    //toggleGroup
    public ToggleGroup toggleGroup;

    //sign-in_up2_Forgot_Password
    public Button bStory, bPlayersChart;
    /// <summary>
    /// Taken from the sign-up form at createAccount and sent by Verify only when it is non-empty.
    /// It is kept in a field because the verification panel replaces the sign-up panel between the
    /// two steps.
    /// </summary>
    private string productkey = "";
    public GameObject DialogPanel;

    public Button signOutButton;

    public GameObject updatePanel;

    int OnOff;

    /// <summary>
    /// Resets the mode flags in the static GameData each time the home scene loads, so modes set in
    /// other scenes do not carry over. The component lookups run before Main starts because
    /// dialogs, fades and panels depend on them.
    /// </summary>
    void Start()
    {
        GameData.debugMode = false;
        GameData.editMode = false;
        GameData.testPlay = false;
        GameData.startMeasure = 0;
        GameData.bgmStartTime = 0;
        GameData.playerChartMode = false;
        GameData.restricted_ChartEditor = false;
        settingAnim = settingPanel.GetComponent<Animator>();
        mainUIAnim = mainUI.GetComponent<Animator>();
        setting_On = false;

        fade_SpRen = fade.GetComponent<SpriteRenderer>();

        blackOutGraphic = mainUI_blackOut.GetComponent<Graphic>();

        StartCoroutine(Main());
    }


    /// <summary>
    /// Escape only closes and saves the settings panel. It does nothing while the panel is closed.
    /// </summary>
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (setting_On == true)
            {
                applySettings();
            }
        }
    }

    /// <summary>
    /// The single entry point for UI buttons, each of which passes a fixed key string. A key that
    /// matches no case falls through the switch and does nothing. Validation failures return early
    /// with a dialog; network steps start as coroutines that report their own results.
    /// </summary>
    public void OnClick(string button)
    {
        switch (button)
        {
            case "sign-in":
                string player_name = ifPlayer.text;
                string password = ifPassword.text;
                // Empty fields are caught here, so Login never runs without both values.
                if (player_name != "" && password != "")
                {
                    //sign-inというボタンが押されたらフィールド2つのテキストを変数に入れる。
                    StartCoroutine(Login(player_name, password));
                }
                else
                {
                    Debug.Log("type playername or password");
                    showDialog("プレイヤー名とパスワードを入力してください。");
                    return;
                }
                break;

            case "sign-up":
                //サインアップパネルに移動
                sign_inPanel.SetActive(false);
                sign_upPanel.SetActive(true);
                break;

            // If a last player is recorded, their local save is loaded so their saved settings
            // apply, and the story and player chart buttons are disabled. Main repeats the same
            // steps when no network is reachable.
            case "offlineMode":
                GameData.onlineMode = false;
                SaveDataManager.LoadPlayers();
                string last_login = SaveDataManager.playerData.last_login;
                if (last_login != null && last_login != "")
                {
                    SaveDataManager.Load(last_login);
                    GameData.player_name = last_login;
                }
                sign_inPanel.SetActive(false);
                mainUI.SetActive(true);
                bStory.interactable = false;
                bPlayersChart.interactable = false;
                Debug.Log("OfflineModeでプレイします");
                showDialog("オフラインモードでプレイします。\nオフラインモードではセーブデータの保存・みんなの譜面モード・ストーリーモードが使えません。");
                // In offline mode only the label of the sign-out button changes. Pressing it still
                // runs the sign-out case.
                signOutButton.transform.Find("text").GetComponent<TMP_Text>().text = "Sign in";
                break;

            case "createAccount":
                // All three checks run even after one fails. Each calls showDialog on the same
                // panel, so only the message from the last failing check stays visible.
                bool willReturn = false;
                if (ifPassword1.text != ifPassword2.text)
                {
                    Debug.Log("パスワードが一致しません");
                    showDialog("パスワードが一致しません。");
                    willReturn = true;
                }
                if (ifPlayer_signup.text == ""
                    || ifEmail.text == ""
                    || ifPassword1.text == ""
                    || ifPassword2.text == ""
                    )
                {
                    willReturn = true;
                    Debug.Log("すべて入力してください");
                    showDialog("すべて入力してください。");
                }
                // The player name and the password must be one or more ASCII letters, digits or
                // underscores, so an empty value also fails here. The email is only checked for
                // being non-empty.
                if (!(Regex.IsMatch(ifPlayer_signup.text, @"^[A-Za-z_0-9]+$"))
                    || !(Regex.IsMatch(ifPassword1.text, @"^[A-Za-z_0-9]+$"))
                )
                {
                    willReturn = true;
                    Debug.Log("使用できない文字が含まれています。");
                    showDialog("使用できない文字が含まれています。");
                }
                if (willReturn)
                {
                    return;
                }
                productkey = ifProductkey.text;
                StartCoroutine(SignUp(ifPlayer_signup.text, ifEmail.text, ifPassword1.text));
                break;

            case "verify":
                if (ifVerify.text != "")
                {
                    // Sends the values still held in the sign-up fields, so those fields must keep
                    // their text from createAccount until verification.
                    StartCoroutine(Verify(ifPlayer_signup.text, ifPassword1.text, ifEmail.text, ifVerify.text));
                }
                break;

            // The password is cleared and the save written while GameData.player_name still names
            // the player, and only then is GameData cleared. The fade to black takes about 1.2 s,
            // and the scene reloads after 2 s, leaving a moment of full black.
            case "sign-out":
                SaveDataManager.saveData.password = "";
                SaveDataManager.Save(GameData.player_name);
                GameData.Clear();
                StartCoroutine("FadeToBlack");
                Invoke("reloadHomeScene", 2f);
                break;

            case "song_select":
                SceneManager.LoadScene("SongSelectionScene");
                break;

            case "story_scene":
                SceneManager.LoadScene("StoryScene");
                break;

            case "network":
                Application.OpenURL("https://game-portal.example/");
                break;

            // The bound is checked before each step, so stepping from 0 by 0.01 stops once the
            // text reads 5 or -5. G7 rounds to seven significant digits, so a sum such as
            // 0.29999998 is shown as 0.3 and parses back cleanly on the next click.
            case "offset-up":
                if (float.Parse(TMjudgeTiming.text) < 5f)
                {
                    TMjudgeTiming.text = (float.Parse(TMjudgeTiming.text) + 0.01f).ToString("G7");
                }
                break;

            case "offset-down":
                if (float.Parse(TMjudgeTiming.text) > -5f)
                {
                    TMjudgeTiming.text = (float.Parse(TMjudgeTiming.text) - 0.01f).ToString("G7");
                }
                break;

            // Scroll speed moves in steps of 0.1 between 0.5 and 2. Like the offset, the text
            // itself holds the value until applySettings parses it.
            case "speed-up":
                if (float.Parse(TMSpeed.text) < 2f)
                {
                    TMSpeed.text = (float.Parse(TMSpeed.text) + 0.1f).ToString("G7");
                }
                break;

            case "speed-down":
                if (float.Parse(TMSpeed.text) > 0.5f)
                {
                    TMSpeed.text = (float.Parse(TMSpeed.text) - 0.1f).ToString("G7");
                }
                break;

            // Opening copies the saved settings into the controls and starts both animators. Any
            // later press, or Escape, goes through applySettings, which saves whatever the
            // controls show at that moment.
            case "settings":
                if (setting_On == false)
                {
                    TMSpeed.text = SaveDataManager.saveData.settings.scrollSpeed.ToString();
                    TMjudgeTiming.text = SaveDataManager.saveData.settings.judgeCalibration.ToString();
                    slBgmVol.value = SaveDataManager.saveData.settings.bgmVol;
                    slSeVol.value = SaveDataManager.saveData.settings.seVol;
                    toggles[0].isOn = SaveDataManager.saveData.settings.isKeyTypeDefault;

                    settingAnim.SetBool("On-Off", true);
                    setting_On = true;
                    mainUIAnim.SetBool("On-Off", true);
                    blackOutGraphic.raycastTarget = true;
                }
                else if (setting_On == true)
                {
                    applySettings();
                }
                break;

            case "forgot_password":
                sign_inPanel.SetActive(false);
                forgot_passwordPanel.SetActive(true);
                break;

            case "forgot_password_send_mail":
                if (ifForgot_Player.text != "")
                {
                    StartCoroutine(Forgot_Password(ifForgot_Player.text));
                }
                break;

            case "forgot_password_verify":
                if (ifForgot_Verification_code.text != "")
                {
                    StartCoroutine(Forgot_Password_Verify(ifForgot_Player.text, ifForgot_Verification_code.text));
                }
                break;

            // If either field is empty, nothing happens and no message is shown. Animator
            // transition 2 is set right after the request starts, before the reply arrives, and
            // ResetPassword hides the panel only on success.
            case "reset_password":
                willReturn = false;
                if (ifNewPassword1.text != ""
                    && ifNewPassword2.text != ""
                    )
                {
                    if (ifNewPassword1.text != ifNewPassword2.text)
                    {
                        Debug.Log("パスワードが一致しません");
                        showDialog("パスワードが一致しません。");
                        willReturn = true;
                    }
                    if (!(Regex.IsMatch(ifNewPassword1.text, @"^[A-Za-z_0-9]+$"))
                        )
                    {
                        willReturn = true;
                        Debug.Log("使用できない文字が含まれています。");
                        showDialog("使用できない文字が含まれています。");
                    }
                    if (willReturn)
                    {
                        return;
                    }
                    // Sends GameData.token. Forgot_Password_Verify sets it to the reset token;
                    // when the panel is opened from the main UI it holds the sign-in token.
                    StartCoroutine(ResetPassword(GameData.token, ifNewPassword1.text));
                    reset_passwordPanel.GetComponent<Animator>().SetInteger("transition", 2);
                }
                break;

            // The panel only opens in online mode, because offline play has no token to send.
            case "open_reset_passwordPanel":
                if (GameData.onlineMode == true)
                {
                    reset_passwordPanel.SetActive(true);
                }
                break;

            case "reset_password_cancel":
                reset_passwordPanel.SetActive(false);
                mainUI.SetActive(true);
                break;

            case "information":
                break;

            case "PlayerChart":
                playerChartPanel.SetActive(true);
                break;

            case "Play_PlayerChart":
                SceneManager.LoadScene("PlayerChartSelectScene");
                break;

            case "EditChart":
                SceneManager.LoadScene("ChartMakerScene_restricted");
                break;

            case "Cancel_PlayerChart":
                playerChartPanel.SetActive(false);
                break;

            case "reload":
                SceneManager.LoadScene("HomeScene");
                break;

            case "update":
                Application.OpenURL("https://game-portal.example/mypage/");
                break;

            case "close_update":
                updatePanel.SetActive(false);
                break;
        }

    }

    /// <summary>
    /// GameData tells apart three entry states. No player name means a fresh start. A token means a
    /// signed-in player coming back from another scene, who gets the content check again. A player
    /// name with an empty token is the offline state, left by the branches that set only the name.
    /// The fade-in starts only after the chosen branch has finished, including any sign-in it
    /// waited on.
    /// </summary>
    IEnumerator Main()
    {
        //サインインしていない時
        if (GameData.player_name == "")
        {
            online = Application.internetReachability != NetworkReachability.NotReachable;
            SaveDataManager.LoadPlayers();
            string last_login = SaveDataManager.playerData.last_login;
            if (online == true)
            {
                //前回のログインプレイヤーが存在しなかった場合
                if (last_login == null || last_login == "")
                {
                    Debug.Log("最終ログインプレイヤーは存在しない");
                }
                //存在していた場合
                else
                {
                    // A stored password triggers sign-in automatically, because sign-out clears
                    // the password and Login stores it. With no stored password the name is only
                    // filled in.
                    SaveDataManager.Load(last_login);
                    ifPlayer.text = last_login;
                    if (SaveDataManager.saveData.password != null && SaveDataManager.saveData.password != "")
                    {
                        ifPassword.text = SaveDataManager.saveData.password;
                        yield return StartCoroutine(Login(last_login, SaveDataManager.saveData.password));
                    }
                }
            }
            else
            {
                // With no network route the scene goes straight to offline play. The steps match
                // the offlineMode button.
                GameData.onlineMode = false;
                sign_inPanel.SetActive(false);
                mainUI.SetActive(true);
                bStory.interactable = false;
                bPlayersChart.interactable = false;
                if (last_login != null && last_login != "")
                {
                    SaveDataManager.Load(last_login);
                    GameData.player_name = last_login;
                }
                Debug.Log("offline Modeでプレイします");
                showDialog("オフラインモードでプレイします。\nオフラインモードではセーブデータの保存・みんなの譜面モード・ストーリーモードが使えません。");
                signOutButton.transform.Find("text").GetComponent<TMP_Text>().text = "Sign in";
            }
        }
        else if (GameData.token != "")
        {//既にサインインしていたとき
            sign_inPanel.SetActive(false);
            // A returning signed-in player sees the main UI at once, while the content check runs
            // behind it.
            mainUI.SetActive(true);
            yield return StartCoroutine(Check_Songs_and_News());
        }
        else
        {//オフラインモードでプレイしていたとき
            sign_inPanel.SetActive(false);
            mainUI.SetActive(true);
            bStory.interactable = false;
            bPlayersChart.interactable = false;
            signOutButton.transform.Find("text").GetComponent<TMP_Text>().text = "Sign in";
        }
        StartCoroutine("FadeToWhite");
    }
    /// <summary>
    /// Any reply other than the literal text failed is taken as the session token. On success the
    /// password is kept in the player's save for the automatic sign-in in Main. The sign-in panel's
    /// animation gets 0.5 s before the panel is deactivated. The main UI appears only after the
    /// content check ends, and it still appears if that check stops early on an error.
    /// </summary>
    IEnumerator Login(string player_name, string password)
    {
        WWWForm form = new WWWForm();
        form.AddField("player_name", player_name);
        form.AddField("password", password);
        form.AddField("edition", "disk_win_1.0");

        Debug.Log("ログイン中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/login/login.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                showDialog(www.error);
                yield break;
            }
            string resStr = www.downloadHandler.text;
            if (resStr == "failed")
            {
                Debug.Log("ログイン失敗");
                showDialog("ログインできませんでした．");
                yield break;
            }
            GameData.onlineMode = true;
            Debug.Log(player_name + "でログイン成功");
            Debug.Log("token取得");
            // last_login goes into the shared player list, which Main and offline mode read to
            // choose the save to load.
            SaveDataManager.playerData.last_login = player_name;
            SaveDataManager.SavePlayers();
            SaveDataManager.Load(player_name);
            SaveDataManager.saveData.password = password;
            SaveDataManager.Save(player_name);
            GameData.token = resStr;
            GameData.player_name = player_name;
            sign_inPanel.GetComponent<Animator>().SetBool("On-Off", false);
            yield return new WaitForSeconds(0.5f);
            sign_inPanel.SetActive(false);
            yield return StartCoroutine(Check_Songs_and_News());
            mainUI.SetActive(true);

            yield return StartCoroutine(UpdateCheck());
        }
    }

    /// <summary>
    /// The shape of each element in the new-songs JSON. System.Text.Json matches property names
    /// case-sensitively by default, so these lowercase names must match the reply's keys. chart,
    /// wav and image are download URLs, and wav is saved with an .mp3 name.
    /// </summary>
    private class SongData
    {
        public string title { get; set; }
        public string id { get; set; }
        public string chart { get; set; }
        public string wav { get; set; }
        public string image { get; set; }
    }

    /// <summary>
    /// One element of the story reply. story_file is the URL of a zip archive; date is read in but
    /// not used here.
    /// </summary>
    private class StoryData
    {
        public string title { get; set; }
        public string id { get; set; }
        public string date { get; set; }
        public string story_file { get; set; }
    }

    /// <summary>
    /// Runs three requests in order (songs, then news, then stories), and all three send the same
    /// last_check_date. The date is advanced and the save written only at the very end, so a
    /// failure that ends the coroutine early makes the next check ask for the same period again.
    /// Callers wait on it with yield return; an early yield break just ends it, and the caller
    /// carries on.
    /// </summary>
    IEnumerator Check_Songs_and_News()
    {
        // The first check uses the earliest DateTime value, 0001/01/01 00:00:00, as its
        // since-date.
        if (SaveDataManager.saveData.last_check_date == null)
            SaveDataManager.saveData.last_check_date = new System.DateTime().ToString("yyyy/MM/dd HH:mm:ss");

        WWWForm form = new WWWForm();
        form.AddField("token", GameData.token);
        form.AddField("last_check_date", SaveDataManager.saveData.last_check_date);
        Debug.Log("新曲を確認中");
        string resStr = "";
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/search-new-songs/search-new-songs.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                showDialog(www.error);
                yield break;
            }
            resStr = www.downloadHandler.text;
        }
        // The reply must be a JSON array, and an empty array means there are no new songs.
        SongData[] songdatas = JsonSerializer.Deserialize<SongData[]>(resStr);

        if (songdatas.Length != 0)
        {
            Debug.Log("新曲を検出");
            // Only .chart files decide what counts as already downloaded. If a song's chart
            // exists, the song is skipped even when its mp3 or png is absent.
            string[] chartFiles = Directory.GetFiles(Application.dataPath + "/Data/Songs/", "*.chart");
            for (int i = 0; i < chartFiles.Length; i++)
            {
                chartFiles[i] = Path.GetFileNameWithoutExtension(chartFiles[i]);
            }

            // Each song counts as 111 units: 1 for the chart, 100 for the mp3 and 10 for the png.
            // Take two songs: complete is 222. With the first chart done and its mp3 half
            // downloaded, progress is 1 + 0.5 × 100 = 51, shown as 23%. finished_progress keeps
            // growing across songs, and skipped songs add nothing to it.
            float complete = 111 * songdatas.Length;
            float progress = 0;
            float finished_progress = 0;
            string songsDir = Application.dataPath + "/Data/Songs/";
            foreach (SongData song in songdatas)
            {
                Debug.Log(song.title + "\nchart: " + song.chart + "\nwav: " + song.wav);
                // A null id is skipped. So is an id whose paths resolve outside the songs folder,
                // such as one containing ../, because it fails IsInsideFolder.
                if (song.id == null
                    || !IsInsideFolder(songsDir, songsDir + song.id + ".chart")
                    || !IsInsideFolder(songsDir, songsDir + song.id + ".mp3")
                    || !IsInsideFolder(songsDir, songsDir + song.id + ".png"))
                {
                    Debug.Log("無効な曲IDのためスキップ: " + song.id);
                    continue;
                }
                if (!chartFiles.Contains(song.id))
                {
                    // All three target paths are listed so that a failure at any step deletes this
                    // song's files. No chart is left behind to mark the song as downloaded, and
                    // the next check fetches it again.
                    string[] songFiles = { songsDir + song.id + ".chart", songsDir + song.id + ".mp3", songsDir + song.id + ".png" };
                    using (UnityWebRequest www = UnityWebRequest.Get(song.chart))
                    {
                        www.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/Data/Songs/" + song.id + ".chart");
                        // SendWebRequest is not yielded on. The loop polls isDone once per frame,
                        // so the bar updates while the file streams to disk.
                        www.SendWebRequest();

                        songDownloadPanel.SetActive(true);
                        while (!www.isDone)
                        {
                            progress = finished_progress + www.downloadProgress;
                            Debug.Log((progress / complete * 100).ToString("F2") + "%完了");
                            imDownload.fillAmount = progress / complete;
                            DownloadProgress.text = System.Math.Round(progress / complete * 100, 1, MidpointRounding.AwayFromZero).ToString() + "%";
                            yield return null;
                        }
                        // A failed file ends the whole check, so news and stories are not fetched
                        // this time.
                        if (DownloadFailed(www, songFiles))
                            yield break;
                        finished_progress += 1;
                        progress = finished_progress;
                    }
                    using (UnityWebRequest www = UnityWebRequest.Get(song.wav))
                    {
                        www.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/Data/Songs/" + song.id + ".mp3");
                        www.SendWebRequest();

                        while (!www.isDone)
                        {
                            progress = finished_progress + www.downloadProgress * 100;
                            Debug.Log((progress / complete * 100).ToString("F2") + "%完了");
                            imDownload.fillAmount = progress / complete;
                            DownloadProgress.text = System.Math.Round(progress / complete * 100, 1, MidpointRounding.AwayFromZero).ToString() + "%";
                            yield return null;
                        }
                        if (DownloadFailed(www, songFiles))
                            yield break;
                        finished_progress += 100;
                        progress = finished_progress;
                    }
                    using (UnityWebRequest www = UnityWebRequest.Get(song.image))
                    {
                        www.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/Data/Songs/" + song.id + ".png");
                        www.SendWebRequest();

                        while (!www.isDone)
                        {
                            progress = finished_progress + www.downloadProgress * 10;
                            Debug.Log((progress / complete * 100).ToString("F2") + "%完了");
                            imDownload.fillAmount = progress / complete;
                            DownloadProgress.text = System.Math.Round(progress / complete * 100, 1, MidpointRounding.AwayFromZero).ToString() + "%";
                            yield return null;
                        }
                        if (DownloadFailed(www, songFiles))
                            yield break;
                        finished_progress += 10;
                        progress = finished_progress;
                        Debug.Log("新曲のダウンロードが完了");
                        // The panel is hidden after each song's png and shown again at the next
                        // song's chart.
                        songDownloadPanel.SetActive(false);
                    }
                    // Started without waiting, so loading the clip runs alongside the next song's
                    // downloads.
                    StartCoroutine(GetBGM(Application.dataPath + "/Data/Songs/" + song.id + ".mp3"));
                }
                else
                {
                    Debug.Log("既にダウンロード済み");
                }
            }

        }
        else
        {
            Debug.Log("新曲はなかった");
        }

        form = new WWWForm();
        form.AddField("token", GameData.token);
        form.AddField("last_check_date", SaveDataManager.saveData.last_check_date);
        Debug.Log("新しいお知らせを確認中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/news/news.php", form))
        {
            yield return www.SendWebRequest();
            // A failure here only logs, with no dialog, and still ends the check before stories
            // are fetched.
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }
            resStr = www.downloadHandler.text;
            News[] news = JsonSerializer.Deserialize<News[]>(resStr);
            if (news.Length != 0)
            {
                Debug.Log("新しいお知らせを検出");
                foreach (News new_news in news)
                {
                    Debug.Log(new_news.title + "(" + new_news.date + ")" + "\n" + new_news.text);
                    // Each item is added to the in-memory save; the Save at the end of this
                    // coroutine writes it to disk.
                    SaveDataManager.saveData.news.Add(new_news);
                }
            }
            else
            {
                Debug.Log("お知らせはなかった");
            }
        }

        //ストーリーの問い合わせ
        form = new WWWForm();
        form.AddField("token", GameData.token);
        form.AddField("last_check_date", SaveDataManager.saveData.last_check_date);
        Debug.Log("新しいストーリーを確認中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/story/story.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                showDialog(www.error);
                yield break;
            }
            resStr = www.downloadHandler.text;
        }
        StoryData[] storyDatas = JsonSerializer.Deserialize<StoryData[]>(resStr);
        if (storyDatas.Length != 0)
        {
            Debug.Log("新しいストーリーを検出");
            string chapterDir = Application.dataPath + "/Data/Story/chapter/";
            foreach (var storyData in storyDatas)
            {
                Debug.Log(storyData.story_file);
                // Both the chapter folder and the zip path must resolve inside the chapter folder,
                // or the story is skipped.
                if (storyData.id == null
                    || !IsInsideFolder(chapterDir, chapterDir + storyData.id + "/")
                    || !IsInsideFolder(chapterDir, chapterDir + storyData.id + ".zip"))
                {
                    Debug.Log("無効なストーリーIDのためスキップ: " + storyData.id);
                    continue;
                }
                // A chapter counts as downloaded when a folder named by its id exists. Entries are
                // extracted relative to the chapter folder, not into that id folder, so this check
                // only holds if the archive itself contains that folder.
                if (!Directory.Exists(Application.dataPath + "/Data/Story/chapter/" + storyData.id + "/"))
                {
                    using (UnityWebRequest www = UnityWebRequest.Get(storyData.story_file))
                    {
                        string zipPath = Application.dataPath + "/Data/Story/chapter/" + storyData.id + ".zip";
                        string extractPath = Application.dataPath + "/Data/Story/chapter/";
                        // ダウンロードしたファイルを保存するパスを設定
                        www.downloadHandler = new DownloadHandlerFile(zipPath);
                        www.SendWebRequest();
                        Debug.Log(storyData.id + "をダウンロード中");
                        while (!www.isDone)
                            yield return null;
                        // On failure only the zip is deleted.
                        if (DownloadFailed(www, zipPath))
                            yield break;
                        using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // GetFullPath resolves segments such as .. in the entry name.
                                // Entries that would land outside the chapter folder are skipped.
                                string destination = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                                if (!IsInsideFolder(extractPath, destination))
                                {
                                    Debug.Log("展開先が不正なエントリをスキップ: " + entry.FullName);
                                    continue;
                                }
                                // An entry with an empty Name is a directory entry, whose FullName
                                // ends in a slash, so only the folder is created.
                                if (entry.Name == "")
                                {
                                    Directory.CreateDirectory(destination);
                                    continue;
                                }
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                // With overwrite set to false, extraction throws if the file
                                // already exists.
                                entry.ExtractToFile(destination, false);
                            }
                        }
                        // The zip is removed after extraction, so only the extracted files remain.
                        File.Delete(zipPath);
                    }
                }
                else
                {
                    Debug.Log("既にストーリをダウンロード済み");
                }
            }
        }
        else
        {
            Debug.Log("新しいストーリーはなかった");
        }

        // Local time, in the same format as the initial value, becomes the since-date for the next
        // check.
        SaveDataManager.saveData.last_check_date = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        SaveDataManager.Save(GameData.player_name);
    }

    //ダウンロードに失敗したとき、途中のファイルを消してエラーを表示する（次回の確認でまた取得する）
    bool DownloadFailed(UnityWebRequest www, params string[] files)
    {
        // Only connection and protocol errors count as failure; any other result returns false and
        // keeps the files. File.Delete does not throw for a listed file that was never created.
        // The download panel is hidden as well.
        if (www.result != UnityWebRequest.Result.ConnectionError && www.result != UnityWebRequest.Result.ProtocolError)
        {
            return false;
        }
        Debug.Log(www.error);
        showDialog(www.error);
        foreach (string file in files)
        {
            File.Delete(file);
        }
        songDownloadPanel.SetActive(false);
        return true;
    }

    /// <summary>
    /// A reply of ok switches from the sign-up panel to the verification panel. Network errors and
    /// replies not among the listed strings are only logged, with no dialog.
    /// </summary>
    IEnumerator SignUp(string player_name, string email, string password)
    {
        WWWForm form = new WWWForm();
        form.AddField("player_name", player_name);
        form.AddField("password", password);
        form.AddField("email", email);

        Debug.Log("送信中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/sign-up/sign-up.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }
            string resStr = www.downloadHandler.text;
            if (resStr == "ok")
            {
                Debug.Log(email + "に認証コードを送信しました。");
                sign_upPanel.SetActive(false);
                verificationPanel.SetActive(true);
            }
            else
            {
                Debug.Log(resStr);
                if (resStr == "invalidStr")
                {
                    showDialog("無効なリクエスト。");
                }
                else if (resStr == "player name is already in use.")
                {
                    showDialog("このプレイヤー名は既に使用されています。");
                }
                else if (resStr == "email Address is already in use.")
                {
                    showDialog("このメールアドレスは既に登録済みです。");
                }
                else if (resStr == "something went wrong")
                {
                    showDialog("問題が発生しました。");
                }
            }
        }
    }

    /// <summary>
    /// Any reply other than the three listed error strings is the session token. What follows
    /// matches Login's success path: last_login and the password are saved, then the content check
    /// and the update check run. The product key is added to the form only when one was entered.
    /// </summary>
    IEnumerator Verify(string player_name, string password, string email, string verification_code)
    {
        WWWForm form = new WWWForm();
        form.AddField("player_name", player_name);
        form.AddField("password", password);
        form.AddField("email", email);
        form.AddField("verification_code", verification_code);
        if (productkey != "")
            form.AddField("product_key", productkey);

        Debug.Log("送信中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/sign-up/verify.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }
            string resStr = www.downloadHandler.text;
            if (resStr == "invalid request"
                || resStr == "verification failed"
                || resStr == "something went wrong"
                )
            {
                Debug.Log("認証に失敗");
                Debug.Log(resStr);
                if (resStr == "invalid request")
                {
                    showDialog("無効なリクエスト。");
                }
                else if (resStr == "verification failed")
                {
                    showDialog("認証に失敗しました。");
                }
                else if (resStr == "something went wrong")
                {
                    showDialog("問題が発生しました。");
                }
                yield break;
            }
            GameData.onlineMode = true;
            verificationPanel.SetActive(false);
            Debug.Log("認証成功");
            Debug.Log(player_name + "でログイン成功");
            Debug.Log("token取得");
            SaveDataManager.playerData.last_login = player_name;
            SaveDataManager.SavePlayers();
            SaveDataManager.Load(player_name);
            SaveDataManager.saveData.password = password;
            SaveDataManager.Save(player_name);
            GameData.token = resStr;
            GameData.player_name = player_name;
        }
        yield return StartCoroutine(Check_Songs_and_News());
        verificationPanel.SetActive(false);
        mainUI.SetActive(true);

        yield return StartCoroutine(UpdateCheck());
    }

    /// <summary>
    /// Posts to the reset endpoint with action forget_password. On ok, the panel hides its contents
    /// child, sets animator transition 1 and shows contents2, where the code is entered. Replies
    /// not listed show no dialog.
    /// </summary>
    IEnumerator Forgot_Password(string player_name)
    {
        WWWForm form = new WWWForm();
        form.AddField("action", "forget_password");
        form.AddField("player_name", player_name);

        Debug.Log("送信中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/sign-up/reset.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                showDialog(www.error);
                yield break;
            }
            string resStr = www.downloadHandler.text;
            if (resStr == "ok")
            {
                Debug.Log("resStr=ok");
                Debug.Log(player_name + "に登録されたメールアドレスに認証コードを送信しました。");
                forgot_passwordPanel.transform.Find("contents").gameObject.SetActive(false);
                forgot_passwordPanel.GetComponent<Animator>().SetInteger("transition", 1);
                forgot_passwordPanel.transform.Find("contents2").gameObject.SetActive(true);
            }
            else
            {
                Debug.Log("not ok");
                Debug.Log(resStr);
                if (resStr == "invalid request")
                {
                    showDialog("無効なリクエスト。");
                }
                else if (resStr == "player not found")
                {
                    showDialog("プレイヤー名が間違っています。");
                }
                else if (resStr == "access restricted")
                {
                    showDialog("アクセス制限");
                }
                else if (resStr == "something went wrong")
                {
                    showDialog("問題が発生しました。");
                }

            }
        }
    }

    /// <summary>
    /// Any reply other than the three error strings is stored as GameData.token, which
    /// ResetPassword later sends. player_name is set too, so ResetPassword can update that player's
    /// save.
    /// </summary>
    IEnumerator Forgot_Password_Verify(string player_name, string verification_code)
    {
        WWWForm form = new WWWForm();
        form.AddField("action", "verify");
        form.AddField("player_name", player_name);
        form.AddField("verification_code", verification_code);

        Debug.Log("送信中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/sign-up/reset.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                showDialog(www.error);
                yield break;
            }
            string resStr = www.downloadHandler.text;
            if (resStr == "invalid request"
                || resStr == "verification failed"
                || resStr == "something went wrong"
                )
            {
                Debug.Log(resStr);
                if (resStr == "invalid request")
                {
                    showDialog("無効なリクエスト。");
                }
                else if (resStr == "verification failed")
                {
                    showDialog("認証に失敗しました。");
                }
                else if (resStr == "something went wrong")
                {
                    showDialog("問題が発生しました。");
                }
                yield break;
            }
            reset_passwordPanel.SetActive(true);
            Debug.Log("認証成功");
            Debug.Log("token取得");
            GameData.token = resStr;
            GameData.player_name = player_name;
            reset_passwordPanel.SetActive(true);
            forgot_passwordPanel.SetActive(false);
        }
    }

    /// <summary>
    /// On ok the sign-in fields are filled with the name and the new password, and the new password
    /// replaces the stored one in the player's save so automatic sign-in keeps working. Any other
    /// reply is shown exactly as received.
    /// </summary>
    IEnumerator ResetPassword(string token, string newPassword)
    {
        WWWForm form = new WWWForm();
        form.AddField("action", "reset_password");
        form.AddField("token", token);
        form.AddField("password", newPassword);

        Debug.Log("送信中");
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-portal.example/sign-up/reset.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                showDialog(www.error);
                yield break;
            }
            string resStr = www.downloadHandler.text;
            if (resStr == "ok")
            {
                reset_passwordPanel.SetActive(false);
                ifPlayer.text = GameData.player_name;
                ifPassword.text = newPassword;

                SaveDataManager.Load(GameData.player_name);
                SaveDataManager.saveData.password = newPassword;
                SaveDataManager.Save(GameData.player_name);

                Debug.Log("パスワードを変更しました");
                showDialog("パスワードを変更しました。");
                ifNewPassword1.text = "";
                ifNewPassword2.text = "";
                mainUI.SetActive(true);
            }
            else
            {
                Debug.Log(resStr);
                showDialog(resStr);
            }
        }
    }

    /// <summary>
    /// Any successful reply other than the exact text 1.0 opens the update panel. A failed request
    /// is only logged.
    /// </summary>
    IEnumerator UpdateCheck()
    {
        Debug.Log("アップデートチェック");
        using (UnityWebRequest www = UnityWebRequest.Get("https://game-portal.example/download/latest-version.php"))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }

            if (www.downloadHandler.text == "1.0")
            {
                Debug.Log("最新版です");
            }
            else
            {
                updatePanel.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Clears GameData and the stored password, saves, waits 1 s, then reloads the home scene.
    /// </summary>
    IEnumerator SignOut()
    {
        GameData.Clear();
        SaveDataManager.saveData.password = "";
        SaveDataManager.Save(GameData.player_name);
        yield return new WaitForSeconds(1f);
        SceneManager.LoadScene("HomeScene");
    }

    /// <summary>
    /// Raises the fade sprite's alpha linearly from 0 over 1.2 s. The loop exits on the frame after
    /// the computed alpha passes 1.
    /// </summary>
    IEnumerator FadeToBlack()
    {
        float time = 0;
        float endTime = 1.2f;
        float untransparency = 0;

        while (untransparency <= 1)
        {
            time += Time.deltaTime;
            untransparency = time / endTime;
            fade_SpRen.color = new Color(0, 0, 0, untransparency);
            yield return null;
        }
    }

    IEnumerator FadeToWhite()
    {
        float time = 0;
        float endTime = 1.2f;
        // untransparency starts at 1 only so the loop condition holds on entry. The first frame
        // recomputes it from elapsed time, so alpha falls from nearly 1 to 0 over 1.2 s.
        float untransparency = 1;

        while (untransparency <= 1)
        {
            time += Time.deltaTime;
            untransparency = time / endTime;
            fade_SpRen.color = new Color(0, 0, 0, 1 - untransparency);
            yield return null;
        }
    }

    /// <summary>
    /// Loads a downloaded mp3 from disk through a file URL. The clip is stored in
    /// GameData.audioClips under the file name without its extension, which is the song id.
    /// </summary>
    IEnumerator GetBGM(string mp3)
    {
        int loadCount = 0;
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file:///" + mp3, AudioType.MPEG))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError)
            {
                Debug.Log(www.error);
                showDialog(www.error);
            }
            else
            {
                float progress = (float)++loadCount / mp3.Length;
                AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                GameData.audioClips.Add(Path.GetFileNameWithoutExtension(mp3), clip);
                Debug.Log((progress * 100).ToString() + "%_" + mp3 + "を読み込み");
            }
        }
    }

    /// <summary>
    /// Builds a new settings object from the controls, parsing the two text fields, and saves it
    /// under the current player name. It then undoes everything opening did: both animators,
    /// setting_On, and the overlay's blocking of clicks.
    /// </summary>
    void applySettings()
    {
        SaveDataManager.saveData.settings = new SaveDataManager.Settings
        {
            scrollSpeed = float.Parse(TMSpeed.text),
            judgeCalibration = float.Parse(TMjudgeTiming.text),
            bgmVol = slBgmVol.value,
            seVol = slSeVol.value,
            isKeyTypeDefault = toggles[0].isOn
        };
        SaveDataManager.Save(GameData.player_name);
        settingAnim.SetBool("On-Off", false);
        setting_On = false;
        mainUIAnim.SetBool("On-Off", false);
        blackOutGraphic.raycastTarget = false;
    }

    /// <summary>
    /// Called by name through Invoke from the sign-out case, so renaming it breaks that call
    /// without a compile error.
    /// </summary>
    void reloadHomeScene()
    {
        SceneManager.LoadScene("HomeScene");
    }

    /// <summary>
    /// Both paths are made absolute with .. resolved, and the root gets a trailing separator so
    /// that a sibling folder sharing the prefix does not match. For a root of .../Songs, the path
    /// .../Songs2/a.chart does not start with .../Songs/ and returns false. The comparison is
    /// ordinal, so it is case-sensitive.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string path)
    {
        string root = Path.GetFullPath(baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// There is one shared dialog panel. Each call replaces its text, so back-to-back calls leave
    /// only the last message.
    /// </summary>
    void showDialog(string str)
    {
        DialogPanel.SetActive(true);
        DialogPanel.transform.Find("Text").GetComponent<TMP_Text>().text = str;
    }

    /// <summary>
    /// Public so the dialog's close button can call it. It only hides the panel; the old text stays
    /// until the next showDialog.
    /// </summary>
    public void closeDialog()
    {
        DialogPanel.SetActive(false);
    }
}
