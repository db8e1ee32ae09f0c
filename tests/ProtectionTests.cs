/*
 * Tests the protection that keeps a player's area attacks, projectile explosions and, when chosen,
 * all player damage off neutral creatures, while hostile creatures still get hit. Each test drives
 * the patched game methods with a fresh player, a neutral "Boar" and a hostile "Greydwarf", then
 * reads health, AI state or captured log text. In these scenarios health starts at 100 and each
 * hit that lands removes 10.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using VellaRa;
using Xunit;

namespace NeutralGuard.Tests
{
    /// <summary>
    /// The shared "plugin" collection runs these tests one after another with the other tests that
    /// use the fixture. This matters because the config entries they change are static.
    /// </summary>
    [Collection("plugin")]
    public sealed class ProtectionTests
    {
        private readonly PluginFixture _fixture;
        /// <summary>
        /// xUnit builds a new instance for each test, so these creatures are new every time and
        /// damage never carries over between tests.
        /// </summary>
        private readonly Player _player = PluginFixture.NewPlayer();
        private readonly Character _neutral = PluginFixture.NewCreature("Boar");
        private readonly Character _hostile = PluginFixture.NewCreature("Greydwarf", Character.Faction.ForestMonsters);

        public ProtectionTests(PluginFixture fixture)
        {
            _fixture = fixture;
            // Restores defaults before each test. Tests rely on protections and debug logging
            // starting on, and they switch entries off without switching them back.
            fixture.ResetSettings();
        }

        /// <summary>
        /// Calls each attack's public "Setup" through reflection with the player, so the attack
        /// counts as the player's. The ownership rules then treat its hits as player hits.
        /// </summary>
        private T Owned<T>() where T : MonoBehaviour, new()
        {
            T attack = new GameObject(typeof(T).Name).AddComponent<T>();
            typeof(T).GetMethod("Setup").Invoke(attack, new object[] { _player });
            return attack;
        }

        [Fact]
        public void Aoe_SparesNeutralCreatures_AndStillHitsHostileOnes()
        {
            Aoe aoe = Owned<Aoe>();
            // One call with both colliders: the neutral one stays at 100 and the hostile one drops
            // from 100 to 90.
            aoe.CheckHits(_neutral.gameObject.GetComponent<Collider>(), _hostile.gameObject.GetComponent<Collider>());
            Assert.Equal(100f, _neutral.GetHealth());
            Assert.Equal(90f, _hostile.GetHealth());

            // With ProtectAoeAndChain off, the same attack now lands on the neutral creature,
            // taking it from 100 to 90.
            VellaRaPlugin.ProtectAoeAndChain.Value = false;
            aoe.CheckHits(_neutral.gameObject.GetComponent<Collider>());
            Assert.Equal(90f, _neutral.GetHealth());
        }

        [Fact]
        public void ProjectileExplosion_SparesNeutralCreatures_ButADirectHitLands()
        {
            Projectile projectile = Owned<Projectile>();
            projectile.DoAOE(_neutral, _hostile);
            Assert.Equal(100f, _neutral.GetHealth());
            Assert.Equal(90f, _hostile.GetHealth());

            // The explosion protection does not cover a direct hit, so the boar drops from 100 to
            // 90.
            projectile.OnHit(_neutral);
            Assert.Equal(90f, _neutral.GetHealth());

            // With explosion protection off, the explosion also lands, taking the boar from 90 to
            // 80.
            VellaRaPlugin.ProtectProjectileExplosions.Value = false;
            projectile.DoAOE(_neutral);
            Assert.Equal(80f, _neutral.GetHealth());
        }

        [Fact]
        public void BlockAllDamage_DropsPlayerHitsOnBothRoutes_AndKeepsTheCreatureCalm()
        {
            MonsterAI neutralAI = (MonsterAI)_neutral.GetBaseAI();
            HitData melee = new HitData { m_damage = 10f };
            melee.SetAttacker(_player);
            VellaRaPlugin.BlockAllNeutralDamage.Value = true;

            // Both the local Damage route and the RPC_Damage route are blocked. Each writes its
            // own log line naming the route and the target.
            Assert.Contains("Blocked Character.Damage on Boar", _fixture.Capture(() => _neutral.Damage(melee)));
            Assert.Contains("Blocked Character.RPC_Damage on Boar", _fixture.Capture(() => _neutral.RPC_Damage(1L, melee)));
            // Calls OnDamaged directly to check that the blocked hit also leaves the AI unalerted
            // and without a target.
            neutralAI.OnDamaged(10f, _player);
            Assert.Equal(100f, _neutral.GetHealth());
            Assert.False(neutralAI.IsAlerted());
            Assert.Null(neutralAI.GetTargetCreature());

            // The full block covers only neutral creatures, so the hostile one still drops from
            // 100 to 90.
            _hostile.Damage(melee);
            Assert.Equal(90f, _hostile.GetHealth());

            VellaRaPlugin.BlockAllNeutralDamage.Value = false;
            _neutral.Damage(melee);
            Assert.Equal(90f, _neutral.GetHealth());
            Assert.True(neutralAI.IsAlerted());
            Assert.Same(_player, neutralAI.GetTargetCreature());
        }

        [Fact]
        public void DiagnosticLog_WritesOneLinePerRouteAndTargetEveryThreeSeconds()
        {
            Aoe aoe = Owned<Aoe>();
            Character other = PluginFixture.NewCreature("Deer");
            Collider neutral = _neutral.gameObject.GetComponent<Collider>();

            // The boar appears twice in one burst, yet only one line is expected. A repeat of the
            // same route and target inside the window stays silent, while a new target (Deer)
            // still gets its own line.
            string burst = _fixture.Capture(() => aoe.CheckHits(neutral, neutral, other.gameObject.GetComponent<Collider>()));
            Assert.Single(Regex.Matches(burst, "Blocked Aoe.ShouldHit on Boar \\(NeutralAggravatableCreature\\)"));
            Assert.Contains("Blocked Aoe.ShouldHit on Deer", burst);
            Assert.Contains("Allowed Aoe.ShouldHit on Greydwarf (AlreadyHostileOrEnemyFaction)", _fixture.Capture(() => aoe.CheckHits(_hostile.gameObject.GetComponent<Collider>())));

            // Advances time past the three-second window, so the same route and target log again.
            EngineLoop.Run(3.1f);
            Assert.Contains("on Boar", _fixture.Capture(() => aoe.CheckHits(neutral)));

            VellaRaPlugin.EnableDebugLogs.Value = false;
            // With debug logging off, even a target that has never been logged produces no output.
            Assert.Equal("", _fixture.Capture(() => aoe.CheckHits(PluginFixture.NewCreature("Neck").gameObject.GetComponent<Collider>())));
        }

        [Fact]
        public void Rules_DecideWhoIsProtected()
        {
            string reason;
            Character tamed = PluginFixture.NewCreature("Wolf");
            tamed.SetTamed(true);
            // The tamed wolf is still protected although it is not aggravatable, so the tamed rule
            // decides before the aggravatable check.
            tamed.GetBaseAI().m_aggravatable = false;
            Assert.True(NeutralGuardRules.ShouldProtect(_player, tamed, out reason));
            VellaRaPlugin.ProtectTamedCreatures.Value = false;
            Assert.False(NeutralGuardRules.ShouldProtect(_player, tamed, out reason));
            Assert.Equal("TamedProtectionDisabled", reason);

            Character calm = PluginFixture.NewCreature("Deer");
            calm.GetBaseAI().m_aggravatable = false;
            // Only the reason is checked here; the return value is ignored.
            NeutralGuardRules.ShouldProtect(_player, calm, out reason);
            Assert.Equal("NotAggravatable", reason);

            // Once aggravated, the boar gets the same reason as a creature of an enemy faction.
            _neutral.GetBaseAI().SetAggravated(true);
            Assert.False(NeutralGuardRules.ShouldProtect(_player, _neutral, out reason));
            Assert.Equal("AlreadyHostileOrEnemyFaction", reason);
            Assert.False(NeutralGuardRules.ShouldProtect(_player, _hostile, out reason));
            Assert.Equal("AlreadyHostileOrEnemyFaction", reason);

            Character boar = PluginFixture.NewCreature("Boar");
            // An attacker that is not a player is never protected against, whatever the target.
            Assert.False(NeutralGuardRules.ShouldProtect(_hostile, boar, out reason));
            Assert.Equal("OwnerNotPlayer", reason);

            VellaRaPlugin.BlockAllNeutralDamage.Value = true;
            // Turning Enabled off overrides everything, including BlockAllNeutralDamage, which is
            // why full damage protection reports false.
            VellaRaPlugin.Enabled.Value = false;
            Assert.False(NeutralGuardRules.ShouldProtect(_player, boar, out reason));
            Assert.Equal("ProtectionDisabled", reason);
            Assert.False(VellaRaPlugin.IsFullDamageProtectionEnabled());
        }
    }
}
