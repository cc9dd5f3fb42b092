using Opsive.Shared.Utility;
using Opsive.UltimateCharacterController.AddOns.VR.Character;
using Opsive.UltimateCharacterController.AddOns.VR.Input;
using Opsive.UltimateCharacterController.Camera;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.FirstPersonController.Character;
using Opsive.UltimateCharacterController.FirstPersonController.Character.Identifiers;
using Opsive.UltimateCharacterController.Inventory;
using Opsive.UltimateCharacterController.Items;
using Opsive.UltimateCharacterController.UI;
using Opsive.UltimateCharacterController.Utility;
using Opsive.UltimateCharacterController.VR;
using UnityEngine;
using UnityEngine.XR;

namespace Opsive.UltimateCharacterController.AddOns.VR.Utility.Builders
{
    /// <summary>
    /// Allows VR support to be automatically built and cleaned up as an add-on.
    /// </summary>
    public static class VRBuilder
    {
        /// <summary>
        /// Determines if the character has the two hand tracker component.
        /// </summary>
        /// <param name="character">The character that the first person controller should be added to.</param>
        /// <returns>True if the character already has the first person controller.</returns>
        public static bool HasFirstPersonTwoHandTracking(GameObject character)
        {
            // Reports tracking only when there is a HandHandler, there is no ItemSetManager, and
            // there are exactly two Hand components under FirstPersonObjects. This matches the
            // state that AddFirstPersonTwoHandTracking produces.
            if (character.GetComponent<HandHandler>() == null || character.GetComponent<ItemSetManager>() != null) {
                return false;
            }

            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            if (firstPersonObjects == null) {
                return false;
            }

            // Require two hands.
            var hands = firstPersonObjects.GetComponentsInChildren<Hand>();
            if (hands == null || hands.Length != 2) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the first person controller if it does not already exist.
        /// </summary>
        /// <param name="character">The character that the first person controller should be added to.</param>
        /// <param name="hands">Game objects that represent the hands.</param>
        /// <param name="animatorControllers">The animator controllers that are assigned to the hands.</param>
        /// <param name="itemSlotParents">The point at which the items should appear relative to the hand.</param>
        public static void AddFirstPersonTwoHandTracking(GameObject character, GameObject[] hands, RuntimeAnimatorController[] animatorControllers, GameObject[] itemSlotParents)
        {
            // The HandHandler is added and the ItemSetManager is destroyed before the checks
            // below, so those changes remain even if the method returns early with an error.
            if (character.GetComponent<HandHandler>() == null) {
                character.AddComponent<HandHandler>();
            }

            // The ItemSetManager component isn't compatible with VR.
            var itemSetManager = character.GetComponent<ItemSetManager>();
            if (itemSetManager != null) {
                // Passing true to DestroyImmediate also allows destroying the component when the
                // character is a prefab asset.
                GameObject.DestroyImmediate(itemSetManager, true);
            }

            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            if (firstPersonObjects == null) {
                Debug.LogError("Error: Unable to add hands - the FirstPersonObjects component doesn't exist. Ensure the character has been created with the Character Manager.");
                return;
            }

            if (hands.Length != 2) {
                Debug.LogError("Error: Two hands must be specified.");
                return;
            }

            // animatorControllers and itemSlotParents are indexed in step with hands, so each
            // needs at least two entries. The item slot parent must be non-null, while the
            // animator controller may be null.
            for (int i = 0; i < hands.Length; ++i) {
                if (hands[i] == null) {
                    // A null hand at index 1 returns after hand 0 has already been added.
                    Debug.LogError("Error: The hand at index " + i + " is null.");
                    return;
                }
                AddHand(firstPersonObjects, hands[i], animatorControllers[i], itemSlotParents[i], i);
            }
        }

        /// <summary>
        /// Adds the specified hand to the first person object.
        /// </summary>
        /// <param name="firstPersonObjects">The first person objects component that contains the hand.</param>
        /// <param name="hand">The game object that represents the hand.</param>
        /// <param name="animatorController">The animator controller that is assigned to the hands.</param>
        /// <param name="itemSlotParent">The point at which the item should appear relative to the hand.</param>
        /// <param name="id">The hand ID of the hand.</param>
        private static void AddHand(FirstPersonObjects firstPersonObjects, GameObject hand, RuntimeAnimatorController animatorController, GameObject itemSlotParent, int id)
        {
            // Hand ID is the array index, 0 or 1. It is used both as the FirstPersonBaseObject ID
            // and as the CharacterItemSlot ID.
            hand.transform.SetParentOrigin(firstPersonObjects.transform);
            var collider = hand.AddComponent<SphereCollider>();
            collider.radius = 0.2f;
            collider.isTrigger = true;
            // A kinematic rigidbody lets the trigger collider report trigger contacts while the
            // hand is moved by its transform instead of by physics.
            var rigidbody = hand.AddComponent<Rigidbody>();
            rigidbody.useGravity = false;
            rigidbody.isKinematic = true;
            hand.AddComponent<Hand>();
            // The first person base object component is required for first person third person switching to work.
            var firstPersonBaseObject = hand.AddComponent<FirstPersonBaseObject>();
            firstPersonBaseObject.ID = (uint)id;
            firstPersonBaseObject.AlwaysActive = true;

            // The animator is located on the first person hand.
            if (animatorController != null) {
                var animator = hand.GetComponent<Animator>();
                if (animator == null) {
                    animator = hand.AddComponent<Animator>();
                }
                animator.runtimeAnimatorController = animatorController;
                if (hand.GetComponent<ChildAnimatorMonitor>() == null) {
                    hand.AddComponent<ChildAnimatorMonitor>();
                }
            }

            // The child item slot is used to hold the items. When an item is picked up it will be moved from the item slot point into the item slot
            // to align it with the hand.
            var childItemSlot = new GameObject("Items");
            // The item slot sits under itemSlotParent, which may be outside the hand object. In
            // that case it is not destroyed with the hand.
            childItemSlot.transform.SetParentOrigin(itemSlotParent.transform);
            var characterItemSlot = childItemSlot.AddComponent<CharacterItemSlot>();
            characterItemSlot.ID = id;
        }

        /// <summary>
        /// Removes the two hand tracking component if it exists.
        /// </summary>
        /// <param name="character">The character that the first person controller should be removed from.</param>
        public static void RemoveFirstPersonTwoHandTracking(GameObject character)
        {
            var handHandler = character.GetComponent<HandHandler>();
            if (handHandler != null) {
                GameObject.DestroyImmediate(handHandler, true);
            }

            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            if (firstPersonObjects == null) {
                Debug.LogError("Error: Unable to remove hands - the FirstPersonObjects component doesn't exist. Ensure the character has been created with the Character Manager.");
                return;
            }

            // Remove the hands.
            var hands = firstPersonObjects.GetComponentsInChildren<Hand>();
            // Destroys the whole hand GameObjects along with their children, not just the Hand
            // components.
            if (hands == null) {
                return;
            }
            for (int i = hands.Length - 1; i >= 0; --i) {
                GameObject.DestroyImmediate(hands[i].gameObject, true);
            }
        }

        /// <summary>
        /// Determines if the character has the one hand tracker component.
        /// </summary>
        /// <param name="character">The character that the first person controller should be added to.</param>
        /// <returns>True if the character has the one hand tracker.</returns>
        public static bool HasFirstPersonOneHandTracking(GameObject character)
        {
            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            if (firstPersonObjects == null) {
                return false;
            }

            // HandTracker is looked up on the FirstPersonObjects object itself, not on its
            // children, which matches where AddFirstPersonOneHandTracking places it.
            var handTracker = firstPersonObjects.GetComponent<HandTracker>();
            if (handTracker == null) {
                return false;
            }

            // The VRInputTracker is also required.
            if (character.GetComponent<VRInputTracker>() == null) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the first person one hand tracker if it does not already exist.
        /// </summary>
        /// <param name="character">The character that the first person controller should be added to.</param>
        public static void AddFirstPersonOneHandTracking(GameObject character)
        {
            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            if (firstPersonObjects == null) {
                Debug.LogError("Error: Unable to add hands - the FirstPersonObjects component doesn't exist. Ensure the character has been created with the Character Manager.");
                return;
            }

            if (firstPersonObjects.gameObject.GetComponent<HandTracker>() == null) {
                firstPersonObjects.gameObject.AddComponent<HandTracker>();
            }
            if (character.GetComponent<VRInputTracker>() == null) {
                character.AddComponent<VRInputTracker>();
            }
            // FirstPersonObjects is turned off together with its crosshair rotation.
            firstPersonObjects.RotateWithCrosshairs = false;
            firstPersonObjects.enabled = false;

            // Assumes the character has an UltimateCharacterLocomotion. GetComponent would return
            // null otherwise.
            var characterLocomotion = character.GetComponent<UltimateCharacterLocomotion>();
            characterLocomotion.MotorRotationSpeed = 1000;
        }

        /// <summary>
        /// Removes the one hand tracker component if it exists.
        /// </summary>
        /// <param name="character">The character that the first person controller should be removed from.</param>
        public static void RemoveFirstPersonOneHandTracking(GameObject character)
        {
            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            if (firstPersonObjects == null) {
                Debug.LogError("Error: Unable to remove hand tracker - the FirstPersonObjects component doesn't exist. Ensure the character has been created with the Character Manager.");
                return;
            }

            // Only the HandTracker is removed. The VRInputTracker, the disabled FirstPersonObjects
            // and the motor rotation speed stay as the add call left them.
            var handTracker = firstPersonObjects.GetComponent<HandTracker>();
            if (handTracker != null) {
                GameObject.DestroyImmediate(handTracker, true);
            }
        }

        /// <summary>
        /// Adds first person support without any type of hand tracking.
        /// </summary>
        /// <param name="character">The character that the first person controller should be added to.</param>
        public static void AddFirstPersonNoHandTracking(GameObject character)
        {
            // FirstPersonObjects is only checked as a precondition here. Nothing on it is changed.
            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            if (firstPersonObjects == null) {
                Debug.LogError("Error: Unable to add - the FirstPersonObjects component doesn't exist. Ensure the character has been created with the Character Manager.");
                return;
            }

            var locomotion = character.GetComponent<UltimateCharacterLocomotion>();
            locomotion.SetMovementType(typeof(Character.MovementTypes.FirstPersonVR));
        }

        /// <summary>
        /// Creates the first person VR camera.
        /// </summary>
        /// <param name="cameraController">The CameraController that the camera should be parented to.</param>
        /// <returns>The VR camera.</returns>
        public static UnityEngine.Camera CreateVRCamera(CameraController cameraController)
        {
            UnityEngine.Camera camera = null;

            // Reuses an existing VR camera so repeated builds do not stack cameras. An identifier
            // without a Camera component still leads to a new camera being created.
            var cameraIdentifier = cameraController.GetComponentInChildren<VRCameraIdentifier>();
            if (cameraIdentifier != null) {
                camera = cameraIdentifier.GetComponent<UnityEngine.Camera>();
            }

            // If the camera is still null then the camera needs to be created.
            if (camera == null) {
                // A pivot is created to allow the camera to rotate independently from the character.
                var cameraPivot = new GameObject("VR Camera Pivot");
                // The camera is nested under a pivot. The pivot is the object the camera
                // controller moves, and the camera below it stays free for head tracking.
                cameraPivot.transform.SetParentOrigin(cameraController.transform);

                // Create the camera.
                var cameraGameObject = new GameObject("VR Camera");
                cameraGameObject.transform.SetParentOrigin(cameraPivot.transform);
                camera = cameraGameObject.AddComponent<UnityEngine.Camera>();
                camera.fieldOfView = 60;
                camera.nearClipPlane = 0.01f;
                // Depth 1 draws after cameras with the default depth of 0.
                camera.depth = 1;
                // The first person camera should use the same rendering path as the main camera.
                camera.renderingPath = cameraController.GetComponent<UnityEngine.Camera>().renderingPath;
                camera.gameObject.AddComponent<AudioListener>();
                // The identifier lets later calls and FollowVRCameraCanvas find this camera.
                camera.gameObject.AddComponent<VRCameraIdentifier>();
                camera.gameObject.AddComponent<HeadTracker>();
            }

            return camera;
        }
    }
}
