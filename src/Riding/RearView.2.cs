/*
 * Shows a small picture-in-picture view from behind the local character while the configured key
 * is held. The character must also be alive, and no window may be blocking input. The key setting
 * is parsed again only when its text changes. The camera is copied once from the main camera and
 * is enabled only while the view is wanted. Active exposes that state to other code each frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace GuineaPigsAndTreats.Riding
{
    [DefaultExecutionOrder(31020)]
    internal sealed class RearView : MonoBehaviour
    {
        private Key _key = Key.J;
        private string _parsedKey = "";
        private Camera _camera;

        public static bool Active { get; private set; }

        private void LateUpdate()
        {
            RefreshKey();
            Character local = Character.localCharacter;
            var keyboard = Keyboard.current;
            bool wanted = keyboard != null && _key != Key.None && keyboard[_key].isPressed &&
                          local != null && !local.data.dead && (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput);
            // Active is set before the early returns, so it is false on every frame the view is
            // off.
            Active = wanted;
            if (!wanted)
            {
                // The camera is only disabled here and is kept for reuse.
                if (_camera != null && _camera.enabled) _camera.enabled = false;
                return;
            }
            Camera camera = EnsureCamera();
            if (camera == null) return;
            camera.enabled = true;
            CharacterBackpackHandler handler = local.refs.backpackHandler;
            // Backpack visuals are switched to view mode only when a backpack is equipped.
            if (handler != null && local.player != null && local.player.backpackSlot.backpackType != BackpackSlot.BackpackType.None)
                handler.activeBackpackVisuals.SetViewActive(true);

            // The seat uses the pig size divided by 1.3; for example, PigSize 1.3 gives 1.
            if (BackpackSeat.TryGet(local, Plugin.PigSize.Value / 1.3f, out BackpackSeat seat))
            {
                // The camera sits 1.3 units behind, 0.35 up and 0.35 to the side of the seat top,
                // aimed back at it. If no seat is found, it keeps its last pose.
                Vector3 position = seat.Top + seat.Back * 1.3f + seat.Up * 0.35f + seat.Side * 0.35f;
                camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(seat.Top - position, Vector3.up));
            }
        }

        private Camera EnsureCamera()
        {
            if (_camera != null) return _camera;
            Camera main = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            if (main == null) return null;
            GameObject holder = new GameObject("GuineaPigRearView");
            // Kept across scene loads so the cached _camera reference stays valid.
            Object.DontDestroyOnLoad(holder);
            _camera = holder.AddComponent<Camera>();
            _camera.CopyFrom(main);
            // A depth 10 above the main camera draws this view on top, in the lower-right region
            // from 66% to 98% across and 4% to 40% up.
            _camera.depth = main.depth + 10;
            _camera.rect = new Rect(0.66f, 0.04f, 0.32f, 0.36f);
            _camera.fieldOfView = 50f;
            _camera.nearClipPlane = 0.05f;
            _camera.enabled = false;
            return _camera;
        }

        private void RefreshKey()
        {
            string value = Plugin.RearViewKey.Value;
            if (value == _parsedKey) return;
            _parsedKey = value;
            // The parse is trimmed and ignores case. An unknown name gives Key.None, which keeps
            // the view off.
            _key = System.Enum.TryParse(value.Trim(), true, out Key parsed) ? parsed : Key.None;
        }
    }
}
