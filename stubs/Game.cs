// Stand-in for the waterpark game's own classes that the plug-in uses: the player with its camera,
// movement, interaction, inventory and wetness systems, the rest spots (one class per kind), their
// slots, outlines and guests. Plain components holding the state that the host program sets.
using System;
using System.Linq;
using UnityEngine;

public class CharacterBase : MonoBehaviour
{
    public Animator Animator { get; set; }
}

public class ObservableValue<T>
{
    public T Value { get; set; }
}

public class PlayerCharacter : CharacterBase
{
    public static PlayerCharacter Local { get; set; }

    public bool IsOwner { get; set; } = true;
    public object RootMotionController { get; set; }
    public ObservableValue<bool> IsInFreeCamera { get; } = new ObservableValue<bool>();
    public CameraSystem CameraSystem { get; set; }
    public PlayerMovementController PlayerMovementController { get; set; }
    public PlayerInteractionSystem InteractionSystem { get; set; }
    public PlayerInventorySystem InventorySystem { get; set; }
    // The game stops the torso turning toward what the camera looks at; nothing here turns it.
    public void SetTorsoLookAtSuppressed(bool suppressed) { }
}

public class CameraSystem : MonoBehaviour
{
    public enum ECameraMode { FIRST_PERSON, THIRD_PERSON }

    public ECameraMode CurrentCameraMode { get; private set; }

    public void SwitchCameraMode(ECameraMode mode, bool applySmoothing, bool saveToStack, bool autoPop) => CurrentCameraMode = mode;
}

[Flags]
public enum MovementLockReason { None = 0, Interaction = 1, Menu = 2, Ragdoll = 4 }

// Lives on the player's root object, which Teleport moves.
public class PlayerMovementController : MonoBehaviour
{
    public bool IsInWater { get; set; }
    public float WaterWalkSpeed { get; set; } = 1.5f;
    public MovementLockReason PlayerMovementLockReason { get; set; }
    public bool CanMove { get; set; } = true;
    public bool LockCameraControl { get; set; }

    public void Teleport(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);

    // Movement comes back unless something still locks it.
    public void UpdateControlState() => CanMove = PlayerMovementLockReason == MovementLockReason.None;
}

public class PlayerInteractionSystem : MonoBehaviour
{
    public PlayerInteractionSystem() { OnInteractionUpdatedEvent = Show; }

    public Action<string> OnInteractionUpdatedEvent;
    public string Prompt { get; private set; } = "";

    // The game shows the prompt on screen; here it is printed when it changes.
    private void Show(string text)
    {
        if (text == Prompt) return;
        Prompt = text;
        lock (Console.Out) Console.WriteLine($"[Prompt] '{text}'");
    }
}

public class BaseItem : MonoBehaviour { }

public class PlayerInventorySystem : MonoBehaviour
{
    public readonly System.Collections.Generic.List<BaseItem> Items = new System.Collections.Generic.List<BaseItem>();

    public int CurrentIndex { get; set; }
    public bool IsHoldingCharacter { get; set; }
    public BaseItem CurrentItemLogic => CurrentIndex >= 0 && CurrentIndex < Items.Count ? Items[CurrentIndex] : null;
    public BaseItem HandsReference => Items.FirstOrDefault();
}

public class PlayerWetnessSystem : MonoBehaviour
{
    public float currentWetness { get; private set; }

    public void ForceSetWetness(float wetness) => currentWetness = wetness;
}

public class PlayerEmoteSystem : MonoBehaviour { }

public class OutlineController : MonoBehaviour
{
    public bool Highlighted { get; private set; }

    public void SetHighlight(bool on) => Highlighted = on;
}

public static class MirrorUtility
{
    public static Quaternion GetVisualRotation(Transform t) => t.rotation;
}

public class InteractionInfo
{
    public CayplayAI.AIBrain CurrentNPC { get; set; }
    public bool IsAvailable { get; set; } = true;
    public Transform InteractionPosition { get; set; }
}

public class SimpleInteraction : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<InteractionInfo> Interactors { get; } = new Il2CppSystem.Collections.Generic.List<InteractionInfo>();
    public string AnimationState { get; set; } = "";
    public string AnimationBool { get; set; } = "";
    public string AnimationTriggerIn { get; set; } = "";
    public string AnimationTriggerOut { get; set; } = "";
    public string InteractionType { get; set; } = "Rest";
    public string InteractionLocation { get; set; } = "Outdoor";
    public string InteractionLogic { get; set; } = "Timed";
    public int MaxSimultaneousUsers => Interactors.Count;
    public int NumCurrentUsers => Interactors.Count(i => i.CurrentNPC != null);
    public bool CanBeUsedByVisitor { get; set; } = true;
    public bool CanBeUsedByStaff { get; set; }
    public bool ShouldRotateTowardsInteractionSpot { get; set; } = true;
    public float DismissTime { get; set; } = 10f;
    public Transform ExitPoint { get; set; }
}

public class BenchInteraction : SimpleInteraction
{
    public static int BenchSittingStyle => Animator.StringToHash("BenchSittingStyle");
}

public class BenchIdleInteraction : SimpleInteraction { }
public class LoungerInteraction : SimpleInteraction { }
public class HotTubInteraction : SimpleInteraction { }
public class SaunaInteraction : SimpleInteraction { }
public class ShowerInteraction : SimpleInteraction { }
public class StaffRestInteraction : SimpleInteraction { }

public class DivingSpot
{
    public Transform DivePosition { get; set; }
}

public class DivingInteraction : SimpleInteraction
{
    public Il2CppSystem.Collections.Generic.List<DivingSpot> DivingSpots { get; } = new Il2CppSystem.Collections.Generic.List<DivingSpot>();
}

public class HotTubControlButton : MonoBehaviour { }
public class HotTubOptionButton : MonoBehaviour { }
public class SaunaBucketInteractable : MonoBehaviour { }
public class SaunaStoveInteractable : MonoBehaviour { }

namespace CayplayAI
{
    public class AIBrain : MonoBehaviour
    {
        public Animator Animator { get; set; }
        public string currentStateName { get; set; } = "Idle";
    }
}
