//お知らせ（HomeManagerがSystem.Text.Jsonで読むのでプロパティ）
public class News
{
    /// <summary>
    /// Read from the portal's news answer, a JSON array of news files.
    /// </summary>
    public string title { get; set; }
    public string date { get; set; }
    public string text { get; set; }
}
