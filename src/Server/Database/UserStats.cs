/// <summary>
/// Holds eight per-user counters that UserData writes as consecutive 4-byte integers.
/// </summary>
public class UserStats
{
    public int WoodCount { get; set; }
    public int StoneCount { get; set; }
    public int FoodCount { get; set; }
    public int CoinCount { get; set; }
    public int MobCount { get; set; }
    public int KillCount { get; set; }
    public int DeadCount { get; set; }
    public int GameTime { get; set; }
}
