// Stand-in for the game's own API (Marrow rig, hands, grips, guns, holsters, XR devices, warehouse,
// spawner, scene streamer, menu, avatar). These hold the state the mod reads and writes; the game's
// reactions to it (grabbing, firing, walking, spawning) are played by the game stand-in, stubs/Game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppCysharp.Threading.Tasks
{
    /// <summary>
    /// IsCompleted is a plain field here, so default(UniTask), which InitializeXRLoader returns,
    /// reads as not completed, unlike Cysharp's UniTask, where the default value is a completed
    /// task.
    /// </summary>
    public struct UniTask
    {
        public bool IsCompleted;
        public static UniTask CompletedTask => new() { IsCompleted = true };
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float _strengthUpper = 1f, _strengthLower = 1f, _strengthGrip = 1f, _speed = 1f, _agility = 1f;
        public float _massTotal = 75f, _massChest = 20f, _massArm = 4f;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID { get; }
        public Barcode(string id) { ID = id; }
        public override string ToString() => ID;
    }
    public class SpawnableCrateReference
    {
        public Barcode Barcode { get; }
        public SpawnableCrateReference(string id) { Barcode = new Barcode(id); }
    }
    public class AvatarCrateReference
    {
        public Barcode Barcode { get; set; }
    }
    public class LevelCrate
    {
        public string Title { get; set; }
        public Barcode Barcode { get; set; }
    }
    public class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; set; }
        public bool initialized { get; set; }
        /// <summary>Crate barcodes to what a spawn of each builds.</summary>
        public readonly Dictionary<string, Func<GameObject>> Crates = new();
        public bool HasCrate(Barcode b) => b != null && Crates.ContainsKey(b.ID);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public Warehouse.SpawnableCrateReference crateRef;
        public object policyData;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public bool Despawned;
        public void Despawn() { Despawned = true; gameObject.SetActive(false); }
    }

    public static class AssetSpawner
    {
        public static readonly List<Data.Spawnable> Registered = new();
        /// <summary>Requests not yet built; the game stand-in builds them a few frames later.</summary>
        public static readonly List<(Data.Spawnable s, Vector3 pos, Quaternion rot, Action<GameObject> done)> Pending = new();
        public static void Register(Data.Spawnable s) => Registered.Add(s);
        public static void SpawnAsync(Data.Spawnable s, Vector3 pos, Quaternion rot, Il2CppSystem.Nullable<Vector3> scale, Transform parent,
            bool ignorePolicy, Il2CppSystem.Nullable<int> group, Action<GameObject> spawned, Action<GameObject> despawned, object extra)
        {
            if (!Registered.Contains(s)) throw new InvalidOperationException("spawnable not registered");
            Pending.Add((s, pos, rot, spawned));
        }
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public class StreamSession { public Warehouse.LevelCrate Level { get; set; } }
    public static class SceneStreamer
    {
        public static StreamSession Session { get; set; }
        /// <summary>Level loads asked for; the game stand-in performs them.</summary>
        public static readonly List<Warehouse.Barcode> Requests = new();
        public static void Load(Warehouse.Barcode level, Warehouse.Barcode loadScene) => Requests.Add(level);
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public float health = 100f;
        public void TakeDamage(float damage) { health = Mathf.Max(0f, health - damage); isDead |= health <= 0f; }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Input
{
    public enum XRControllerType { None, Normal }
}

namespace Il2CppSLZ.Marrow
{
    using Il2CppSLZ.Marrow.Input;

    /// <summary>A tracked device as the game keeps it; Refresh is the runtime's per-update read.</summary>
    public class XRDevice : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public bool _IsConnected_k__BackingField, _IsTracking_k__BackingField;
        public Vector3 _Position_k__BackingField, _Velocity_k__BackingField, _AngularVelocity_k__BackingField, _lastPosition;
        public Quaternion _Rotation_k__BackingField = Quaternion.identity, _lastRotation = Quaternion.identity;
        public double _UpdateTime_k__BackingField, _lastUpdateTime;
        public bool IsConnected => _IsConnected_k__BackingField;
        public Vector3 Position => _Position_k__BackingField;
        public Quaternion Rotation => _Rotation_k__BackingField;

        /// <summary>Reads the headset runtime. With none there, the device reads as zero and disconnected.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Refresh()
        {
            _IsConnected_k__BackingField = _IsTracking_k__BackingField = false;
            _Position_k__BackingField = _Velocity_k__BackingField = _AngularVelocity_k__BackingField = Vector3.zero;
            _Rotation_k__BackingField = Quaternion.identity;
        }
    }

    public class XRHMD : XRDevice { }

    public class XRController : XRDevice
    {
        public XRControllerType _Type_k__BackingField;
        public Vector2 _Joystick2DAxis_k__BackingField;
        public bool _JoystickTouch_k__BackingField, _JoystickButton_k__BackingField, _JoystickButtonDown_k__BackingField, _JoystickButtonUp_k__BackingField;
        public float _Trigger_k__BackingField, _TriggerForce_k__BackingField;
        public bool _TriggerTouched_k__BackingField, _TriggerButton_k__BackingField, _TriggerButtonDown_k__BackingField, _TriggerButtonUp_k__BackingField;
        public float _Grip_k__BackingField, _GripForce_k__BackingField, _GripVelocity_k__BackingField;
        public bool _GripButton_k__BackingField, _GripButtonDown_k__BackingField, _GripButtonUp_k__BackingField;
        public bool _AButton_k__BackingField, _AButtonDown_k__BackingField, _AButtonUp_k__BackingField, _ATouch_k__BackingField;
        public bool _BButton_k__BackingField, _BButtonDown_k__BackingField, _BButtonUp_k__BackingField, _BTouch_k__BackingField;
        public bool _MenuButton_k__BackingField, _MenuButtonDown_k__BackingField, _MenuButtonUp_k__BackingField;
        public float _IndexFinger_k__BackingField, _MiddleFinger_k__BackingField, _RingFinger_k__BackingField, _PinkyFinger_k__BackingField, _ThumbFinger_k__BackingField;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Refresh()
        {
            base.Refresh();
            _Joystick2DAxis_k__BackingField = Vector2.zero;
            _Trigger_k__BackingField = _Grip_k__BackingField = 0f;
            _TriggerButton_k__BackingField = _GripButton_k__BackingField = _AButton_k__BackingField = _BButton_k__BackingField = _MenuButton_k__BackingField = false;
        }
    }

    /// <summary>The OpenXR runtime's device classes, whose Refresh the game calls through the virtual slot.</summary>
    public class OpenXRHMD : XRHMD { }
    public class OpenXRController : XRController { }

    public class XRApi : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public XRController LeftController { get; set; }
        public XRController RightController { get; set; }
        public XRHMD HMD { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppCysharp.Threading.Tasks.UniTask InitializeXRLoader()
        {
            // The real loader would start the headset runtime and wait for it; there is none here.
            return default;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPostNewInputUpdate() { }
    }

    public static class TimeManager
    {
        public static bool _isPaused;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PAUSE() { _isPaused = true; Time.timeScale = 0f; AudioListener.pause = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UNPAUSE() { _isPaused = false; Time.timeScale = 1f; AudioListener.pause = false; }
    }

    public class SimpleTransform { public Vector3 position; public Quaternion rotation = Quaternion.identity; }

    public class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO;
        public Grip AttachedGrip;
        public bool HasAttachedObject() => m_CurrentAttachedGO != null;
        public void DetachObject() { m_CurrentAttachedGO = null; AttachedGrip = null; }
    }

    public class Grip : MonoBehaviour
    {
        public bool IsInteractionDisabled { get; set; }
        /// <summary>Where a hand holding this grip sits, relative to the grip.</summary>
        public Vector3 HandOffset;
        public Quaternion HandRotation = Quaternion.identity;
        public Hand SnatchedBy;
        public void Snatch(Hand h, bool b) => SnatchedBy = h;
        public void CancelSnatch(Hand h) { if (SnatchedBy == h) SnatchedBy = null; }
        public void ForceDetach(Hand h) { if (h.AttachedGrip == this) h.DetachObject(); }
        public SimpleTransform GetTargetInWorld(Hand h) => new() { position = transform.TransformPoint(HandOffset), rotation = transform.rotation * HandRotation };
    }

    public class ForcePullGrip : MonoBehaviour
    {
        public Hand PulledBy;
        public void Pull(Hand h) => PulledBy = h;
    }

    public class InteractableHost : MonoBehaviour { }

    public class Gun : MonoBehaviour
    {
        public Grip triggerGrip;
        public Grip[] otherGrips = Array.Empty<Grip>();
        public Transform firePointTransform;
        public int rounds = 0, magazineSize = 12;
        public bool chambered;
        public int Fired;
        public void InstantLoadAsync() => rounds = magazineSize;
        public void Charge() { if (!chambered && rounds > 0) { rounds--; chambered = true; } }
    }

    public class Projectile : MonoBehaviour
    {
        public bool isFinished;
        public Vector3 _direction;
        public float currentSpeed;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBulletObject(object data, Transform from, Vector3 localPos, Quaternion localRot, object owner, object ignore) { }
    }

    public class WeaponSlot : MonoBehaviour { }

    public class InventorySlotReceiver : MonoBehaviour
    {
        public WeaponSlot _slottedWeapon;
        /// <summary>Barcodes asked for by SpawnInSlotAsync; the game stand-in fills them in.</summary>
        public readonly List<Warehouse.Barcode> SpawnRequests = new();
        public Hand GrabbedBy;
        public void OnHandGrab(Hand h) => GrabbedBy = h;
        public void InsertInSlot(InteractableHost host)
        {
            _slottedWeapon = host.GetComponentInChildren<WeaponSlot>(true) ?? host.gameObject.AddComponent<WeaponSlot>();
        }
        public void SpawnInSlotAsync(Warehouse.Barcode b) => SpawnRequests.Add(b);
    }

    public class SlotContainer : MonoBehaviour { public InventorySlotReceiver inventorySlotReceiver; }
    public class Inventory : MonoBehaviour { public SlotContainer[] bodySlots = Array.Empty<SlotContainer>(); }

    public class Health : MonoBehaviour
    {
        public float curr_Health = 100f, max_Health = 100f;
        public bool deathIsImminent;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TAKEDAMAGE(float damage)
        {
            curr_Health = Mathf.Max(0f, curr_Health - damage);
            if (curr_Health <= 0f) deathIsImminent = true;
        }
    }
    public class Player_Health : Health
    {
        /// <summary>A hit on the player from a direction: what the game's attacks call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveHit(float damage, Vector3 direction) => TAKEDAMAGE(damage);
    }

    public class Rig : MonoBehaviour
    {
        public Transform m_pelvis, m_chest, m_head, m_handRt, m_handLf;
    }
    public class RemapRig : Rig { }
    public class VirtualRig : Rig { }
    public class PhysicsRig : Rig
    {
        public Hand leftHand, rightHand;
        public int Calibrations;
        public void CalibrateJoints(VRMK.Avatar avatar) => Calibrations++;
    }

    public class BaseController : MonoBehaviour { }

    public class ControllerRig : MonoBehaviour
    {
        public Transform headset, vrRoot;
        public Camera[] cameras = Array.Empty<Camera>();
        public BaseController leftController, rightController;
    }
    public class OpenControllerRig : ControllerRig
    {
        public float degreesPerSnap = 30f;
    }

    /// <summary>A vehicle seat. A seated rig is held in it by the game; the driver's seat carries the steering wheel.</summary>
    public class Seat : MonoBehaviour
    {
        public RigManager rigManager;
        public void IngressRig(RigManager rm) { rigManager = rm; }
        public void EgressRig(bool keepVelocity) { rigManager = null; }
    }

    public class RigManager : MonoBehaviour
    {
        public ControllerRig ControllerRig { get; set; }
        public PhysicsRig physicsRig;
        public RemapRig remapHeptaRig;
        public VirtualRig virtualHeptaRig;
        public VRMK.Avatar avatar;
        public Inventory inventory;
        public Player_Health health;
        public Warehouse.AvatarCrateReference AvatarCrate { get; set; } = new();
        public readonly List<Warehouse.Barcode> AvatarSwaps = new();
        public void SwapAvatarCrate(Warehouse.Barcode b, bool x) => AvatarSwaps.Add(b);
        /// <summary>Moves the whole rig so its feet stand at the point.</summary>
        public void Teleport(Vector3 feet, bool zeroVelocity) => transform.position = feet;
    }
}

namespace Il2CppSLZ.Bonelab
{
    using Il2CppSLZ.Marrow;

    public class SpawnGun : Gun { }

    public class Cursor : MonoBehaviour { public bool isLeft; }

    public class PopUpMenuView : MonoBehaviour
    {
        public bool m_IsActivated;
        public Cursor _lastCursor;
        public GameObject cursorEnd;
        public bool SpawnMenuOpen;
        public void Activate() { m_IsActivated = true; SpawnMenuOpen = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate() { m_IsActivated = false; SpawnMenuOpen = false; }
        public void _AddSpawnMenu_b__65_0() => SpawnMenuOpen = true;
    }

    public class LaserCursor : MonoBehaviour
    {
        public BaseController activeController;
        public bool m_isActive, cursorHidden;
        public GameObject cursorEnd;
    }

    public class UIRig : MonoBehaviour
    {
        public static UIRig Instance { get; set; }
        public PopUpMenuView popUpMenu;
    }
}
