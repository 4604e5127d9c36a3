/*
 * Lists the overall modes the game can be in: title screen, playing, sleeping and game over.
 */
using Ancient.Career;
using Ancient.Crime;
using Ancient.Dialogue;
using Ancient.Economy;
using Ancient.Enemies;
using Ancient.NPC;
using Ancient.Player;
using Ancient.UI;
using Ancient.World;
using UnityEngine;

namespace Ancient.Core
{
    public enum GameState { Title, Playing, Sleeping, GameOver }
}
