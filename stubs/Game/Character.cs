// Stand-in for the game's player character: Character, CharacterData, CharacterRefs, CharacterInput,
// CharacterMovement, CharacterRagdoll/Bodypart, the backpack (CharacterBackpackHandler, BackpackOnBackVisuals,
// BackpackSlot), PlayerHandler and MainCameraMovement; the game cannot be had here. Nothing is animated: the
// body parts sit at fixed heights on the root, which stands on the ground, falls and hops under gravity.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public enum BodypartType
{
    Hip,
    Chest,
    Head,
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName = "Scout";
    public CharacterData data;
    public CharacterRefs refs;
    public CharacterInput input;
    public PlayerSlots player;

    private Vector3 _lastPosition;

    public bool IsLocal => photonView != null ? photonView.IsMine : this == localCharacter;

    // The middle of the body.
    public Vector3 Center
    {
        get
        {
            if (refs == null || refs.ragdoll == null || refs.ragdoll.partList.Count == 0) return transform.position + Vector3.up;
            Vector3 sum = Vector3.zero;
            foreach (Bodypart part in refs.ragdoll.partList) sum += part.transform.position;
            return sum / refs.ragdoll.partList.Count;
        }
    }

    public Vector3 Head => GetBodypart(BodypartType.Head) is Bodypart head ? head.transform.position : transform.position;

    // Where held items are placed from (Item.defaultPos is relative to it).
    public Transform HoldAnchor => GetBodypart(BodypartType.Head) is Bodypart head ? head.transform : transform;

    public Bodypart GetBodypart(BodypartType type)
    {
        if (refs == null || refs.ragdoll == null) return null;
        foreach (Bodypart part in refs.ragdoll.partList)
        {
            if (part != null && part.partType == type) return part;
        }
        return null;
    }

    private void Awake()
    {
        AllCharacters.Add(this);
        _lastPosition = transform.position;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (input != null) input.Sample();
        if (refs != null && refs.movement != null) refs.movement.Tick(dt);

        Vector3 forward = transform.forward;
        data.lookDirection = forward;
        forward.y = 0f;
        data.lookDirection_Flat = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;

        Vector3 position = transform.position;
        if (dt > 0f)
        {
            Vector3 velocity = (position - _lastPosition) / dt;
            data.avarageVelocity = Vector3.Lerp(data.avarageVelocity, velocity, 1f - Mathf.Exp(-dt / 0.25f));
        }
        _lastPosition = position;
    }

    public void Hold(Item item)
    {
        if (item == null) return;
        if (data.currentItem != null && data.currentItem != item) Drop();
        item.holderCharacter = this;
        item.itemState = ItemState.Held;
        if (item.rig != null) item.rig.isKinematic = true;
        data.currentItem = item;
    }

    // Lays the held item on the ground in front.
    public Item Drop()
    {
        Item item = data.currentItem;
        data.currentItem = null;
        if (item == null) return null;
        item.holderCharacter = null;
        item.itemState = ItemState.Ground;
        item.isUsingPrimary = false;
        item.isUsingSecondary = false;
        if (item.rig != null) item.rig.isKinematic = false;
        item.transform.position = data.groundPos + data.lookDirection_Flat * 0.6f + Vector3.up * 0.05f;
        return item;
    }

    public void Die()
    {
        data.dead = true;
        data.passedOut = false;
        data.fullyPassedOut = false;
        if (data.currentItem != null) Drop();
    }

    public void AddExtraStamina(float amount) => data.extraStamina = Mathf.Clamp01(data.extraStamina + amount);

    public void WearBackpack(BackpackSlot.BackpackType type)
    {
        player.backpackSlot.backpackType = type;
        refs.backpackHandler.Show(type, !IsLocal);
    }

    // Host: a character standing at position. The local one becomes Character.localCharacter and is owned by
    // the local player; another is owned by the given player.
    public static Character Spawn(Vector3 position, bool local = true, Photon.Realtime.Player owner = null, string name = null)
    {
        if (local || owner == null) owner = PhotonNetwork.LocalPlayer;
        var go = new GameObject(local ? "Character (local)" : "Character");
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = PhotonNetwork.AllocateViewID(owner != null ? owner.ActorNumber : 0);

        Character character = go.AddComponent<Character>();
        character.characterName = name ?? (owner != null && !string.IsNullOrEmpty(owner.NickName) ? owner.NickName : "Scout");
        character.data = go.AddComponent<CharacterData>();
        character.data.groundPos = position;
        character.input = go.AddComponent<CharacterInput>();
        character.player = new PlayerSlots();
        character.refs = new CharacterRefs
        {
            movement = go.AddComponent<CharacterMovement>(),
            ragdoll = go.AddComponent<CharacterRagdoll>(),
            afflictions = go.AddComponent<CharacterAfflictions>(),
            backpackHandler = go.AddComponent<CharacterBackpackHandler>(),
        };
        character.refs.movement.character = character;
        character.refs.afflictions.character = character;

        foreach ((BodypartType type, float height) in new[] { (BodypartType.Hip, 0.95f), (BodypartType.Chest, 1.3f), (BodypartType.Head, 1.65f) })
        {
            var partObject = new GameObject(type.ToString());
            partObject.transform.SetParent(go.transform, false);
            partObject.transform.localPosition = new Vector3(0f, height, 0f);
            Bodypart part = partObject.AddComponent<Bodypart>();
            part.partType = type;
            part.character = character;
            character.refs.ragdoll.partList.Add(part);
        }
        character.refs.backpackHandler.Build(character);
        if (local) localCharacter = character;
        return character;
    }
}

