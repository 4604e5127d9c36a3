/*
 * Holds one estate log line: the game day and its text.
 */
using System;
using Ancient.Player;
using UnityEngine;

namespace Ancient.Economy
{
    [Serializable]
    public class LogEntry { public int Day; public string Text; }
}
