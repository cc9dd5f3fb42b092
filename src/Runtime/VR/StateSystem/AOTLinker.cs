#if ENABLE_IL2CPP
using UnityEngine;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.MoveInPlace;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items.FlickReload;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items.Hold;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items.SlotEquip;

namespace Opsive.UltimateCharacterController.AddOns.VR.StateSystem
{
    /// <summary>
    /// Creates the generic delegate that are required for IL2CPP AOT platforms.
    /// </summary>
    public class AOTLinker : MonoBehaviour
    {
        /// <summary>
        /// Creates the required shared delegates.
        /// </summary>
        public void Linker()
        {
            // GenericDelegate
            var handMovementOptionsDelegate = new Shared.StateSystem.Preset.GenericDelegate<HandMovementOptions>();
            handMovementOptionsDelegate.SetValue(() => { return HandMovementOptions.LeftHand; });
            var handMovementOptionsValue = handMovementOptionsDelegate.Value;
            handMovementOptionsDelegate.SetValue(value => { });
            
            var itemDefinitionStateNameDelegate = new Shared.StateSystem.Preset.GenericDelegate<ItemDefinitionStateName>();
            itemDefinitionStateNameDelegate.SetValue(() => { return default(ItemDefinitionStateName); });
            var itemDefinitionStateNameValue = itemDefinitionStateNameDelegate.Value;
            itemDefinitionStateNameDelegate.SetValue(value => { });
            
            var stopActionDelegate = new Shared.StateSystem.Preset.GenericDelegate<StopAction>();
            stopActionDelegate.SetValue(() => { return StopAction.Drop; });
            var stopActionValue = stopActionDelegate.Value;
            stopActionDelegate.SetValue(value => { });

            var startFlickDirectionDelegate = new Shared.StateSystem.Preset.GenericDelegate<StartFlickDirection>();
            startFlickDirectionDelegate.SetValue(() => { return StartFlickDirection.UpDown; });
            var startFlickDirectionValue = startFlickDirectionDelegate.Value;
            startFlickDirectionDelegate.SetValue(value => { });
        }
    }
}
#endif