public class CharacterRefs
{
    public CharacterMovement movement;
    public CharacterRagdoll ragdoll;
    public CharacterAfflictions afflictions;
    public CharacterBackpackHandler backpackHandler;
}

public class CharacterData : MonoBehaviour
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isSkeleton;
    // Climbing states are set by whoever climbs (the host here); while any is on, nothing falls.
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isGrounded;
    public bool isJumping;
    public bool isCrouching;
    public float sinceGrounded;
    public float groundedFor;
    public float sinceJump;
    public Vector3 groundPos;
    public Vector3 groundNormal = Vector3.up;
    public Vector3 avarageVelocity;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Item currentItem;
    public float extraStamina;
}

public class CharacterInput : MonoBehaviour
{
    public static InputAction action_interact = Make("Interact", "<Keyboard>/e");
    public static InputAction action_usePrimary = Make("UsePrimary", "<Mouse>/leftButton");

    public bool crouchIsPressed;

    // Read once per frame before movement; nothing holds crouch by itself.
    public void Sample()
    {
        // Crouch is never pressed in this stub, so the character never crouches, whereas the
        // game's CharacterInput reads it from the player's controls.
        crouchIsPressed = false;
    }

    private static InputAction Make(string name, string binding)
    {
        var action = new InputAction(name, InputActionType.Button, binding);
        action.Enable();
        return action;
    }
}

public class CharacterMovement : MonoBehaviour
{
    private const float Gravity = 9.81f;
    private const float StepHeight = 0.5f;
    private const float GroundSnap = 0.05f;
    // Forces are applied as over one physics step of this length.
    private const float PhysicsStep = 0.02f;
    private const float BodyMass = 70f;

    public Character character;
    // Upward push of a jump, as an acceleration over one physics step.
    public float jumpImpulse = 250f;
    public Vector3 velocity;

    private float? _floorWithoutTerrain;

    private static int GroundMask => LayerMask.GetMask("Terrain", "Map", "Default");

    // Decides the stance from this frame's input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMovementState()
    {
        CharacterData data = character.data;
        data.isCrouching = character.input.crouchIsPressed && data.isGrounded && !data.dead;
    }

    // One part's share of a force on the whole body (all parts pushed alike move the body alike).
    public void AddPartForce(Vector3 force, ForceMode mode, int parts)
    {
        parts = Mathf.Max(1, parts);
        float partMass = BodyMass / parts;
        Vector3 change = mode switch
        {
            ForceMode.Force => force * PhysicsStep / partMass,
            ForceMode.Acceleration => force * PhysicsStep,
            ForceMode.Impulse => force / partMass,
            _ => force,
        };
        velocity += change / parts;
    }

