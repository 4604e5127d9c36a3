/*
 * Lists the four LlmState values: unknown, loading, ready and offline.
 */
using Ancient.Core;
using Ancient.Crime;
using Ancient.Economy;
using Ancient.NPC;
using Ancient.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace Ancient.Dialogue
{
    public enum LlmState { Unknown, Loading, Ready, Offline }
}
