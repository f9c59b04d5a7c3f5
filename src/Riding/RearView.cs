/*
 * While the configured key is held by a living local character and no window blocks input, shows a
 * small second camera in the lower right of the screen looking back at the carrier seat, and
 * publishes that state through Active. The key text is re-parsed only when it changes, and the
 * camera is made the first time it is needed and afterwards only switched on or off.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace GuineaPigsAndTreats.Riding;

[DefaultExecutionOrder(31020)]
internal sealed class RearView : MonoBehaviour
{
    public static bool Active { get; private set; }

    private Camera _camera;
    private Key _key = Key.J;
    // No key name can equal the start value, so the first LateUpdate always parses the setting.
    private string _parsedKey = "\0";

    private void LateUpdate()
    {
        RefreshKey();
        Character local = Character.localCharacter;
        Keyboard keyboard = Keyboard.current;
        // An unparsable key name becomes Key.None, which keeps the view off.
        bool wanted = keyboard != null && _key != Key.None && keyboard[_key].isPressed &&
            local != null && !local.data.dead && (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput);
        Active = wanted;
        if (!wanted)
        {
            if (_camera != null && _camera.enabled)
                _camera.enabled = false;
            return;
        }

        Camera cam = EnsureCamera();
        if (cam == null)
            return;
        cam.enabled = true;
        // While looking back, the worn backpack is shown.
        CharacterBackpackHandler handler = local.refs.backpackHandler;
        if (handler != null && local.player != null && local.player.backpackSlot.backpackType != BackpackSlot.BackpackType.None)
            handler.activeBackpackVisuals.SetViewActive(true);

        // If no seat is found, the camera stays on at its previous pose.
        if (!BackpackSeat.TryGet(local, Plugin.PigSize.Value / 1.3f, out BackpackSeat seat))
            return;
        // 1.3 behind the seat top, 0.35 up and 0.35 aside, looking at the top with world up so the
        // horizon stays level.
        Vector3 from = seat.Top + seat.Back * 1.3f + seat.Up * 0.35f + seat.Side * 0.35f;
        cam.transform.SetPositionAndRotation(from, Quaternion.LookRotation(seat.Top - from, Vector3.up));
    }

    private Camera EnsureCamera()
    {
        if (_camera != null)
            return _camera;
        Camera main = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        if (main == null)
            return null;
        // A camera on its own object, with the main camera's settings copied over.
        GameObject rig = new("GuineaPigRearView");
        // Kept across scene loads, so one camera serves from then on.
        Object.DontDestroyOnLoad(rig);
        _camera = rig.AddComponent<Camera>();
        _camera.CopyFrom(main);
        // A higher depth draws it after the main camera, in a viewport from 66% to 98% across and
        // 4% to 40% up.
        _camera.depth = main.depth + 10f;
        _camera.rect = new Rect(0.66f, 0.04f, 0.32f, 0.36f);
        _camera.fieldOfView = 50f;
        _camera.nearClipPlane = 0.05f;
        _camera.enabled = false;
        return _camera;
    }

    private void RefreshKey()
    {
        string value = Plugin.RearViewKey.Value;
        if (value == _parsedKey)
            return;
        _parsedKey = value;
        // Trimmed and matched ignoring case.
        _key = System.Enum.TryParse(value.Trim(), true, out Key key) ? key : Key.None;
    }
}
