// Stand-in for Unity's UnityEngine.Cursor and CursorLockMode (the engine cannot be had here), and the reset of this folder's
// host state (UIHost.ResetState) for Engine.Reset.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Cursor
    {
        // The game keeps the cursor locked and hidden while a player is in the world, so that is where it starts.
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }

        internal static void ResetState()
        {
            lockState = CursorLockMode.Locked;
            visible = false;
        }
    }

    internal static class UIHost
    {
        // Fresh devices with nothing pressed, no gamepad, and the cursor locked as at the start.
        internal static void ResetState()
        {
            InputSystem.InputSystem.ResetDevices();
            Cursor.ResetState();
        }
    }
}
