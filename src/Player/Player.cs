/*
 * Declares the interface objects implement to show a prompt and act when used, a second pair for
 * dark actions such as BookshopCounter's till theft, and the Exertion levels.
 */
using Ancient.Core;
using Ancient.Crime;
using Ancient.Enemies;
using Ancient.NPC;
using Ancient.UI;
using Ancient.World;
using UnityEngine;

namespace Ancient.Player
{
    public interface IInteractable
    {
        string Prompt(GameManager gm);
        void Interact(GameManager gm);
    }

    public interface IDarkInteractable
    {
        string DarkPrompt(GameManager gm);
        void DarkInteract(GameManager gm);
    }

    public enum Exertion { Idle, Walking, Running, Carrying }
}
