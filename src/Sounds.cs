namespace FlatPlayer;

/// <summary>Your own Kamehameha sound and music, from UserData/FlatPlayer.</summary>
public static class Sounds
{
    public static bool HasOwnKamehameha => false;
    public static void Update() { }
    public static void ToggleMusic() { }
    public static void StopMusic() { }
    public static void KamehamehaStart() { }
    public static void KamehamehaStop() { }
}
