using UnityEngine;
using UnityEngine.XR;
using Opsive.Shared.Events;
using Opsive.Shared.Game;
using Opsive.Shared.Input;
using Opsive.UltimateCharacterController.Game;
using Opsive.UltimateCharacterController.Items;
using Opsive.UltimateCharacterController.Items.Actions;
using Opsive.UltimateCharacterController.Inventory;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.AddOns.VR.Input;
using Opsive.UltimateCharacterController.FirstPersonController.Character.Identifiers;
using Opsive.UltimateCharacterController.FirstPersonController.Items;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.VR;

namespace Opsive.UltimateCharacterController.AddOns.VR.Character
{
    /// <summary>
    /// Controls the location of the VR hands.
    /// </summary>
    public class HandHandler : MonoBehaviour, IVRHandHandler
    {
        /// <summary>
        /// Slot IDs index the two-entry velocity arrays directly. Only 0 and 1 are valid for the
        /// hands.
        /// </summary>
        [Tooltip("The SlotID of the left hand.")]
        [SerializeField] protected int m_LeftHandSlot = 1;
        [Tooltip("The SlotID of the right hand.")]
        [SerializeField] protected int m_RightHandSlot = 0;
        /// <summary>
        /// Sets the length of each hand's ring buffer. GetVelocity averages up to this many
        /// samples.
        /// </summary>
        [Tooltip("The number of frames that should be kept in determining the velocity of the hand.")]
        [SerializeField] protected int m_MaxVelocityHistoryFrameCount = 50;
        [Tooltip("The position offset that should be applied to the GameObject.")]
        [SerializeField] protected Vector3 m_PositionOffset;
        [Tooltip("The rotation offset that should be applied to the GameObject.")]
        [SerializeField] protected Vector3 m_RotationOffset;

        public int RightHandSlot { get { return m_RightHandSlot; } }
        public int LeftHandSlot { get { return m_LeftHandSlot; } }
        public Transform LeftHand { get { return m_LeftHandTransform; } }
        public Transform RightHand { get { return m_RightHandTransform; } }
        public Vector3 PositionOffset { get { return m_PositionOffset; } set { m_PositionOffset = value; } } // Allow the PositionOffset too be set at runtime.
        public Vector3 RotationOffset { get { return m_RotationOffset; } set { m_RotationOffset = value; } } // Allow the RotationOffset too be set at runtime.

        private Transform m_Transform;
        private GameObject m_LeftHandGameObject;
        private Transform m_LeftHandTransform;
        private GameObject m_RightHandGameObject;
        private Transform m_RightHandTransform;
        private Vector3[][] m_Velocities;
        private int[] m_VelocityCount;
        private int[] m_VelocityIndex;
        private CharacterItem[] m_EquippedItems;

        /// <summary>
        /// Initialize the default values.
        /// </summary>
        private void Awake()
        {
            m_Transform = transform;

            // Inactive children are included because hands are hidden while untracked. Each hand
            // is the FirstPersonBaseObject above the item slot with the matching ID.
            var characterItemSlots = GetComponentsInChildren<CharacterItemSlot>(true);
            for (int i = 0; i < characterItemSlots.Length; ++i) {
                if (characterItemSlots[i].ID == m_RightHandSlot) {
                    m_RightHandGameObject = characterItemSlots[i].GetComponentInParent<FirstPersonBaseObject>().gameObject;
                    m_RightHandTransform = m_RightHandGameObject.transform;
                } else if (characterItemSlots[i].ID == m_LeftHandSlot) {
                    m_LeftHandGameObject = characterItemSlots[i].GetComponentInParent<FirstPersonBaseObject>().gameObject;
                    m_LeftHandTransform = m_LeftHandGameObject.transform;
                }
            }

            // One ring buffer per hand, indexed by slot ID. The count is the number of valid
            // samples; the index is the next write position.
            m_Velocities = new Vector3[2][];
            m_Velocities[0] = new Vector3[m_MaxVelocityHistoryFrameCount];
            m_Velocities[1] = new Vector3[m_MaxVelocityHistoryFrameCount];
            m_VelocityCount = new int[2];
            m_VelocityIndex = new int[2];

            var inventory = gameObject.GetComponent<InventoryBase>();
            if (inventory != null) {
                // Sized to the inventory's slot count and indexed by the slot ID from the equip
                // events. Without an inventory, no equip offsets are applied.
                m_EquippedItems = new CharacterItem[inventory.SlotCount];
            }

            // Listen for events.
            EventHandler.RegisterEvent<CharacterItem, int>(gameObject, "OnAbilityWillEquipItem", OnWillEquipItem);
            EventHandler.RegisterEvent<CharacterItem, int>(gameObject, "OnAbilityUnequipItemComplete", OnUnequipItem);
            EventHandler.RegisterEvent<CharacterItem, int>(gameObject, "OnInventoryRemoveItem", OnUnequipItem);
            // Global event, not tied to this character. It is raised by VRInputTracker whenever a
            // node's tracked flag changes.
            EventHandler.RegisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
            EventHandler.RegisterEvent<bool>(gameObject, "OnInputControllerConnected", OnControllerConnected);
        }

