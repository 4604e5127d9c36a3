using System;
using Ancient.Player;
using Ancient.Simulation;
using UnityEngine;

namespace Ancient.Economy
{
    [Serializable]
    public class LogEntry { public int Day; public string Text; }
}