    public void Tick(float dt)
    {
        SetMovementState();
        CharacterData data = character.data;
        data.sinceJump += dt;
        Vector3 position = transform.position;
        bool climbing = data.isClimbing || data.isRopeClimbing || data.isVineClimbing;

        float floor;
        Vector3 normal = Vector3.up;
        if (Physics.Raycast(position + Vector3.up * StepHeight, Vector3.down, out RaycastHit hit, 500f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            floor = hit.point.y;
            normal = hit.normal;
            _floorWithoutTerrain = null;
        }
        else
        {
            // No ground below at all: the floor is where the character last stood.
            if (_floorWithoutTerrain == null || (data.isGrounded && velocity.y <= 0f)) _floorWithoutTerrain = position.y;
            floor = _floorWithoutTerrain.Value;
        }

        bool grounded;
        if (climbing)
        {
            velocity = Vector3.zero;
            grounded = false;
        }
        else if (velocity.y > 0f || position.y > floor + GroundSnap)
        {
            velocity.y -= Gravity * dt;
            position += velocity * dt;
            grounded = position.y <= floor && velocity.y <= 0f;
            if (grounded)
            {
                position.y = floor;
                velocity = Vector3.zero;
            }
        }
        else
        {
            position.y = floor;
            velocity = Vector3.zero;
            grounded = true;
        }
        transform.position = position;

        data.isGrounded = grounded;
        if (grounded)
        {
            data.groundedFor += dt;
            data.sinceGrounded = 0f;
            data.groundPos = position;
            data.groundNormal = normal;
            if (data.sinceJump > 0.1f) data.isJumping = false;
        }
        else
        {
            data.groundedFor = 0f;
            data.sinceGrounded += dt;
        }
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Character character;

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (character == null || character.refs == null) return;
        // In this stub a part's force only changes the one shared velocity of CharacterMovement,
        // so the whole body moves as one, whereas in the game each body part of the ragdoll is
        // pushed as a physics body of its own.
        character.refs.movement.AddPartForce(force, mode, character.refs.ragdoll.partList.Count);
    }
}

// What the game keeps per player besides the body (here: the backpack slot). Named apart from Photon's Player.
public class PlayerSlots
{
    public BackpackSlot backpackSlot = new BackpackSlot();
}

public class BackpackSlot
{
    public enum BackpackType
    {
        None,
        Frame,
        Rucksack,
        SpottedRucksack,
    }

    public BackpackType backpackType = BackpackType.None;
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public BackpackOnBackVisuals backpackVisuals;
    public BackpackOnBackVisuals activeBackpackVisuals;

    // The visuals anchor sits on the upper back; the pack's mesh hangs behind it.
    public void Build(Character character)
    {
        var anchor = new GameObject("BackpackOnBack");
        anchor.transform.SetParent(character.transform, false);
        anchor.transform.localPosition = new Vector3(0f, 1.3f, -0.18f);
        backpackVisuals = anchor.AddComponent<BackpackOnBackVisuals>();
        backpackVisuals.character = character;
        backpackVisuals.view = new GameObject("View");
        backpackVisuals.view.transform.SetParent(anchor.transform, false);
        backpackVisuals.view.SetActive(false);
        activeBackpackVisuals = backpackVisuals;
    }

    public void Show(BackpackSlot.BackpackType type, bool visible)
    {
        BackpackOnBackVisuals visuals = backpackVisuals;
        visuals.backpackType = type;
        Transform old = visuals.view.transform.Find("Pack");
        if (old != null) DestroyImmediate(old.gameObject);
        if (type != BackpackSlot.BackpackType.None)
        {
            Vector3 size = type == BackpackSlot.BackpackType.Frame ? new Vector3(0.5f, 0.8f, 0.35f) : new Vector3(0.4f, 0.55f, 0.3f);
            var pack = new GameObject("Pack");
            pack.transform.SetParent(visuals.view.transform, false);
            pack.transform.localPosition = new Vector3(0f, 0f, -size.z * 0.5f);
            pack.AddComponent<MeshFilter>().sharedMesh = GameMeshes.Box(size, type + " pack");
            pack.AddComponent<MeshRenderer>();
        }
        visuals.SetViewActive(visible && type != BackpackSlot.BackpackType.None);
    }
}

public class BackpackOnBackVisuals : MonoBehaviour
{
    public Character character;
    public GameObject view;
    public BackpackSlot.BackpackType backpackType;

    public void SetViewActive(bool active)
    {
        if (view != null && view.activeSelf != active) view.SetActive(active);
    }
}

public static class PlayerHandler
{
    public static Character GetPlayerCharacter(Photon.Realtime.Player player)
    {
        if (player == null) return null;
        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && character.photonView != null && character.photonView.Owner != null
                && character.photonView.Owner.ActorNumber == player.ActorNumber)
            {
                return character;
            }
        }
        return null;
    }
}

// Keeps the camera it sits on at the local character's eyes (unless spectating).
public class MainCameraMovement : MonoBehaviour
{
    // Watching another player after dying.
    public static bool IsSpectating { get; set; }

    private void LateUpdate()
    {
        Character local = Character.localCharacter;
        if (IsSpectating || local == null) return;
        transform.SetPositionAndRotation(local.Head, local.transform.rotation);
    }
}