        /// <summary>
        /// Verify that the Player Input component is enabled.
        /// </summary>
        private void Start()
        {
            // With no controller, the hands are not updated. OnControllerConnected enables the
            // component again later.
            if (!gameObject.GetCachedComponent<IPlayerInput>().IsControllerConnected()) {
                enabled = false;
            }
        }

        /// <summary>
        /// Update the VR hand locations.
        /// </summary>
        private void LateUpdate()
        {
            // LateUpdate reads the node states that VRInputTracker refreshed in Update this frame.
            UpdateLocation(m_RightHandGameObject, m_RightHandTransform, XRNode.RightHand, m_RightHandSlot);
            UpdateLocation(m_LeftHandGameObject, m_LeftHandTransform, XRNode.LeftHand, m_LeftHandSlot);
        }

        /// <summary>
        /// Updates the location of the specified hand game object.
        /// </summary>
        /// <param name="handGameObject">The hand GameObject that should be updated.</param>
        /// <param name="handTransform">The hand Transform that should be updated.</param>
        /// <param name="node">The node that the transform is for.</param>
        /// <param name="slotIndex">The hand index.</param>
        private void UpdateLocation(GameObject handGameObject, Transform handTransform, XRNode node, int slotIndex)
        {
            if (handGameObject == null) {
                return;
            }

            var position = Vector3.zero;
            var rotation = Quaternion.identity;
            // If either position or rotation is missing, the hand is hidden. Its velocity history
            // is cleared so stale samples are not averaged after tracking resumes.
            if (!VRInputTracker.GetLocalPosition(node, ref position) || !VRInputTracker.GetLocalRotation(node, ref rotation)) {
                if (handGameObject.activeSelf) {
                    m_VelocityCount[slotIndex] = m_VelocityIndex[slotIndex] = 0;
                    handGameObject.SetActive(false);
                }
                return;
            }
            if (!handGameObject.activeSelf) {
                handGameObject.SetActive(true);
            }

            // The tracked pose is local to the parent, with the configured offsets applied on top.
            handTransform.localPosition = position + m_PositionOffset;
            handTransform.localRotation = rotation * Quaternion.Euler(m_RotationOffset);

            // An item may be equipped. Use the first person offset.
            if (m_EquippedItems != null) {
                CharacterItem equippedItem;
                if ((equippedItem = m_EquippedItems[slotIndex]) != null) {
                    FirstPersonPerspectiveItem perspectiveItem;
                    if ((perspectiveItem = equippedItem.ActivePerspectiveItem as FirstPersonPerspectiveItem) != null) {
                        // The first person item's pivot springs are added in the hand's own space,
                        // so the hand follows the item's spring motion.
                        handTransform.position += handTransform.TransformDirection(perspectiveItem.PivotPositionSpring.Value);
                        handTransform.rotation *= Quaternion.Euler(perspectiveItem.PivotRotationSpring.Value);
                    }
                }
            }

            var velocity = Vector3.zero;
            // The pose is still applied when no velocity is available; only the sample is skipped.
            if (!VRInputTracker.GetVelocity(node, ref velocity)) {
                return;
            }
            m_Velocities[slotIndex][m_VelocityIndex[slotIndex]] = velocity;
            // The count grows until the buffer fills, then stays at its length. After a wrap,
            // index + 1 never exceeds it.
            if (m_VelocityCount[slotIndex] < m_VelocityIndex[slotIndex] + 1) {
                m_VelocityCount[slotIndex] = m_VelocityIndex[slotIndex] + 1;
            }
            // Example with length 50: the index goes 48, 49, 0, overwriting the oldest sample.
            m_VelocityIndex[slotIndex] = (m_VelocityIndex[slotIndex] + 1) % m_Velocities[slotIndex].Length;
        }

