using System;
using System.IO;
using SakeysPocketDverger;
using UnityEngine;
using VellaRa;
using Xunit;

// Harmony patches and the plugin's settings are process-wide: one plugin, one collection, no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeutralGuard.Tests
{
    /// <summary>
    /// Loads the plugin as the example does: added to a game object, the companion mod loaded after
    /// it, and frames run until both startup coroutines are done.
    /// </summary>
    public sealed class PluginFixture
    {
        private readonly StringWriter _output = new StringWriter();

        public PluginFixture()
        {
            Console.SetOut(_output);
            Load();
            GC.KeepAlive(typeof(PocketDvergerEmergencyRecall).Assembly);
            EngineLoop.Run(1.2f);
            StartupOutput = _output.ToString();
        }

        public string StartupOutput { get; }
        public VellaRaPlugin Plugin { get; private set; }

        public void Load()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<VellaRaPlugin>();
        }

        /// <summary>
        /// What the plugin and the game wrote to the console while the action ran.
        /// </summary>
        public string Capture(Action action)
        {
            int start = _output.GetStringBuilder().Length;
            action();
            return _output.ToString().Substring(start);
        }

        public void ResetSettings()
        {
            VellaRaPlugin.Enabled.Value = true;
            VellaRaPlugin.ProtectAoeAndChain.Value = true;
            VellaRaPlugin.BlockAllNeutralDamage.Value = false;
            VellaRaPlugin.ProtectProjectileExplosions.Value = true;
            VellaRaPlugin.ProtectTamedCreatures.Value = true;
            VellaRaPlugin.EnableDebugLogs.Value = true;
            VellaRaPlugin.DisplayLanguage.Value = "自動";
            Localization.instance.SetLanguage("English");
        }

        public static Player NewPlayer()
        {
            return new GameObject("Player").AddComponent<Player>();
        }

        /// <summary>
        /// A creature as the game builds one: collider, character and MonsterAI on one game object.
        /// </summary>
        public static Character NewCreature(string name, Character.Faction faction = Character.Faction.AnimalsVeg)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.AddComponent<Collider>();
            Character creature = gameObject.AddComponent<Character>();
            creature.m_faction = faction;
            gameObject.AddComponent<MonsterAI>();
            return creature;
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
