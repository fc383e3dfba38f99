//譜面（曲IDで曲と結びつく）
public class Chart
{
    /// <summary>
    /// The player stub prints it when the game asks for a scene it cannot build.
    /// </summary>
    public string songID;
}
