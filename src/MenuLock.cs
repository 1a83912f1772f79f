namespace FlatPlayer;

/// <summary>Keeps the game's menu open until you pick something or close it yourself.</summary>
public static class MenuLock
{
    public static int Blocked;
    public static void Allow(float seconds) { }
}
