/*
 * Turns weapon hits into timed magic effects. Item-to-power settings are loaded into a static map
 * on the first mission tick where both a mission and a main agent exist. After that, OnAgentHit
 * finds the item for the hitting weapon and, for each configured power, rolls against its chance.
 * Each success adds one effect record to AffectedAgentsClass.affectedAgents. A power with a radius
 * repeats the roll for every nearby enemy of the attacker's team. Applying, timing and undoing the
 * effects is done by the submodule's tick, not here.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.DotNet;
using TaleWorlds.ObjectSystem;
using System.Runtime.CompilerServices;

namespace ArcaneMagic
{
    public class ArcaneMagicMissionLogic : MissionLogic
    {
        /// <summary>
        /// The map is static, so it outlives each mission logic instance. A reload writes entries
        /// by key: it replaces an item's powers and leaves items missing from the new file
        /// untouched.
        /// </summary>
        static public Dictionary<ItemObject, HashSet<PowerSettings>> _itemsToPowerDataDictionary = new Dictionary<ItemObject, HashSet<PowerSettings>>();

        /// <summary>
        /// This flag is per instance. The submodule adds a new instance for each mission, so the
        /// settings are read once per mission.
        /// </summary>
        private bool _arcaneMagicItemSettingsLoaded = false;

        // One generator for every roll: generators created in the same instant share a seed.
        private static System.Random _random = new System.Random();
       
        /// <summary>
        /// Holds the id-to-item lookup used while loading settings.
        /// </summary>
        public class MyItems
        {
            /// <summary>
            /// Matching ids get weight 1 and all others weight 0, so only an item whose StringId
            /// equals the argument can be picked. The caller treats a null result as "no such
            /// item".
            /// </summary>
            public static ItemObject GetItemObjectById(string stringID)
            {
                return ItemObject.All.GetRandomElement(a => a.StringId == stringID ? 1f : 0f);
            }
        }

        /// <summary>
        /// Reads the settings file into a map from item id to its set of powers, then resolves each
        /// id to an item. Ids with no item are reported and skipped. Any exception stops the load
        /// and is shown and dumped to Exception.txt; entries already stored before it stay in
        /// place.
        /// </summary>
        public static void LoadArcaneMagicItemSettings()
        {
            try
            {
                // Keys are item StringIds as written in the file. Each value HashSet is stored by
                // reference in the static map.
                Dictionary<string, HashSet<PowerSettings>> arcaneMagicItemSettings = new Dictionary<string, HashSet<PowerSettings>>();                
                XmlProcessing.ReadArcaneMagicItemSettingsFile("ArcaneMagicItemSettings", ref arcaneMagicItemSettings);
                foreach (var itemAndPowers in arcaneMagicItemSettings)
                {
                    ItemObject item = ArcaneMagicMissionLogic.MyItems.GetItemObjectById(itemAndPowers.Key);
                    if (item != null)
                    {
                        _itemsToPowerDataDictionary[item] = itemAndPowers.Value;                       
                    }

                    else
                    {
                        // A bad id only shows a message, so items listed after it still load.
                        ExceptionHandlingAndLogging.DisplayInGameConsole(itemAndPowers.Key + " is not a valid item!");
                    }
                }                
            }

            catch (Exception ex)
            {
                ExceptionHandlingAndLogging.DisplayInGameConsole("Failed to load settings for Arcane Magic!", ex);
            }
        }
        
        HashSet<Agent> _alreadyManagedAgent = new HashSet<Agent>();

        public override void OnMissionTick(float dt)
        {
            // The flag is set before loading, so a failed load is not retried on later ticks of
            // this mission.
            if (_arcaneMagicItemSettingsLoaded == false && Mission.Current != null && Agent.Main != null)
            {
                _arcaneMagicItemSettingsLoaded = true;
                LoadArcaneMagicItemSettings();
            }
            
            if(_arcaneMagicItemSettingsLoaded == true)
            {

            }
        }

        /// <summary>
        /// Runs for every hit. If no item can be found for the weapon kind, including when the
        /// lookup throws, itemObj stays null and no power fires. Powers run in the set's order and
        /// are matched by their power string. A string other than Web, Fire, Charm, Slow or Fear
        /// does nothing.
        /// </summary>
        public override void OnAgentHit(Agent affectedAgent, Agent affectorAgent, int damage, int weaponKind, int currentWeaponUsageIndex)
        {
            ItemObject itemObj = null;
            try
            {
                itemObj = ItemObject.GetItemFromWeaponKind(weaponKind);
            }
            catch 
            {
                
            }
            // If the weapon's item has no entry in the map, the hit ends here with no effects.
            if (itemObj != null && _itemsToPowerDataDictionary.ContainsKey(itemObj))
            {
                HashSet<PowerSettings> ps = _itemsToPowerDataDictionary[itemObj];
                foreach (PowerSettings power in ps)
                {
                    // A power applies when the roll is below baseChanceOfApplication. With a
                    // chance of 0.3, a roll of 0.12 webs the target and a roll of 0.5 is resisted.
                    if (power.power == "Web")
                    {
                        var randomNumber = _random.NextFloat();
                        if(randomNumber < power.baseChanceOfApplication)
                        {
                            string message = "Webbed for " + power.effectDuration.ToString() + " Seconds!";
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                            AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                            agentEffects.agent = affectedAgent;
                            agentEffects.attacker = affectorAgent;
                            agentEffects.isWebbed = true;
                            // The end time is absolute mission time, effectDuration seconds after
                            // the hit. The tick compares MissionTime.Now against it.
                            agentEffects.webbedEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                            // Adding the record is all this method does to the agent; nothing
                            // takes effect until the next application tick reads it. Each hit
                            // makes its own record, which expires on its own.
                            AffectedAgentsClass.affectedAgents.Add(agentEffects);
                        }
                        else
                        {
                            string message = "Target Resists Web!";
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                        }
                        // The area roll sits outside the if/else, so it runs whether or not the
                        // struck target resisted. With a radius of 0 or less, only the struck
                        // target can be affected.
                        if(power.effectRadius > 0)
                        {
                            // Enemies are found around the struck target's ground position,
                            // relative to the attacker's team. Each one but the struck target,
                            // which has rolled already, rolls with the same chance.
                            var Agents = Mission.Current.GetNearbyEnemyAgents(affectedAgent.Position.AsVec2, power.effectRadius, affectorAgent.Team);
                            foreach (Agent nearbyAgent in Agents)
                            {
                                if (nearbyAgent == affectedAgent) continue;
                                var randomNumber2 = _random.NextFloat();
                                if (randomNumber2 < power.baseChanceOfApplication)
                                {
                                    string message = "Webbed for " + power.effectDuration.ToString() + " Seconds!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                                    AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                                    agentEffects.agent = nearbyAgent;
                                    agentEffects.attacker = affectorAgent;
                                    agentEffects.isWebbed = true;

                                    agentEffects.webbedEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                                    AffectedAgentsClass.affectedAgents.Add(agentEffects);
                                }
                                else
                                {
                                    string message = "Target Resists Web!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                                }
                            }
                        }
                    }
                    // Unlike the other powers, fire shows no message on apply or on resist. The
                    // player sees a message only when the tick ends the burn and deals the damage.
                    // effectMagnitude becomes damage per second.
                    if(power.power == "Fire")
                    {
                        var randomNumber = _random.NextFloat();
                        // A failed roll leaves no record and shows no message.
                        if(randomNumber < power.baseChanceOfApplication)
                        {
                            AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                            agentEffects.agent = affectedAgent;
                            agentEffects.attacker = affectorAgent;
                            agentEffects.isOnFire = true;
                            // Example: effectDuration 5 and effectMagnitude 4 give 20 damage,
                            // dealt once when the burn ends.
                            agentEffects.fireDurationInSeconds = power.effectDuration;
                            agentEffects.fireEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                            agentEffects.fireStartTime = MissionTime.Now;
                            agentEffects.fireDPS = power.effectMagnitude;
                            AffectedAgentsClass.affectedAgents.Add(agentEffects);

                        }
                        // Each nearby enemy other than the struck target gets its own silent burn
                        // on a successful roll, again regardless of the struck target's roll.
                        if(power.effectRadius > 0)
                        {
                            var Agents = Mission.Current.GetNearbyEnemyAgents(affectedAgent.Position.AsVec2, power.effectRadius, affectorAgent.Team);
                            foreach (Agent nearbyAgent in Agents)
                            {
                                if (nearbyAgent == affectedAgent) continue;
                                var randomNumber2 = _random.NextFloat();
                                if (randomNumber2 < power.baseChanceOfApplication)
                                {
                                    AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                                    agentEffects.agent = nearbyAgent;
                                    agentEffects.attacker = affectorAgent;
                                    agentEffects.isOnFire = true;
                                    agentEffects.fireDurationInSeconds = power.effectDuration;
                                    agentEffects.fireStartTime = MissionTime.Now;
                                    agentEffects.fireEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                                    agentEffects.fireDPS = power.effectMagnitude;
                                    AffectedAgentsClass.affectedAgents.Add(agentEffects);
                                }
                            }
                        }
                    }
                    // Charm moves the target to the attacker's team for the duration. The tick
                    // enforces the new team on every tick and restores the old one at the end.
                    if (power.power == "Charm")
                    {
                        var randomNumber = _random.NextFloat();
                        if(randomNumber < power.baseChanceOfApplication)
                        {
                            string message = "Charmed for " + power.effectDuration.ToString() + " Seconds!";
                            // For every power that reports, green text marks success and red text
                            // marks resistance.
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                            AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                            agentEffects.agent = affectedAgent;
                            agentEffects.attacker = affectorAgent;
                            agentEffects.isCharmed = true;      
                            agentEffects.charmEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                            // The team read here, at hit time, is the one the tick restores.
                            agentEffects.charmedOriginalTeam = affectedAgent.Team;
                            // The new team is the attacker's team at hit time. Later team changes
                            // of the attacker don't affect the stored value.
                            agentEffects.charmedNewTeam = affectorAgent.Team;
                            AffectedAgentsClass.affectedAgents.Add(agentEffects);
                        }
                        else
                        {
                            string message = "Target Resists Charm!";
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                        }
                        if(power.effectRadius > 0)
                        {
                            var Agents = Mission.Current.GetNearbyEnemyAgents(affectedAgent.Position.AsVec2, power.effectRadius, affectorAgent.Team);
                            foreach (Agent nearbyAgent in Agents)
                            {
                                if (nearbyAgent == affectedAgent) continue;
                                var randomNumber2 = _random.NextFloat();
                                if (randomNumber2 < power.baseChanceOfApplication)
                                {
                                    string message = "Charmed for " + power.effectDuration.ToString() + " Seconds!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                                    AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                                    agentEffects.agent = nearbyAgent;
                                    agentEffects.attacker = affectorAgent;
                                    agentEffects.isCharmed = true;      
                                    agentEffects.charmEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                                    // Each nearby agent keeps its own original team, read from
                                    // that agent rather than from the struck target.
                                    agentEffects.charmedOriginalTeam = nearbyAgent.Team;
                            agentEffects.charmedNewTeam = affectorAgent.Team;
                                    AffectedAgentsClass.affectedAgents.Add(agentEffects);
                                }
                                else
                                {
                                    string message = "Target Resists Charm!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                                }
                            }
                        }
                    }
                    // effectMagnitude is a speed multiplier that the tick passes to
                    // SetMaximumSpeedLimit.
                    if(power.power == "Slow")
                    {
                        var randomNumber = _random.NextFloat();
                        if(randomNumber < power.baseChanceOfApplication)
                        {
                            // The {0:0%} format multiplies by 100 and rounds: 0.4 shows as "40%"
                            // and 0.333 as "33%".
                            string message = "Slowed to " + string.Format("{0:0%}", power.effectMagnitude) + " for " + power.effectDuration.ToString() + " Seconds!";
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                            AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                            agentEffects.agent = affectedAgent;
                            agentEffects.attacker = affectorAgent;
                            agentEffects.isSlowed = true;      
                            agentEffects.slowedToMultiplier = power.effectMagnitude;
                            agentEffects.slowedEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                            AffectedAgentsClass.affectedAgents.Add(agentEffects);
                        }
                        else
                        {
                            string message = "Target Resists Slow!";
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                        }
                        if(power.effectRadius > 0)
                        {
                            var Agents = Mission.Current.GetNearbyEnemyAgents(affectedAgent.Position.AsVec2, power.effectRadius, affectorAgent.Team);
                            foreach (Agent nearbyAgent in Agents)
                            {
                                if (nearbyAgent == affectedAgent) continue;
                                var randomNumber2 = _random.NextFloat();
                                if (randomNumber2 < power.baseChanceOfApplication)
                                {
                                    // The area message gives only the duration, not the multiplier
                                    // shown for the struck target.
                                    string message = "Slowed for " + power.effectDuration.ToString() + " Seconds!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                                    AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                                    agentEffects.agent = nearbyAgent;
                                    agentEffects.attacker = affectorAgent;
                                    agentEffects.isSlowed = true;      
                                    agentEffects.slowedToMultiplier = power.effectMagnitude;
                                    // Area slows use the same magnitude and duration as the struck
                                    // target's slow.
                                    agentEffects.slowedEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                                    AffectedAgentsClass.affectedAgents.Add(agentEffects);
                                }
                                else
                                {
                                    string message = "Target Resists Slow!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                                }
                            }
                        }
                    }
                    // Fear marks the agent as retreating. The tick orders a retreat on every tick
                    // until the end time, then stops the morale retreat.
                    if (power.power == "Fear")
                    {
                        var randomNumber = _random.NextFloat();
                        if(randomNumber < power.baseChanceOfApplication)
                        {
                            string message = "Afraid for " + power.effectDuration.ToString() + " Seconds!";
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                            AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                            agentEffects.agent = affectedAgent;
                            agentEffects.attacker = affectorAgent;
                            agentEffects.isRetreating = true;      
                            // Only the flag and end time are recorded; fear reads no magnitude.
                            agentEffects.retreatingEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                            AffectedAgentsClass.affectedAgents.Add(agentEffects);
                        }
                        else
                        {
                            string message = "Target Resists Fear!";
                            InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                        }
                        if(power.effectRadius > 0)
                        {
                            var Agents = Mission.Current.GetNearbyEnemyAgents(affectedAgent.Position.AsVec2, power.effectRadius, affectorAgent.Team);
                            foreach (Agent nearbyAgent in Agents)
                            {
                                if (nearbyAgent == affectedAgent) continue;
                                var randomNumber2 = _random.NextFloat();
                                if (randomNumber2 < power.baseChanceOfApplication)
                                {
                                    string message = "Afraid for " + power.effectDuration.ToString() + " Seconds!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));

                                    AgentEffectsMagnitudesAndDurations agentEffects = new AgentEffectsMagnitudesAndDurations();
                                    agentEffects.agent = nearbyAgent;
                                    agentEffects.attacker = affectorAgent;
                                    agentEffects.isRetreating = true;      
                                    agentEffects.retreatingEndTime = MissionTime.SecondsFromNow(power.effectDuration);
                                    AffectedAgentsClass.affectedAgents.Add(agentEffects);
                                }
                                else
                                {
                                    string message = "Target Resists Fear!";
                                    InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(1f, 0f, 0f)));
                                }
                            }
                        }
                    }
                }
            }
        }       
    }
}
