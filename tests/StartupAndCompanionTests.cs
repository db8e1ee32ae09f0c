/*
 * Checks the plugin's lifecycle and its companion guards. On load it must patch a fixed set of
 * game and companion methods under its own GUID and log its startup lines, and on unload it must
 * remove every one of those patches. GuardedMethods lists the targets, and IsPatched asks Harmony
 * whether this plugin owns a patch on each. Further tests cover config labels that switch language
 * and companion targeting and recall while all damage is blocked.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SakeysPocketDverger;
using UnityEngine;
using VellaRa;
using Xunit;

namespace NeutralGuard.Tests
{
    [Collection("plugin")]
    public sealed class StartupAndCompanionTests
    {
        private readonly PluginFixture _fixture;

        public StartupAndCompanionTests(PluginFixture fixture)
        {
            _fixture = fixture;
            fixture.ResetSettings();
        }

        /// <summary>
        /// GetTargetCreature is listed twice on purpose. DeclaredMethod takes the base method and
        /// the override separately, which matches the "GetTargetCreature=2" count in the startup
        /// log.
        /// </summary>
        private static MethodBase[] GuardedMethods()
        {
            return new MethodBase[]
            {
                AccessTools.Method(typeof(Character), "Damage"),
                AccessTools.Method(typeof(Character), "RPC_Damage"),
                AccessTools.Method(typeof(MonsterAI), "OnDamaged"),
                AccessTools.Method(typeof(Aoe), "ShouldHit"),
                AccessTools.Method(typeof(Projectile), "DoAOE"),
                AccessTools.Method(typeof(Projectile), "IsValidTarget"),
                AccessTools.Method(typeof(MonsterAI), "SetTarget"),
                AccessTools.DeclaredMethod(typeof(BaseAI), "GetTargetCreature"),
                AccessTools.DeclaredMethod(typeof(MonsterAI), "GetTargetCreature"),
                AccessTools.Method(typeof(Localization), "SetLanguage"),
                AccessTools.Method(typeof(PocketDvergerEmergencyRecall), "Trigger"),
            };
        }

        private static bool IsPatched(MethodBase method)
        {
            // A null result means the method has no patch info. Checking Owners for this plugin's
            // GUID keeps patches from other plugins from counting.
            Patches patches = Harmony.GetPatchInfo(method);
            return patches != null && patches.Owners.Contains(VellaRaPlugin.PluginGuid);
        }

        [Fact]
        public void Load_AppliesThePatchesAndInstallsTheRecallGuardWhenTheCompanionLoads()
        {
            // StartupOutput holds the log captured when the fixture loaded the plugin. Each test's
            // ResetSettings does not change it.
            Assert.Contains("Brinolix's Neutral Guard 0.0.1 loaded.", _fixture.StartupOutput);
            Assert.Contains("resolved: SetTarget=1; GetTargetCreature=2.", _fixture.StartupOutput);
            Assert.Contains("Installed Pocket Dvergr EmergencyRecall.Trigger guard.", _fixture.StartupOutput);
            Assert.DoesNotContain("[Error", _fixture.StartupOutput);
            // The method name is passed as the failure message, so a failure shows which target is
            // unpatched.
            Assert.All(GuardedMethods(), method => Assert.True(IsPatched(method), method.Name));
        }

        [Fact]
        public void Labels_FollowTheChosenLanguage_AndTheGameLanguageInAuto()
        {
            // The tests read these same tag objects again after every language change. The plugin
            // therefore has to rewrite DispName, Category and Description in place.
            ConfigurationManagerAttributes enabled = VellaRaPlugin.Enabled.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
            ConfigurationManagerAttributes language = VellaRaPlugin.DisplayLanguage.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();

            VellaRaPlugin.DisplayLanguage.Value = "Deutsch";
            Assert.Equal("Schutz aktivieren", enabled.DispName);
            Assert.Equal("Allgemein", enabled.Category);

            // An explicitly chosen language ignores changes to the game language.
            Localization.instance.SetLanguage("Korean");
            Assert.Equal("Schutz aktivieren", enabled.DispName);

            // The automatic setting takes the game's current language, which is Korean at this
            // point.
            VellaRaPlugin.DisplayLanguage.Value = "自動";
            Assert.Equal("보호 기능 활성화", enabled.DispName);

            // In automatic mode a later game language change updates the labels right away,
            // through the patched SetLanguage.
            Localization.instance.SetLanguage("French");
            Assert.Equal("Activer les protections", enabled.DispName);
            Assert.Equal("Langue d'affichage", language.DispName);
            Assert.StartsWith("Active ou désactive", enabled.Description);

            VellaRaPlugin.DisplayLanguage.Value = "日本語";
            Assert.Equal("保護機能を有効化", enabled.DispName);
        }

        [Fact]
        public void Companion_NeverGetsItsOwnerAsTarget_WhileAllDamageIsBlocked()
        {
            Player owner = PluginFixture.NewPlayer();
            Player stranger = PluginFixture.NewPlayer();
            MonsterAI companion = (MonsterAI)PluginFixture.NewCreature("Dverger").GetBaseAI();
            companion.SetFollowTarget(owner.gameObject);

            VellaRaPlugin.BlockAllNeutralDamage.Value = true;
            // While all damage is blocked, targeting the followed owner is refused and leaves no
            // target, but a stranger is still accepted.
            companion.SetTarget(owner);
            Assert.Null(companion.GetTargetCreature());
            companion.SetTarget(stranger);
            Assert.Same(stranger, companion.GetTargetCreature());

            VellaRaPlugin.BlockAllNeutralDamage.Value = false;
            companion.SetTarget(owner);
            Assert.Same(owner, companion.GetTargetCreature());

            // Turning the block back on hides the owner target that was already set, with no new
            // SetTarget call. This is why GetTargetCreature is patched as well.
            VellaRaPlugin.BlockAllNeutralDamage.Value = true;
            Assert.Null(companion.GetTargetCreature());
        }

        [Fact]
        public void EmergencyRecall_SuppressesOnlyFriendlyFire_WhileAllDamageIsBlocked()
        {
            Player player = PluginFixture.NewPlayer();

            VellaRaPlugin.BlockAllNeutralDamage.Value = true;
            // Only the "friendly fire" reason is suppressed; "low health" still recalls.
            Assert.DoesNotContain("Emergency recall", _fixture.Capture(() => PocketDvergerEmergencyRecall.Trigger(player, "friendly fire")));
            Assert.Contains("Emergency recall (low health)", _fixture.Capture(() => PocketDvergerEmergencyRecall.Trigger(player, "low health")));

            VellaRaPlugin.BlockAllNeutralDamage.Value = false;
            Assert.Contains("Emergency recall (friendly fire)", _fixture.Capture(() => PocketDvergerEmergencyRecall.Trigger(player, "friendly fire")));
        }

        [Fact]
        public void Unload_RemovesEveryPatch_TheRuntimeRecallGuardIncluded()
        {
            // Destroying the plugin component unloads it. Every patch must then be gone, including
            // the recall guard that was installed at runtime.
            UnityEngine.Object.DestroyImmediate(_fixture.Plugin);
            try
            {
                Assert.All(GuardedMethods(), method => Assert.False(IsPatched(method), method.Name));
            }
            finally
            {
                // Reloading in finally keeps later tests that share the fixture running against a
                // patched game even if the assertion above fails.
                _fixture.Load();
            }
            Assert.All(GuardedMethods(), method => Assert.True(IsPatched(method), method.Name));
        }
    }
}
