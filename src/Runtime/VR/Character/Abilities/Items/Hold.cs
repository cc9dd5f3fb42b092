namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items
{
    using Opsive.Shared.Utility;
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.UltimateCharacterController.Character.Abilities.Items;
    using Opsive.UltimateCharacterController.Objects.CharacterAssist;
    using Opsive.UltimateCharacterController.Utility;
    using UnityEngine;

    /// <summary>
    /// Holds the slot like a gun which means it'll drop the item when the ability stops.
    /// </summary>
    [DefaultStartType(AbilityStartType.ButtonDown)]
    [DefaultStopType(AbilityStopType.ButtonUp)]
    [AllowDuplicateTypes]
    [Group("VR")]
    public class Hold : ItemAbility
    {
        /// <summary>
        /// Specifies which ability should start when the Hold ability stops.
        /// </summary>
        public enum StopAction { Drop, Use, None }

        [Tooltip("The slot that should be held.")]
        [SerializeField] protected int m_SlotID;
        [Tooltip("Specifies which ability should start when the Hold ability stops.")]
        [SerializeField] protected StopAction m_OnStopAction;
        
        public override int SlotID { get => m_SlotID; set => m_SlotID = value; }
        public StopAction OnStopAction { get => m_OnStopAction; set => m_OnStopAction = value; }

        private Drop m_DropAbility;
        private Use m_UseAbility;
        private ItemPickup m_ItemPickup;
        
        /// <summary>
        /// Initialize the default values.
        /// </summary>
        public override void Start()
        {
            base.Start();

            // The first Drop ability with the same slot is used. Without one, the Drop stop action
            // does nothing.
            var dropAbilities = m_CharacterLocomotion.GetAbilities<Drop>();
            if (dropAbilities != null) {
                for (int i = 0; i < dropAbilities.Length; ++i) {
                    if (m_SlotID == dropAbilities[i].SlotID) {
                        m_DropAbility = dropAbilities[i];
                        break;
                    }
                }
            }

            // Cache the associated use ability.
            var useAbilities = m_CharacterLocomotion.GetAbilities<Use>();
            if (useAbilities != null) {
                for (int i = 0; i < useAbilities.Length; ++i) {
                    if (m_SlotID == useAbilities[i].SlotID) {
                        m_UseAbility = useAbilities[i];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Can the ability be started?
        /// </summary>
        /// <returns>True if the ability can be started.</returns>
        public override bool CanStartAbility()
        {
            if (!base.CanStartAbility()){
                return false;
            }

            // There must be an available item pickup to start the ability.
            if (m_ItemPickup != null) {
                // A pickup whose object has been deactivated is forgotten, and the ability will
                // not start until another trigger enters.
                if (m_ItemPickup.gameObject.activeInHierarchy) {
                    return true;
                } else {
                    m_ItemPickup = null;
                }
            }
            // With no pickup in range, the ability never starts.
            return false;
        }

        /// <summary>
        /// The ability has started.
        /// </summary>
        protected override void AbilityStarted()
        {
            base.AbilityStarted();
            
            // Pickup the item.
            m_ItemPickup.DoItemPickup(m_GameObject, m_Inventory, m_SlotID, true, true);
            // Cleared so that a new trigger enter is required before the next start.
            m_ItemPickup = null;
        }

        /// <summary>
        /// Should the specified ability stop?
        /// </summary>
        /// <param name="activeAbility">The active ability.</param>
        /// <returns>True if the ability should be stoped.</returns>
        public override bool ShouldStopActiveAbility(Ability activeAbility)
        {
            if (base.ShouldStopActiveAbility(activeAbility))
            {
                return true;
            }

            // The Use ability of the same slot should be stopped while the slot is held.
            var use = activeAbility as Use;
            if (use == null) {
                return false;
            }

            // Only the Use ability for this same slot is stopped; Use abilities on other slots
            // keep running.
            return use.SlotID == SlotID;
        }

        /// <summary>
        /// The ability has stopped.
        /// </summary>
        /// <param name="force">Was the ability force stopped?.</param>
        protected override void AbilityStopped(bool force)
        {
            base.AbilityStopped(force);

            // StopAction.None matches no case, so stopping starts nothing.
            switch (m_OnStopAction) {
                case StopAction.Drop:
                    m_DropAbility?.StartAbility();
                    break;
                case StopAction.Use:
                    m_UseAbility?.StartAbility();
                    break;
            }
        }

        /// <summary>
        /// A pickup trigger has enterd the item.
        /// </summary>
        /// <param name="itemPickup">The pickup.</param>
        public void PickupTriggerEnter(ItemPickup itemPickup)
        {
            // The latest pickup to enter replaces any earlier one.
            m_ItemPickup = itemPickup;
        }

        /// <summary>
        /// A pickup trigger has exited the item.
        /// </summary>
        /// <param name="itemPickup">The pickup.</param>
        public void PickupTriggerExit(ItemPickup itemPickup)
        {
            // Only the remembered pickup may clear it, so leaving an older overlapping trigger
            // does not drop the current one.
            if (m_ItemPickup != itemPickup) {
                return;
            }
            m_ItemPickup = null;
        }
    }
}