        /// <summary>
        /// Returns the Transform of the specified SlotID.
        /// </summary>
        /// <param name="slotID">The SlotID of the Transform.</param>
        /// <returns>The Transform of the specified SlotID.</returns>
        public Transform GetHandTransform(int slotID)
        {
            if (slotID == m_RightHandSlot) {
                return m_RightHandTransform;
            } else if (slotID == m_LeftHandSlot) {
                return m_LeftHandTransform;
            }
            return null;
        }

        /// <summary>
        /// Returns the hand count.
        /// </summary>
        /// <returns>The hand count.</returns>
        public int GetSlotCount()
        {
            // Always two hands, matching the two ring buffers.
            return 2;
        }

        /// <summary>
        /// Returns the hand GameObject.
        /// </summary>
        /// <param name="slotID">The SlotID of the hand.</param>
        /// <returns>The hand GameObject.</returns>
        public GameObject GetHand(int slotID)
        {
            if (slotID == m_RightHandSlot) {
                return m_RightHandGameObject;
            }
            // Any slot ID other than the right hand's returns the left hand.
            return m_LeftHandGameObject;
        }

        /// <summary>
        /// Returns the velocity of the specified SlotID.
        /// </summary>
        /// <param name="slotID">The SlotID of the hand.</param>
        /// <returns>The velocity of the specified SlotID.</returns>
        public Vector3 GetVelocity(int slotID)
        {
            if(m_VelocityCount[slotID] == 0) {
                return Vector3.zero;
            }
            Vector3 velocity = Vector3.zero;
            for (int i = 0; i < m_VelocityCount[slotID]; ++i) {
                // Walks from the oldest sample to the newest. With length 50, index 2 and count 2,
                // it reads entries 0 and 1. Adding the length keeps the modulo operand
                // non-negative.
                velocity += m_Velocities[slotID][(m_VelocityIndex[slotID] - m_VelocityCount[slotID] + i + m_Velocities[slotID].Length) % m_Velocities[slotID].Length];
            }
            // The averaged velocity is tracking-local and is converted to world space by this
            // transform.
            return m_Transform.TransformDirection(velocity / m_VelocityCount[slotID]);
        }

        /// <summary>
        /// An item is going to be equipped.
        /// </summary>
        /// <param name="characterItem">The item that is going to be equipped.</param>
        /// <param name="slotID">The ID of the slot that the item is going to be equipped to.</param>
        private void OnWillEquipItem(CharacterItem characterItem, int slotID)
        {
            // Set before equipping completes, so the pivot offset applies during the equip.
            m_EquippedItems[slotID] = characterItem;
        }

        /// <summary>
        /// An item has been unequipped.
        /// </summary>
        /// <param name="characterItem">The item that has been unequipped.</param>
        /// <param name="slotID">The ID of the slot that the item was unequipped from.</param>
        private void OnUnequipItem(CharacterItem characterItem, int slotID)
        {
            // Only clears the slot if it still holds this item. An unequip of an older item must
            // not clear a newer one.
            if (characterItem != m_EquippedItems[slotID]) {
                return;
            }
            m_EquippedItems[slotID] = null;
        }

        /// <summary>
        /// The XRNode status has changed.
        /// </summary>
        /// <param name="node">The node that has changed state.</param>
        /// <param name="index">The index of the node.</param>
        /// <param name="tracked">Is the node tracked?</param>
        private void OnNodeStatusChange(XRNode node, int index, bool tracked)
        {
            // Only loss of tracking is handled here. UpdateLocation shows the hand again once a
            // pose is available.
            if (tracked) {
                return;
            }
            if (node == XRNode.LeftHand) {
                m_LeftHandGameObject.SetActive(tracked);
            } else if (node == XRNode.RightHand) {
                m_RightHandGameObject.SetActive(tracked);
            }
        }

        /// <summary>
        /// The controller has been connected or disconnected.
        /// </summary>
        /// <param name="controllerConnected">Has the controller been connected?</param>
        private void OnControllerConnected(bool controllerConnected)
        {
            enabled = controllerConnected;
        }

        /// <summary>
        /// The component has been destroyed.
        /// </summary>
        private void OnDestroy()
        {
            EventHandler.UnregisterEvent<CharacterItem, int>(gameObject, "OnAbilityWillEquipItem", OnWillEquipItem);
            EventHandler.UnregisterEvent<CharacterItem, int>(gameObject, "OnAbilityUnequipItemComplete", OnUnequipItem);
            EventHandler.UnregisterEvent<CharacterItem, int>(gameObject, "OnInventoryRemoveItem", OnUnequipItem);
            EventHandler.UnregisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
            EventHandler.UnregisterEvent<bool>(gameObject, "OnInputControllerConnected", OnControllerConnected);
        }
    }
}
