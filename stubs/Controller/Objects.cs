// Replacement of the character controller the add-on plugs into: camera, UI monitors, items, inventory, pickups,
// trajectories, first person objects and maths helpers. The controller is its maker's own product and cannot be had
// here; this is written from the add-on's calls alone.
using System.Collections.Generic;
using Opsive.Shared.Events;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.FirstPersonController.Items;
using Opsive.UltimateCharacterController.Inventory;
using Opsive.UltimateCharacterController.Items;
using Opsive.UltimateCharacterController.Items.Actions;
using Opsive.UltimateCharacterController.Utility;
using Opsive.UltimateCharacterController.VR;
using UnityEngine;

namespace Opsive.UltimateCharacterController.Utility
{
    /// <summary>
    /// Angle, rotation and layer helpers.
    /// </summary>
    public static class MathUtility
    {
        /// <summary>
        /// The angle taken into [-180, 180], then clamped to the limits.
        /// </summary>
        public static float ClampAngle(float angle, float min, float max) => Mathf.Clamp(ClampInnerAngle(angle), min, max);

        /// <summary>
        /// The angle taken into [-180, 180].
        /// </summary>
        public static float ClampInnerAngle(float angle) => Mathf.DeltaAngle(0, angle);

        /// <summary>
        /// The rotation relative to the world rotation.
        /// </summary>
        public static Quaternion InverseTransformQuaternion(Quaternion worldRotation, Quaternion rotation) => Quaternion.Inverse(worldRotation) * rotation;

        public static Vector3 TransformPoint(Vector3 worldPosition, Quaternion rotation, Vector3 localPosition) => worldPosition + rotation * localPosition;
        public static Vector3 TransformDirection(Vector3 direction, Quaternion rotation) => rotation * direction;
        public static bool InLayerMask(int layer, int layerMask) => (layerMask & (1 << layer)) != 0;
    }

    /// <summary>
    /// Transform helpers.
    /// </summary>
    public static class TransformExtensions
    {
        /// <summary>
        /// Moves the transform under the parent, at the parent's origin.
        /// </summary>
        public static void SetParentOrigin(this Transform transform, Transform parent)
        {
            transform.SetParent(parent);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }
    }
}

namespace Opsive.UltimateCharacterController.Game
{
    /// <summary>
    /// The layer numbers.
    /// </summary>
    public static class LayerManager
    {
        public const int TransparentFX = 1;
        public const int IgnoreRaycast = 2;
        public const int UI = 5;
        public const int VisualEffect = 28;
        public const int Overlay = 29;
        public const int SubCharacter = 30;
        public const int Character = 31;
    }
}

namespace Opsive.UltimateCharacterController.Camera
{
    /// <summary>
    /// The camera of a character: it follows the character's position each frame and takes the character's rotation when
    /// the character's transform changes at once.
    /// </summary>
    public class CameraController : MonoBehaviour, ILookSource
    {
        private GameObject m_Character;

        public GameObject GameObject => gameObject;
        public Transform Transform => transform;
        /// <summary>The distance that the character can look and aim.</summary>
        public float LookDirectionDistance { get; set; } = 10;

        /// <summary>
        /// The VR camera under the controller when there is one, else the controller's own transform.
        /// </summary>
        public Transform CameraTransform
        {
            get {
                var vrCamera = GetComponentInChildren<VRCameraIdentifier>();
                return vrCamera != null ? vrCamera.transform : transform;
            }
        }

        /// <summary>
        /// The character the camera is attached to. Attaching makes the camera the character's look source and tells the
        /// UI monitors with OnCameraAttachCharacter.
        /// </summary>
        public GameObject Character
        {
            get { return m_Character; }
            set {
                if (m_Character != null) {
                    EventHandler.UnregisterEvent<bool>(m_Character, "OnCharacterImmediateTransformChange", OnImmediateTransformChange);
                    m_Character.GetComponent<UltimateCharacterLocomotion>().LookSource = null;
                }
                m_Character = value;
                if (m_Character != null) {
                    EventHandler.RegisterEvent<bool>(m_Character, "OnCharacterImmediateTransformChange", OnImmediateTransformChange);
                    m_Character.GetComponent<UltimateCharacterLocomotion>().LookSource = this;
                    OnImmediateTransformChange(true);
                }
                EventHandler.ExecuteEvent(gameObject, "OnCameraAttachCharacter", m_Character);
            }
        }

        private void LateUpdate()
        {
            if (m_Character != null) {
                transform.position = m_Character.transform.position;
            }
        }

