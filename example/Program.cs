// Plays the game's part through the stand-in in stubs/: loads ArcaneMagic from a game folder
// (default: the one the build lays out in src/bin/Game), opens a mission and lands hits.
using System;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

// The first argument, if any, is the game folder; LoadModule reads Modules/ArcaneMagic under
// whatever is set here, so this must come first.
BasePath.Name = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Game");
// StartGame only calls OnGameStart on sub-modules that are already loaded, so loading must come
// before it.
GameHost.LoadModule("ArcaneMagic");
GameHost.StartGame(new Campaign());
// These items are made after StartGame, which clears the item list. Each item's weapon kind is its
// position in that list, so web_staff is 0 and plain_club is 4.
ItemObject web = new ItemObject("web_staff"), fire = new ItemObject("fire_sword"), charm = new ItemObject("charm_mace"), frost = new ItemObject("frost_axe"), club = new ItemObject("plain_club");

Mission mission = GameHost.OpenMission();
Team players = new Team("Players", 0), enemies = new Team("Enemies", 1);
Agent player = GameHost.SpawnAgent("Player", players, 0f, 0f, true, 100f, web, fire, charm, frost);
Agent friend = GameHost.SpawnAgent("Friend", players, 1f, 1f, false, 100f, club);
Agent enemyA = GameHost.SpawnAgent("Enemy A", enemies, 2f, 0f, false, 100f, club);
Agent enemyB = GameHost.SpawnAgent("Enemy B", enemies, 3f, 1f, false, 100f, club);
Agent enemyC = GameHost.SpawnAgent("Enemy C", enemies, 4f, 2f, false, 15f, club);
// Measured from Enemy A at (2, 0), Enemy B is about 1.41 away and Enemy C about 2.83, both inside
// the web staff's radius of 3. This enemy at 40 is 38 away, and the friend is on the player's
// team.
GameHost.SpawnAgent("Far enemy", enemies, 40f, 0f, false, 100f, club);

// Settings load on the first tick that has a main agent, so every hit comes after this tick.
Step("First tick: the item powers load", () => GameHost.Tick(0.1f));
Step("Player hits Enemy A with web_staff (radius 3)", () => GameHost.Hit(player, enemyA, 0));
// Hit uses the weapon wielded in the main hand, so the slot is switched before the hit.
Step("Player hits Enemy C with fire_sword", () => { player.WieldItem(EquipmentIndex.Weapon1); GameHost.Hit(player, enemyC, 0); });
Step("Player hits Enemy B with charm_mace", () => { player.WieldItem(EquipmentIndex.Weapon2); GameHost.Hit(player, enemyB, 0); });
Step("Player hits Enemy A with frost_axe (Slow and Fear)", () => { player.WieldItem(EquipmentIndex.Weapon3); GameHost.Hit(player, enemyA, 0); });
Step("Friend hits Enemy A with plain_club (no powers)", () => GameHost.Hit(friend, enemyA, 0));
Step("One second passes", () => GameHost.Tick(1f));
for (int second = 2; second <= 6; second++)
    Step("Second " + second, () => GameHost.Tick(1f));
// With no mission, Tick skips the mission behaviours and only ticks the sub-modules; Step still
// lists the agents of the mission held in the variable above.
Step("The mission ends, one more tick", () => { GameHost.EndMission(); GameHost.Tick(0.1f); });

// Runs one action, then prints each agent the mission ever added, dead ones included, with the
// particle systems and lights on its skeleton.
void Step(string title, Action action)
{
    Console.WriteLine("== " + title);
    action();
    foreach (Agent agent in mission.Agents)
    {
        var components = agent.AgentVisuals.GetSkeleton().Components;
        Console.WriteLine($"   {agent.Name,-10} team={agent.Team.Name,-8} health={agent.Health,5} alive={agent.IsActive(),-5} speedLimit={agent.MaximumSpeedLimit,-6} retreating={agent.IsRetreating,-5} particles={components.OfType<ParticleSystem>().Count()} lights={components.OfType<Light>().Count()}");
    }
}
