// Stand-in for Unity's UnityEngine.Cursor and CursorLockMode (the engine cannot be had here).
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Cursor
    {
        // The game keeps the cursor locked and hidden while a player is in the world, so that is where it starts.
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }
}
