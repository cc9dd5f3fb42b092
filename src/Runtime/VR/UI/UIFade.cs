using Opsive.UltimateCharacterController.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Opsive.UltimateCharacterController.AddOns.VR.UI
{
    /// <summary>
    /// Fades a black image in.
    /// </summary>
    public class UIFade : CharacterMonitor
    {
        [Tooltip("The duration that it takes to fade when the character dies. Set to -1 to disable.")]
        [SerializeField] protected float m_OnDeathFadeDuration = -1;

        private Image m_Image;
        private float m_Duration;
        private float m_StartTime;
        private bool m_Fade;
        private bool m_OnDeathFade;

        public float OnDeathFadeDuration { get { return m_OnDeathFadeDuration; } set { m_OnDeathFadeDuration = value; } }

        /// <summary>
        /// Caches the component references and initializes the default values.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            // Starts fully transparent, so nothing is covered until a fade is requested.
            m_Image = GetComponent<Image>();
            var color = m_Image.color;
            color.a = 0;
            m_Image.color = color;
        }

        /// <summary>
        /// The character has been attached.
        /// </summary>
        /// <param name="character">The character being attached to.</param>
        protected override void OnAttachCharacter(GameObject character)
        {
            // The handlers are removed from the previous character before base.OnAttachCharacter
            // replaces m_Character.
            if (m_Character != null) {
                Shared.Events.EventHandler.UnregisterEvent<float>(m_Character, "OnStartUIFade", StartFade);
                Shared.Events.EventHandler.UnregisterEvent<Vector3, Vector3, GameObject>(m_Character, "OnDeath", OnDeath);
                Shared.Events.EventHandler.UnregisterEvent(m_Character, "OnRespawn", OnRespawn);
            }

            base.OnAttachCharacter(character);

            if (m_Character != null) {
                Shared.Events.EventHandler.RegisterEvent<float>(m_Character, "OnStartUIFade", StartFade);
                Shared.Events.EventHandler.RegisterEvent<Vector3, Vector3, GameObject>(m_Character, "OnDeath", OnDeath);
                Shared.Events.EventHandler.RegisterEvent(m_Character, "OnRespawn", OnRespawn);
            }

            // Update only runs while a fade is in progress. StartFade enables it and Update
            // disables it when the fade finishes.
            enabled = false;
        }

        /// <summary>
        /// Fade the image on the update tick.
        /// </summary>
        private void Update()
        {
            var color = m_Image.color;
            // Mathf.Lerp clamps t to 0..1, so the alpha lands exactly on 1 or 0 once the duration
            // has passed. The equality checks below depend on that.
            color.a = Mathf.Lerp(m_Fade ? 0 : 1, m_Fade ? 1 : 0, (Time.time - m_StartTime) / m_Duration);
            m_Image.color = color;

            if (m_Fade && color.a == 1) {
                m_Fade = false;
                // A death fade stays fully black with the component disabled until OnRespawn
                // clears the alpha.
                if (m_OnDeathFade) {
                    enabled = false;
                    return;
                }
                // Restarts the clock so the fade back to transparent gets its own half of the
                // duration.
                m_StartTime = Time.time;

                // Notify the character that the fade has completed. The character will then have an opportunity to snap position/rotation.
                Shared.Events.EventHandler.ExecuteEvent(m_Character, "OnFadeUI");
                return;
            }

            if (!m_Fade && color.a == 0) {
                enabled = false;

                // The fade has complete.
                Shared.Events.EventHandler.ExecuteEvent(m_Character, "OnFadeUIComplete");
            }
        }

        /// <summary>
        /// Starts the fade from the beginning.
        /// </summary>
        /// <param name="duration">The duration of the fade.</param>
        private void StartFade(float duration)
        {
            // A request that arrives while a fade is already running is ignored rather than
            // restarting it.
            if (enabled) {
                return;
            }

            // The total duration is split between fading in and fading out. For example, 2 seconds
            // gives 1 second to black and 1 second back.
            m_Duration = duration / 2;
            m_StartTime = Time.time;
            m_Fade = true;
            enabled = true;
        }

        /// <summary>
        /// The character has died.
        /// </summary>
        /// <param name="position">The position of the death.</param>
        /// <param name="force">The force of the death.</param>
        /// <param name="attacker">The object that caused the death.</param>
        private void OnDeath(Vector3 position, Vector3 force, GameObject attacker)
        {
            // Only the exact value -1 disables the death fade.
            if (m_OnDeathFadeDuration == -1) {
                return;
            }

            m_OnDeathFade = true;
            StartFade(m_OnDeathFadeDuration);
        }

        /// <summary>
        /// The character has respawned.
        /// </summary>
        private void OnRespawn()
        {
            if (m_OnDeathFadeDuration == -1) {
                return;
            }

            // Clears the death flag and the black overlay directly, because the death fade never
            // runs its fade-out half.
            m_OnDeathFade = false;
            var color = m_Image.color;
            color.a = 0;
            m_Image.color = color;
        }
    }
}
