/*
 * Forwards the hand collider's trigger enter and exit to the character's Hold ability (only for
 * colliders with an ItemPickup) and to GrabAndMove (for every collider). It also keeps a
 * fixed-size list of the colliders that were forwarded. Awake finds the locomotion component and
 * allocates the list. Start chooses the Hold ability matching this hand's slot and works out
 * handedness, and disables the component if neither ability exists. OnDisable replays exits for
 * everything still listed, so the abilities are not left holding stale triggers.
 */
using UnityEngine;
using Opsive.Shared.Game;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities;
using Opsive.UltimateCharacterController.Objects.CharacterAssist;
using Opsive.UltimateCharacterController.Items;

namespace Opsive.UltimateCharacterController.AddOns.VR.Character
{
    /// <summary>
    /// Passes the trigger collider to the abilities that use items.
    /// </summary>
    public class Hand : MonoBehaviour
    {
        /// <summary>
        /// Read once in Awake to size m_ActiveTriggers, so it caps how many colliders can be
        /// tracked at once.
        /// </summary>
        [Tooltip("The maximum number of triggers that can be active at the same time.")]
        [SerializeField] protected int m_MaxActiveTriggerCount = 20;

        private UltimateCharacterLocomotion m_CharacterLocomotion;
        private Hold m_HoldAbility;
        private GrabAndMove m_GrabAndMoveAbility;
        /// <summary>
        /// True when this transform is HandHandler.RightHand; passed to GrabAndMove so it knows
        /// which hand touched the collider.
        /// </summary>
        private bool m_RightHand;

        /// <summary>
        /// Packed list: entries 0 to m_ActiveTriggerCount - 1 are tracked colliders, with no gaps
        /// and no duplicates.
        /// </summary>
        private Collider[] m_ActiveTriggers;
        private int m_ActiveTriggerCount;

        /// <summary>
        /// Cache any requried references.
        /// </summary>
        private void Awake()
        {
            m_CharacterLocomotion = GetComponentInParent<UltimateCharacterLocomotion>();

            m_ActiveTriggers = new Collider[m_MaxActiveTriggerCount];
        }

        /// <summary>
        /// Cache the Hold ability.
        /// </summary>
        private void Start()
        {
            // A Hold ability only serves this hand if its SlotID equals the child slot's ID; the
            // first match wins.
            var characterItemSlot = GetComponentInChildren<CharacterItemSlot>();
            var holdAbilities = m_CharacterLocomotion.GetAbilities<Hold>();
            for (int i = 0; i < holdAbilities.Length; ++i) {
                if (holdAbilities[i].SlotID == characterItemSlot.ID) {
                    m_HoldAbility = holdAbilities[i];
                    break;
                }
            }

            m_GrabAndMoveAbility = m_CharacterLocomotion.GetAbility<GrabAndMove>();
            if (m_GrabAndMoveAbility != null) {
                var handHandler = m_CharacterLocomotion.gameObject.GetCachedComponent<HandHandler>();
                m_RightHand = transform == handHandler.RightHand;
            }

            // The Hold or GrabAndMove ability are required.
            if (m_HoldAbility == null && m_GrabAndMoveAbility == null) {
                Debug.LogError(string.Format("Error: The Hand component requires the Hold ability with slot ID {0} or the GrabAndMove ability to be added to the character.", characterItemSlot.ID));
                enabled = false;
            }
        }

        /// <summary>
        /// The hand has entered a trigger.
        /// </summary>
        /// <param name="other">The object that started the trigger.</param>
        protected virtual void OnTriggerEnter(Collider other)
        {
            // A collider is tracked if either ability received it, so OnDisable can later send the
            // matching exit.
            var triggerAdded = false;
            // Hold trigger.
            if (m_HoldAbility != null) {
                var itemPickup = other.gameObject.GetCachedComponent<ItemPickup>();
                if (itemPickup != null) {
                    m_HoldAbility.PickupTriggerEnter(itemPickup);
                    triggerAdded = true;
                }
            }
            // GrabAndMove trigger.
            if (m_GrabAndMoveAbility != null) {
                m_GrabAndMoveAbility.HandTriggerEnter(m_RightHand, other);
                triggerAdded = true;
            }
            // Keep track of the active trigger.
            if (triggerAdded) {
                AddTrigger(other);
            }
        }

        /// <summary>
        /// Adds the specified trigger to the hand.
        /// </summary>
        /// <param name="triggerCollider">The GameObject trigger to add.</param>
        private void AddTrigger(Collider triggerCollider)
        {
            // With the default capacity of 20, a 21st simultaneous trigger is logged and not
            // tracked, so no exit is replayed for it on disable.
            if (m_ActiveTriggerCount == m_MaxActiveTriggerCount) {
                Debug.LogWarning("Warning: Unable to add new trigger, the maximum number of triggers have been added. Consider increasing the Max Active Trigger Count.", this);
                return;
            }
            // Prevent duplicates.
            for (int i = 0; i < m_ActiveTriggerCount; ++i) {
                if (m_ActiveTriggers[i] == triggerCollider) {
                    return;
                }
            }
            m_ActiveTriggers[m_ActiveTriggerCount] = triggerCollider;
            m_ActiveTriggerCount++;
        }

        /// <summary>
        /// The hand has exited a trigger.
        /// </summary>
        /// <param name="other">The object that stopped the trigger.</param>
        protected virtual void OnTriggerExit(Collider other)
        {
            // Uses the same conditions as OnTriggerEnter, so an entry is removed under the same
            // rules it was added.
            var triggerRemoved = false;
            // Hold trigger.
            if (m_HoldAbility != null) {
                var itemPickup = other.gameObject.GetCachedComponent<ItemPickup>();
                if (itemPickup != null) {
                    m_HoldAbility.PickupTriggerExit(itemPickup);
                    triggerRemoved = true;
                }
            }
            // GrabAndMove trigger.
            if (m_GrabAndMoveAbility != null) {
                m_GrabAndMoveAbility.HandTriggerExit(m_RightHand, other);
                triggerRemoved = true;
            }
            if (triggerRemoved) {
                RemoveTrigger(other);
            }
        }

        /// <summary>
        /// Removes the specified trigger.
        /// </summary>
        /// <param name="collider">The trigger to remove.</param>
        private void RemoveTrigger(Collider collider)
        {
            // Shifts every later entry down one place to keep the list packed; e.g. [A, B, C] with
            // count 3, removing B gives [A, C] with count 2. Colliders not in the list are
            // ignored.
            for (int i = 0; i < m_ActiveTriggerCount; ++i) {
                if (m_ActiveTriggers[i] == collider) {
                    m_ActiveTriggers[i] = null;
                    // Maintain the triggers.
                    for (int j = i + 1; j < m_ActiveTriggers.Length; ++j) {
                        m_ActiveTriggers[j - 1] = m_ActiveTriggers[j];
                    }
                    m_ActiveTriggerCount--;
                    return;
                }
            }
        }

        /// <summary>
        /// The trigger has been disabled. Clear any active triggers.
        /// </summary>
        private void OnDisable()
        {
            // Walks from the end, so a removal made through OnTriggerExit only shifts entries
            // already visited. Entries that compare equal to null, as Unity reports for destroyed
            // colliders, are dropped without calling the abilities.
            for (int i = m_ActiveTriggerCount - 1; i >= 0; --i) {
                if (m_ActiveTriggers[i] == null) {
                    m_ActiveTriggers[i] = null;
                    m_ActiveTriggerCount--;
                    continue;
                }
                OnTriggerExit(m_ActiveTriggers[i]);
            }
        }
    }
}
