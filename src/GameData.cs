/*
 * Static values kept for the whole run: play and editor flags, the signed-in player's name and
 * token, whether the network was reachable, and the chosen chart and difficulty with the known
 * charts and their clips. Clear signs out by emptying the name and token and refreshing onlineMode
 * as at startup.
 */
using System.Collections.Generic;
using UnityEngine;

//シーン間で共有する状態
public static class GameData
{
    public static bool debugMode = false;
    public static bool editMode = false;
    public static bool testPlay = false;
    public static int startMeasure = 0;
    public static float bgmStartTime = 0;
    public static bool playerChartMode = false;
    public static bool restricted_ChartEditor = false;

    //サインインしていない時は""
    public static string player_name = "";
    public static string token = "";
    //ネットワークにつながっていればオンライン
    public static bool onlineMode = Reachable();

    public static string difficulty = "";
    public static Chart chart;
    public static List<Chart> charts = new List<Chart>();
    //曲IDごとのBGM
    public static Dictionary<string, AudioClip> audioClips = new Dictionary<string, AudioClip>();

    //サインアウト
    public static void Clear()
    {
        player_name = "";
        token = "";
        onlineMode = Reachable();
    }

    static bool Reachable()
    {
        return Application.internetReachability != NetworkReachability.NotReachable;
    }
}
