/*
 * Each frame casts a ray from the camera out to Reach and turns what it hits into the current
 * target and on-screen prompt. One hit can give both an ordinary target and a dark target, with
 * their prompts joined into one line; E fires the ordinary one and F the dark one.
 */
using Ancient.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Ancient.Player
{
    public class PlayerInteractor : MonoBehaviour
    {
        public Camera Cam;
        public GameManager Game;
        public float Reach = 3f;

        public IInteractable Current { get; private set; }
        public IDarkInteractable CurrentDark { get; private set; }
        public string CurrentPrompt { get; private set; }

        void Update()
        {
            // Cleared first so that a frame which skips the ray or hits nothing leaves no stale
            // target behind.
            Current = null;
            CurrentDark = null;
            CurrentPrompt = null;
            if (Cam == null || Game == null || !Game.IsPlaying || Game.MenuOpen)
            {
                return;
            }

            // Checks all layers, triggers included; searching the parents lets a hit on a child
            // part, such as an NPC's robe, reach the component on the root.
            if (Physics.Raycast(new Ray(Cam.transform.position, Cam.transform.forward),
                    out RaycastHit hit, Reach, ~0, QueryTriggerInteraction.Collide))
            {
                var interactable = hit.collider.GetComponentInParent<IInteractable>();
                if (interactable != null)
                {
                    string prompt = interactable.Prompt(Game);
                    if (!string.IsNullOrEmpty(prompt))
                    {
                        Current = interactable;
                        CurrentPrompt = prompt;
                    }
                }

                // Dark interactions layer onto whatever is aimed at. Not while carrying:
                // a weight in both hands picks nobody's pocket.
                var dark = hit.collider.GetComponentInParent<IDarkInteractable>();
                if (dark != null && !Game.CarryingSack)
                {
                    string dp = dark.DarkPrompt(Game);
                    if (!string.IsNullOrEmpty(dp))
                    {
                        CurrentDark = dark;
                        CurrentPrompt = CurrentPrompt == null ? dp : CurrentPrompt + "    ·    " + dp;
                    }
                }
            }

            var kb = Keyboard.current;
            // E is checked first, so pressing both keys in one frame runs only the ordinary
            // interaction.
            if (Current != null && kb != null && kb.eKey.wasPressedThisFrame)
            {
                Current.Interact(Game);
            }
            else if (CurrentDark != null && kb != null && kb.fKey.wasPressedThisFrame)
            {
                CurrentDark.DarkInteract(Game);
            }
        }
    }
}
