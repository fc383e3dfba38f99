using UnityEngine;

public class Test_pelrelio1 : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {

        SaveDataManager.LoadPlayers();

        // Loads and saves under an empty player name, and logs score and result for songs "0" and
        // "1" on NORMAL.
        SaveDataManager.Load("");

        Debug.Log(SaveDataManager.GetScore("0", "NORMAL"));
        Debug.Log(SaveDataManager.GetResult("0", "NORMAL"));
        Debug.Log(SaveDataManager.GetScore("1", "NORMAL"));
        Debug.Log(SaveDataManager.GetResult("1", "NORMAL"));
        SaveDataManager.Save("");
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
