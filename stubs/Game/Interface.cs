// Stand-in for the game's interface and HUD types: MenuWindow (windows that open, close and block input),
// GUIManager, MainCamera, Interaction and IInteractible, PlayerConnectionLog, LocalizedText, UIInputHandler
// and SFX_Player; the game cannot be had here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public abstract class MenuWindow : MonoBehaviour
{
    public static List<MenuWindow> AllActiveWindows = new List<MenuWindow>();

    public bool isOpen { get; private set; }

    public virtual bool openOnStart => false;
    public virtual bool selectOnOpen => true;
    public virtual Selectable objectToSelectOnOpen => null;
    public virtual bool closeOnPause => false;
    public virtual bool closeOnUICancel => false;
    public virtual bool blocksPlayerInput => true;
    public virtual bool showCursorWhileOpen => true;

    protected virtual void Start()
    {
        if (isOpen) return;
        if (openOnStart) Open();
        else Show(false);
    }

    // Escape (the game's pause and UI cancel) closes windows that ask for it.
    public virtual void Update()
    {
        if (!isOpen || !(closeOnUICancel || closeOnPause)) return;
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && keyboard[Key.Escape].wasPressedThisFrame) Close();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        if (isOpen) return;
        isOpen = true;
        if (!AllActiveWindows.Contains(this)) AllActiveWindows.Add(this);
        Show(true);
        OnOpen();
        if (selectOnOpen && objectToSelectOnOpen != null) UIInputHandler.SetSelectedObject(objectToSelectOnOpen.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        if (!isOpen) return;
        isOpen = false;
        AllActiveWindows.Remove(this);
        OnClose();
        Show(false);
    }

    public virtual void OnOpen()
    {
    }

    public virtual void OnClose()
    {
    }

    protected virtual void OnDestroy() => AllActiveWindows.Remove(this);

    // A closed window's object is switched off, so nothing of it shows.
    private void Show(bool shown)
    {
        if (this != null && gameObject.activeSelf != shown) gameObject.SetActive(shown);
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public TextMeshProUGUI interactPromptText;

    // True while an open window takes the player's input.
    public bool windowBlockingInput
    {
        get
        {
            foreach (MenuWindow window in MenuWindow.AllActiveWindows)
            {
                if (window != null && window.isOpen && window.blocksPlayerInput) return true;
            }
            return false;
        }
    }

    public bool windowShowingCursor
    {
        get
        {
            foreach (MenuWindow window in MenuWindow.AllActiveWindows)
            {
                if (window != null && window.isOpen && window.showCursorWhileOpen) return true;
            }
            return false;
        }
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The cursor is free only while a window wants it; the hovered thing's prompt is shown.
    private void LateUpdate()
    {
        bool cursor = windowShowingCursor;
        Cursor.lockState = cursor ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = cursor;
        if (interactPromptText != null)
        {
            IInteractible hovered = Interaction.instance != null ? Interaction.instance.currentHovered : null;
            interactPromptText.text = hovered != null && !windowBlockingInput ? hovered.GetInteractionText() : "";
        }
    }

    // Host: the HUD (prompt text and message log) on a canvas, and the interaction that goes with it.
    public static GUIManager Create()
    {
        var go = new GameObject("GAME/GUIManager", typeof(RectTransform));
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        GUIManager manager = go.AddComponent<GUIManager>();
        var prompt = new GameObject("InteractPrompt", typeof(RectTransform));
        prompt.transform.SetParent(go.transform, false);
        manager.interactPromptText = prompt.AddComponent<TextMeshProUGUI>();
        var log = new GameObject("PlayerConnectionLog", typeof(RectTransform));
        log.transform.SetParent(go.transform, false);
        log.AddComponent<PlayerConnectionLog>();
        if (Interaction.instance == null) go.AddComponent<Interaction>();
        return manager;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera cam;

    private void Awake()
    {
        instance = this;
        if (cam == null) cam = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Host: the main camera, following the local character's head.
    public static MainCamera Create()
    {
        var go = new GameObject("MainCamera");
        go.tag = "MainCamera";
        Camera camera = go.AddComponent<Camera>();
        camera.fieldOfView = 70f;
        go.AddComponent<MainCameraMovement>();
        MainCamera main = go.AddComponent<MainCamera>();
        main.cam = camera;
        return main;
    }
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    string GetInteractionText();
}

// What the local player is pointing at, and interacting with it (the interact key, E).
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public IInteractible currentHovered;
    // Host opt-in: pick the hovered thing by a ray from the main camera every frame.
    public bool hoverFromCamera;
    public float distance = 4f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (currentHovered is UnityEngine.Object gone && gone == null) currentHovered = null;
        if (hoverFromCamera) Hover(FromCamera());
        bool blocked = GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
        if (!blocked && CharacterInput.action_interact != null && CharacterInput.action_interact.WasPressedThisFrame()) Interact();
    }

    public void Hover(IInteractible target)
    {
        if (target is UnityEngine.Object gone && gone == null) target = null;
        if (ReferenceEquals(target, currentHovered)) return;
        IInteractible old = currentHovered;
        currentHovered = target;
        if (old is not UnityEngine.Object o || o != null) old?.HoverExit();
        target?.HoverEnter();
    }

    public void Hover(GameObject target) => Hover(Find(target));

    // The local character interacts with what is hovered, if it lets them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact()
    {
        Character character = Character.localCharacter;
        if (currentHovered == null || character == null || character.data.dead) return;
        if (currentHovered.IsInteractible(character)) currentHovered.Interact(character);
    }

    // Host: hover the interactible on (or above) target, then interact with it.
    public void InteractWith(GameObject target)
    {
        Hover(target);
        Interact();
    }

    public static IInteractible Find(GameObject target)
    {
        for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
        {
            foreach (MonoBehaviour behaviour in t.GetComponents<MonoBehaviour>())
            {
                if (behaviour is IInteractible interactible) return interactible;
            }
        }
        return null;
    }

    private IInteractible FromCamera()
    {
        Camera camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (camera == null) return null;
        Transform view = camera.transform;
        return Physics.Raycast(view.position, view.forward, out RaycastHit hit, distance, ~0, QueryTriggerInteraction.Collide)
            ? Find(hit.collider.gameObject)
            : null;
    }
}

// The game's on-screen message log.
public class PlayerConnectionLog : MonoBehaviour
{
    public List<string> messages = new List<string>();

    public void AddMessage(string message)
    {
        messages.Add(message);
        Console.WriteLine("[PlayerConnectionLog] " + message);
    }
}

// The game's string tables: one list of texts per key, in the order of Language.
public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English,
        French,
        Italian,
        German,
        Spanish,
        LatinAm,
        Portuguese,
        Russian,
        Ukrainian,
        SimplChin,
        TradChin,
        Japanese,
        Korean,
        Polish,
        Turkish,
    }

    public static Language CURRENT_LANGUAGE = Language.English;
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    public static string GetNameIndex(string name) => (name ?? "").Trim().ToUpperInvariant();

    // The text in the current language, else in English.
    public static bool TryGetText(string index, out string text)
    {
        text = null;
        if (index == null || !mainTable.TryGetValue(index, out List<string> texts) || texts == null) return false;
        int current = (int)CURRENT_LANGUAGE;
        if (current < texts.Count && !string.IsNullOrEmpty(texts[current])) text = texts[current];
        else if (texts.Count > 0 && !string.IsNullOrEmpty(texts[0])) text = texts[0];
        return text != null;
    }
}

public static class UIInputHandler
{
    public static GameObject selectedObject;

    public static void SetSelectedObject(GameObject target)
    {
        selectedObject = target;
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    public UnityEngine.Audio.AudioMixerGroup defaultMixerGroup;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
