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
            var genericDelegate = new Shared.StateSystem.Preset.GenericDelegate<HandMovementOptions>();
            genericDelegate.SetValue(() => { return HandMovementOptions.LeftHand; });
            var outputValue = genericDelegate.Value;
            genericDelegate.SetValue(value => { });
            
            var genericDelegate_539997238 = new Shared.StateSystem.Preset.GenericDelegate<ItemDefinitionStateName>();
            genericDelegate_539997238.SetValue(() => { return default(ItemDefinitionStateName); });
            var outputValue_539997238 = genericDelegate_539997238.Value;
            genericDelegate_539997238.SetValue(value => { });
            
            var genericDelegate_240148408 = new Shared.StateSystem.Preset.GenericDelegate<StopAction>();
            genericDelegate_240148408.SetValue(() => { return StopAction.Drop; });
            var outputValue_240148408 = genericDelegate_240148408.Value;
            genericDelegate_240148408.SetValue(value => { });

            var genericDelegate_141214167 = new Shared.StateSystem.Preset.GenericDelegate<StartFlickDirection>();
            genericDelegate_141214167.SetValue(() => { return StartFlickDirection.UpDown; });
            var outputValue_141214167 = genericDelegate_141214167.Value;
            genericDelegate_141214167.SetValue(value => { });
        }
    }
}
#endif