        private void OnImmediateTransformChange(bool snapAnimator)
        {
            transform.SetPositionAndRotation(m_Character.transform.position, m_Character.transform.rotation);
        }
    }
}

namespace Opsive.UltimateCharacterController.UI
{
    /// <summary>
    /// A UI element that shows the character of the scene's camera: attached when the camera is attached.
    /// </summary>
    public abstract class CharacterMonitor : MonoBehaviour
    {
        protected GameObject m_CameraGameObject;
        protected GameObject m_Character;

        /// <summary>
        /// Finds the scene's camera and attaches to its character.
        /// </summary>
        protected virtual void Awake()
        {
            var cameraController = FindObjectOfType<Camera.CameraController>();
            if (cameraController == null) {
                return;
            }
            m_CameraGameObject = cameraController.gameObject;
            EventHandler.RegisterEvent<GameObject>(m_CameraGameObject, "OnCameraAttachCharacter", OnAttachCharacter);
            if (cameraController.Character != null) {
                OnAttachCharacter(cameraController.Character);
            }
        }

        protected virtual void OnAttachCharacter(GameObject character)
        {
            m_Character = character;
        }
    }
}

namespace Opsive.UltimateCharacterController.VR
{
    /// <summary>
    /// The hand queries of the VR hand handler.
    /// </summary>
    public interface IVRHandHandler
    {
        Transform GetHandTransform(int slotID);
        int GetSlotCount();
        GameObject GetHand(int slotID);
        Vector3 GetVelocity(int slotID);
    }

    /// <summary>
    /// An item thrown with the hand's velocity.
    /// </summary>
    public interface IVRThrowableItem
    {
        void Equip();
        void Unequip();
        Vector3 GetVelocity();
    }

    /// <summary>Marks the VR camera.</summary>
    public class VRCameraIdentifier : MonoBehaviour { }
}

namespace Opsive.UltimateCharacterController.Items.Actions
{
    /// <summary>
    /// A value that an item's motion offsets its holder by, such as a perspective item's pivot offset.
    /// </summary>
    public class Spring
    {
        public Vector3 Value { get; set; }
    }
}

namespace Opsive.UltimateCharacterController.Items
{
    /// <summary>
    /// Where the items of a slot are held.
    /// </summary>
    public class CharacterItemSlot : MonoBehaviour
    {
        public int ID { get; set; }
    }

    /// <summary>
    /// An item that the character can hold in a slot.
    /// </summary>
    public class CharacterItem : MonoBehaviour
    {
        public int SlotID { get; set; }
        public MonoBehaviour ActivePerspectiveItem => GetComponent<FirstPersonPerspectiveItem>();
    }
}

namespace Opsive.UltimateCharacterController.FirstPersonController.Items
{
    /// <summary>
    /// How an item is held in first person: its pivot springs offset the hand that holds it.
    /// </summary>
    public class FirstPersonPerspectiveItem : MonoBehaviour
    {
        public Spring PivotPositionSpring { get; } = new Spring();
        public Spring PivotRotationSpring { get; } = new Spring();
    }
}

namespace Opsive.UltimateCharacterController.FirstPersonController.Character
{
    /// <summary>
    /// The parent of the character's first person objects.
    /// </summary>
    public class FirstPersonObjects : MonoBehaviour
    {
        public bool RotateWithCrosshairs { get; set; } = true;
    }
}

namespace Opsive.UltimateCharacterController.FirstPersonController.Character.Identifiers
{
    /// <summary>
    /// Identifies a first person object.
    /// </summary>
    public class FirstPersonBaseObject : MonoBehaviour
    {
        public uint ID { get; set; }
        public bool AlwaysActive { get; set; }
    }
}

namespace Opsive.UltimateCharacterController.Inventory
{
    /// <summary>
    /// The items the character holds, one a slot.
    /// </summary>
    public class InventoryBase : MonoBehaviour
    {
        private CharacterItem[] m_Items = new CharacterItem[1];

        public int SlotCount { get { return m_Items.Length; } set { System.Array.Resize(ref m_Items, value); } }

        public CharacterItem GetActiveCharacterItem(int slotID) => m_Items[slotID];

        /// <summary>
        /// Puts the item into the slot, and equips it: executes OnAbilityWillEquipItem and calls Equip of a throwable item.
        /// </summary>
        public void AddItem(CharacterItem characterItem, int slotID, bool equip)
        {
            m_Items[slotID] = characterItem;
            if (equip) {
                EventHandler.ExecuteEvent(gameObject, "OnAbilityWillEquipItem", characterItem, slotID);
                characterItem.GetComponent<IVRThrowableItem>()?.Equip();
            }
        }

