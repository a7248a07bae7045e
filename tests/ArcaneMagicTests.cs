// ArcaneMagic as the game runs it, through the stand-in's GameHost: the module is loaded once from
// its SubModule.xml, and each test writes its own settings into a new game folder.
using System;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

// The tests share the console, the game and the module's static effect list.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArcaneMagic.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with the console captured, no
    /// mission, a fresh game folder and no effects left over; Dispose restores the real console.
    /// </summary>
    public sealed class ArcaneMagicTests : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _shown = new StringWriter();
        private readonly Team _players = new Team("Players", 0), _enemies = new Team("Enemies", 1);

        /// <summary>
        /// Runs once before the first test: it builds a first game folder, copies in the compiled
        /// module assembly and the SubModule.xml from the working folder, and loads the module. The
        /// module then stays loaded in GameHost for every later test, while each test points
        /// BasePath.Name at its own folder.
        /// </summary>
        static ArcaneMagicTests()
        {
            NewGameFolder();
            string bin = Directory.CreateDirectory(Path.Combine(ModuleFolder, "bin", "Win64_Shipping_Client")).FullName;
            File.Copy(typeof(ArcaneMagicSubModule).Assembly.Location, Path.Combine(bin, "ArcaneMagic.dll"));
            File.Copy("SubModule.xml", Path.Combine(ModuleFolder, "SubModule.xml"));
            GameHost.LoadModule("ArcaneMagic");
        }

        public ArcaneMagicTests()
        {
            // The module shows its messages on the console, so capturing it here lets Shown assert
            // this test's messages alone.
            Console.SetOut(_shown);
            // With no mission, the module drops the effects that an earlier test left.
            GameHost.EndMission();
            GameHost.Tick(0f);
            // A new folder per test keeps one test's settings file from being read by another.
            // Only the empty ModuleData folder is made, so a test that writes nothing has no
            // settings file.
            NewGameFolder();
        }

        public void Dispose() => Console.SetOut(_console);

        private static string ModuleFolder => Path.Combine(BasePath.Name, "Modules", "ArcaneMagic");

        private static void NewGameFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets a folder name
            // of its own.
            BasePath.Name = Path.Combine(Path.GetTempPath(), "ArcaneMagicTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ModuleFolder, "ModuleData"));
        }

        /// <summary>
        /// The captured output split into lines, with empty lines dropped; each displayed message
        /// is one line.
        /// </summary>
        private string[] Shown => _shown.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Builds one settings entry. Invariant formatting keeps decimals independent of the
        /// culture, so a magnitude of 0.4 is written as 0.4 and not 0,4; the default chance of 1
        /// makes the power always apply.
        /// </summary>
        private static string Power(string id, string power, double chance = 1, double radius = 0, double magnitude = 0.4, double duration = 3) =>
            FormattableString.Invariant($"<string id=\"{id}\" power=\"{power}\" effectMagnitude=\"{magnitude}\" effectDuration=\"{duration}\" effectRadius=\"{radius}\" baseChanceOfApplication=\"{chance}\"/>");

        private static void WriteSettings(params string[] powers) =>
            WriteSettingsFile("<ArcaneMagicItemSettings><strings>" + string.Concat(powers) + "</strings></ArcaneMagicItemSettings>");

        private static void WriteSettingsFile(string text) =>
            File.WriteAllText(Path.Combine(ModuleFolder, "ModuleData", "ArcaneMagicItemSettings.xml"), text);

        /// <summary>Starts a campaign and a mission whose main agent holds the weapons and wields the
        /// first, and ticks once so that the settings load.</summary>
        private Agent StartMission(params string[] weaponIds)
        {
            GameHost.StartGame(new Campaign());
            GameHost.OpenMission();
            // The items are made after StartGame, which clears the item list, so their weapon
            // kinds match the list the module reads.
            Agent player = GameHost.SpawnAgent("Player", _players, 0f, 0f, true, 100f, weaponIds.Select(id => new ItemObject(id)).ToArray());
            // Settings are read on the first tick that has a main agent, so they take effect
            // before the test's hits.
            GameHost.Tick(0.1f);
            return player;
        }

        /// <summary>
        /// Every enemy stands on y = 0, so x is its distance from the player at the origin. Each
        /// enemy holds enemy_sword, which gives it a weapon entity in slot Weapon0.
        /// </summary>
        private Agent Enemy(float x, Team team = null, float health = 100f) =>
            GameHost.SpawnAgent("Enemy", team ?? _enemies, x, 0f, false, health, new ItemObject("enemy_sword"));

        /// <summary>
        /// Reads the module's static effect list, which outlives a test unless the constructor's
        /// tick without a mission clears it.
        /// </summary>
        private static Agent[] Affected => AffectedAgentsClass.affectedAgents.Select(effect => effect.agent).ToArray();

        [Fact]
        public void Every_mission_gets_the_logic_after_any_game_starts()
        {
            // A plain game and then a campaign are started, and the next mission must still get
            // exactly one ArcaneMagicMissionLogic, with nothing shown.
            GameHost.StartGame(new GameType());
            GameHost.StartGame(new Campaign());

            Assert.Single(GameHost.OpenMission().MissionBehaviours.OfType<ArcaneMagicMissionLogic>());
            Assert.Empty(Shown);
        }

        [Fact]
        public void Settings_load_on_the_first_tick_with_a_main_agent()
        {
            WriteSettings(Power("staff", "Web"));
            GameHost.StartGame(new Campaign());
            GameHost.OpenMission();
            Agent friend = GameHost.SpawnAgent("Friend", _players, 0f, 0f, false, 100f, new ItemObject("staff"));
            Agent enemy = Enemy(1f);
            // There is no main agent yet, so this tick loads nothing and the friend's staff hit
            // below affects no one.
            GameHost.Tick(0.1f);
            GameHost.Hit(friend, enemy, 0);
            Assert.Empty(Affected);

            // With a main agent present, the next tick loads the settings. The power belongs to
            // the item, so even the friend's hit now affects the enemy.
            GameHost.SpawnAgent("Player", _players, 0f, 1f, true);
            GameHost.Tick(0.1f);
            GameHost.Hit(friend, enemy, 0);
            Assert.Equal(new[] { enemy }, Affected);
        }

        [Fact]
        public void An_unknown_item_id_is_reported_and_the_others_load()
        {
            WriteSettings(Power("no_such_item", "Web"), Power("staff", "Web"));
            Agent player = StartMission("staff");
            // The unknown id is reported once, and the rest of the file still loads.
            Assert.Equal(new[] { "ArcaneMagic: no_such_item is not a valid item!" }, Shown);

            Agent enemy = Enemy(1f);
            GameHost.Hit(player, enemy, 0);
            Assert.Equal(new[] { enemy }, Affected);
        }

        [Fact]
        public void A_broken_settings_file_is_reported_in_game_and_in_Exception_txt_and_the_mission_goes_on()
        {
            // An unclosed document, which makes the XML parser throw an XmlException.
            WriteSettingsFile("<ArcaneMagicItemSettings><strings>");
            Agent player = StartMission("staff");
            Assert.StartsWith("ArcaneMagic: Failed to load xml. Exception: System.Xml.XmlException", Shown[0]);
            Assert.Contains("ArcaneMagic: Failed to load xml. Exception: System.Xml.XmlException", File.ReadAllText(Path.Combine(ModuleFolder, "Exception.txt")));

            GameHost.Hit(player, Enemy(1f), 0);
            // A hit and a tick after the failure still affect no one, since no powers were loaded.
            GameHost.Tick(1f);
            Assert.Empty(Affected);
        }

        [Theory]
        [InlineData("Web", "Webbed for 3 Seconds!", "Target Resists Web!")]
        [InlineData("Fire", null, null)]
        [InlineData("Charm", "Charmed for 3 Seconds!", "Target Resists Charm!")]
        [InlineData("Slow", "Slowed to 40% for 3 Seconds!", "Target Resists Slow!")]
        [InlineData("Fear", "Afraid for 3 Seconds!", "Target Resists Fear!")]
        public void A_power_applies_with_chance_one_and_is_resisted_with_chance_zero(string power, string applied, string resisted)
        {
            // Two items get the same power, one that always applies and one that never does. Fire
            // shows no message either way, so both expected lines are null and are filtered out.
            WriteSettings(Power("sure", power, chance: 1), Power("never", power, chance: 0));
            Agent player = StartMission("sure", "never");
            Agent enemy = Enemy(1f);
            GameHost.Hit(player, enemy, 0);
            player.WieldItem(EquipmentIndex.Weapon1);
            GameHost.Hit(player, enemy, 0);

            // The resisted hit adds no entry, so the enemy appears only once.
            Assert.Equal(new[] { enemy }, Affected);
            Assert.Equal(new[] { applied, resisted }.Where(message => message != null), Shown);
        }

        [Theory]
        [InlineData("Web")]
        [InlineData("Fire")]
        [InlineData("Charm")]
        [InlineData("Slow")]
        [InlineData("Fear")]
        public void A_radius_reaches_the_enemies_inside_it_and_no_one_else(string power)
        {
            WriteSettings(Power("staff", power, radius: 3));
            Agent player = StartMission("staff");
            // Distances are taken from the hit agent at x = 1. The near enemy at 3.5 is 2.5 away
            // and inside the radius, the enemy at 4.5 is 3.5 away and outside, and the friend at 2
            // is inside but on the player's team.
            Agent target = Enemy(1f), near = Enemy(3.5f);
            Enemy(4.5f);
            GameHost.SpawnAgent("Friend", _players, 2f, 0f);
            GameHost.Hit(player, target, 0);

            Assert.Equal(new[] { target, near }, Affected);
        }

        [Fact]
        public void A_hit_with_an_unconfigured_weapon_does_nothing()
        {
            WriteSettings(Power("staff", "Web"));
            // The club is wielded first and has no settings entry, so the hit does nothing; the
            // staff in the second slot is never used.
            Agent player = StartMission("club", "staff");
            GameHost.Hit(player, Enemy(1f), 0);

            Assert.Empty(Affected);
            Assert.Empty(Shown);
        }

        [Fact]
        public void Charm_holds_the_agents_on_the_attackers_team_then_gives_each_its_own_back()
        {
            WriteSettings(Power("mace", "Charm", radius: 3));
            Agent player = StartMission("mace");
            // A third team on side 2 is also an enemy of the players, so the bandit, 1 away from
            // the target, is charmed too.
            Team bandits = new Team("Bandits", 2);
            Agent target = Enemy(1f), bandit = Enemy(2f, bandits);
            GameHost.Hit(player, target, 0);

            GameHost.Tick(1f);
            Assert.Same(_players, target.Team);
            Assert.Same(_players, bandit.Team);
            // The hit came at 0.1 s and the clock is now at 4.1 s, past the 3 second default
            // duration, so each agent is back on its own team.
            GameHost.Tick(3f);
            Assert.Same(_enemies, target.Team);
            Assert.Same(bandits, bandit.Team);
        }

        [Fact]
        public void Fire_deals_duration_times_dps_when_it_ends_and_kills_below_zero()
        {
            // Magnitude 4 for 5 seconds gives 4 × 5 = 20 damage, dealt at once when the effect
            // ends.
            WriteSettings(Power("sword", "Fire", magnitude: 4, duration: 5));
            Agent player = StartMission("sword");
            Agent tough = Enemy(1f, health: 30f), weak = Enemy(2f, health: 10f);
            GameHost.Hit(player, tough, 0);
            GameHost.Hit(player, weak, 0);

            // The hits landed at 0.1 s. After this tick the clock is at 4.1 s, before the effect
            // ends at 5.1 s, so no damage has been dealt yet.
            GameHost.Tick(4f);
            Assert.Equal(30f, tough.Health);
            // At 6.1 s the effect has ended: 30 − 20 = 10 leaves the tough enemy alive, and 10 −
            // 20 = −10 kills the weak one.
            GameHost.Tick(2f);
            Assert.Equal(10f, tough.Health);
            Assert.True(tough.IsActive());
            Assert.Equal(-10f, weak.Health);
            Assert.False(weak.IsActive());
            Assert.Equal(new[] { "Fire Damage = 20", "Fire Damage = 20" }, Shown);
        }

        [Fact]
        public void Web_slow_and_fear_hold_the_agent_until_they_end()
        {
            // The axe is listed twice, once with Slow and once with Fear, and one hit applies
            // both.
            WriteSettings(Power("staff", "Web"), Power("axe", "Slow", magnitude: 0.4), Power("axe", "Fear"));
            Agent player = StartMission("staff", "axe");
            Agent webbed = Enemy(1f), slowed = Enemy(2f);
            GameHost.Hit(player, webbed, 0);
            player.WieldItem(EquipmentIndex.Weapon1);
            GameHost.Hit(player, slowed, 0);

            // At 2.6 s both 3 second effects still run: the web holds the speed limit at a tiny
            // value, and the slow holds it at its magnitude of 0.4.
            GameHost.Tick(2.5f);
            Assert.Equal(0.00001f, webbed.MaximumSpeedLimit);
            Assert.Equal(0.4f, slowed.MaximumSpeedLimit);
            Assert.True(slowed.IsRetreating);
            // At 3.6 s the effects have ended, and both limits are back to -1, meaning no limit.
            GameHost.Tick(1f);
            Assert.Equal(-1f, webbed.MaximumSpeedLimit);
            Assert.Equal(-1f, slowed.MaximumSpeedLimit);
            Assert.False(slowed.IsRetreating);
        }

        [Fact]
        public void Particles_and_a_light_stay_on_an_agent_that_wields_a_weapon_while_the_effect_runs()
        {
            WriteSettings(Power("staff", "Web"));
            Agent player = StartMission("staff");
            Agent armed = Enemy(1f), unarmed = GameHost.SpawnAgent("Unarmed", _enemies, 2f, 0f);
            GameHost.Hit(player, armed, 0);
            GameHost.Hit(player, unarmed, 0);
            GameEntity weapon = armed.GetWeaponEntityFromEquipmentSlot(EquipmentIndex.Weapon0);

            // After these two ticks, the armed agent's skeleton holds 9 particle systems and one
            // light, and its weapon entity holds 9 particle systems.
            GameHost.Tick(1f);
            GameHost.Tick(1f);
            var onSkeleton = armed.AgentVisuals.GetSkeleton().Components;
            Assert.Equal(9, onSkeleton.OfType<ParticleSystem>().Count());
            Assert.Single(onSkeleton.OfType<Light>());
            Assert.Equal(9, weapon.Components.OfType<ParticleSystem>().Count());
            // The weapon was dropped and picked up again, so it is back in hand.
            Assert.Equal(EquipmentIndex.Weapon0, armed.GetWieldedItemIndex(Agent.HandIndex.MainHand));
            // The agent without a weapon has nothing on its skeleton, even though it was hit as
            // well.
            Assert.Empty(unarmed.AgentVisuals.GetSkeleton().Components);

            // The clock reaches 4.1 s, past the effect's end, and every particle system and light
            // is gone from both the skeleton and the weapon.
            GameHost.Tick(2f);
            Assert.Empty(armed.AgentVisuals.GetSkeleton().Components);
            Assert.Empty(weapon.Components);
        }

        [Fact]
        public void Ending_the_mission_drops_every_effect()
        {
            WriteSettings(Power("staff", "Web"));
            Agent player = StartMission("staff");
            GameHost.Hit(player, Enemy(1f), 0);
            // Ending the mission and then ticking once without it drops every effect; the test
            // constructor relies on this.
            GameHost.EndMission();
            GameHost.Tick(0.1f);

            Assert.Empty(Affected);
        }
    }
}
