// Stand-in for the game (RoR2) and its sound engine: the teleporter, boss fights, the console
// variables and the music volume parameter, driven by the example host.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public class TeleporterInteraction
    {
        public static TeleporterInteraction instance;
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public bool isCharging { get; private set; }
        public bool isCharged { get; private set; }

        public void BeginCharging()
        {
            isCharging = true;
            onTeleporterBeginChargingGlobal?.Invoke(this);
        }

        public void FinishCharging()
        {
            isCharging = false;
            isCharged = true;
            onTeleporterChargedGlobal?.Invoke(this);
        }
    }

    public class PhaseCounter
    {
        public static PhaseCounter instance;
        public int phase;
    }

    public class CombatSquad
    {
        public int memberCount;
    }

    public class BossGroup
    {
        public CombatSquad combatSquad = new CombatSquad();
    }

    public static class InstanceTracker
    {
        private static readonly Dictionary<Type, object> _lists = new Dictionary<Type, object>();

        /// <summary>The live list of a type's instances; the host adds and removes them.</summary>
        public static List<T> GetInstancesList<T>()
        {
            if (!_lists.TryGetValue(typeof(T), out var list))
            {
                list = new List<T>();
                _lists[typeof(T)] = list;
            }
            return (List<T>)list;
        }
    }

    public class BaseConVar
    {
        public string value;

        public string GetString()
        {
            return value;
        }
    }

    public class Console
    {
        public static Console instance;
        public readonly Dictionary<string, BaseConVar> conVars = new Dictionary<string, BaseConVar>();

        public BaseConVar FindConVar(string name)
        {
            conVars.TryGetValue(name, out var conVar);
            return conVar;
        }
    }
}

public static class AkSoundEngine
{
    /// <summary>The last value set for each game parameter, for the host to show.</summary>
    public static readonly Dictionary<string, float> RtpcValues = new Dictionary<string, float>();

    public static void SetRTPCValue(string name, float value)
    {
        RtpcValues[name] = value;
    }
}