        /// <summary>
        /// Drops the item of the slot: calls Unequip of a throwable item, executes OnInventoryRemoveItem, and the item leaves the character.
        /// </summary>
        public void RemoveItem(int slotID)
        {
            var characterItem = m_Items[slotID];
            if (characterItem == null) {
                return;
            }
            m_Items[slotID] = null;
            characterItem.GetComponent<IVRThrowableItem>()?.Unequip();
            EventHandler.ExecuteEvent(gameObject, "OnInventoryRemoveItem", characterItem, slotID);
            characterItem.transform.SetParent(null);
            characterItem.gameObject.SetActive(false);
        }
    }

    /// <summary>Groups the character's items into sets (not used in VR).</summary>
    public class ItemSetManager : MonoBehaviour { }
}

namespace Opsive.UltimateCharacterController.Objects.CharacterAssist
{
    /// <summary>
    /// An object in the scene that holds an item for the character to pick up.
    /// </summary>
    public class ItemPickup : MonoBehaviour
    {
        public CharacterItem CharacterItem { get; set; }

        /// <summary>
        /// Moves the item into the character's slot, puts it into the inventory (equipped when asked) and switches the pickup off.
        /// </summary>
        public void DoItemPickup(GameObject character, InventoryBase inventory, int slotID, bool immediatePickup, bool forceEquip)
        {
            foreach (var slot in character.transform.GetComponentsInChildren<CharacterItemSlot>(true)) {
                if (slot.ID == slotID) {
                    CharacterItem.transform.SetParentOrigin(slot.transform);
                }
            }
            CharacterItem.SlotID = slotID;
            CharacterItem.gameObject.SetActive(true);
            inventory.AddItem(CharacterItem, slotID, forceEquip);
            gameObject.SetActive(false);
        }
    }
}

namespace Opsive.UltimateCharacterController.Objects
{
    /// <summary>
    /// Draws the arc of a trajectory with its LineRenderer.
    /// </summary>
    public class TrajectoryObject : MonoBehaviour
    {
        private const int c_PointCount = 16;

        public LineRenderer LineRenderer => GetComponent<LineRenderer>();

        /// <summary>
        /// Fills the line with an arc from the start to the target, as high at its middle as a quarter of its length.
        /// </summary>
        public void SimulateTrajectory(GameObject originator, Vector3 start, Vector3 target)
        {
            var height = (target - start).magnitude / 4;
            var lineRenderer = LineRenderer;
            lineRenderer.positionCount = c_PointCount;
            for (int i = 0; i < c_PointCount; ++i) {
                var t = i / (float)(c_PointCount - 1);
                lineRenderer.SetPosition(i, Vector3.Lerp(start, target, t) + originator.transform.up * (4 * height * t * (1 - t)));
            }
        }

        public void ClearTrajectory() => LineRenderer.positionCount = 0;
    }
}

namespace Opsive.UltimateCharacterController.Character.Abilities.Items
{
    using Opsive.UltimateCharacterController.Character.Abilities;

    /// <summary>
    /// An ability that works with the items of a slot.
    /// </summary>
    public abstract class ItemAbility : Ability
    {
        protected InventoryBase m_Inventory;

        public virtual int SlotID { get; set; }

        public override void Awake()
        {
            base.Awake();

            m_Inventory = m_GameObject.GetComponent<InventoryBase>();
        }
    }

    /// <summary>
    /// An item action with no animation to wait for: it completes at the end of the frame after it starts.
    /// </summary>
    [DefaultStartType(AbilityStartType.Manual)]
    public abstract class ItemActionAbility : ItemAbility
    {
        [SerializeField] protected int m_SlotID;

        private int m_StartFrame;

        public override int SlotID { get { return m_SlotID; } set { m_SlotID = value; } }

        protected override void AbilityStarted()
        {
            base.AbilityStarted();

            m_StartFrame = Time.frameCount;
        }

        public override void LateUpdate()
        {
            if (Time.frameCount > m_StartFrame) {
                StopAbility();
            }
        }
    }

    /// <summary>Reloads the item of its slot.</summary>
    public class Reload : ItemActionAbility { }

    /// <summary>Uses the item of its slot.</summary>
    public class Use : ItemActionAbility { }

    /// <summary>
    /// Drops the item of its slot from the inventory.
    /// </summary>
    public class Drop : ItemActionAbility
    {
        protected override void AbilityStarted()
        {
            base.AbilityStarted();

            m_Inventory.RemoveItem(m_SlotID);
        }
    }
}
