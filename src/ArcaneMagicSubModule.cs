/*
 * Registers the mod with the game and drives every queued effect. Each mission gets a fresh
 * ArcaneMagicMissionLogic, which fills AffectedAgentsClass.affectedAgents on hits.
 * OnApplicationTick walks that list on every application tick and keeps each active effect in
 * force. Once an effect's end time passes, the tick undoes it, removes its particles and drops the
 * record. With no running game, mission or scene, the list is cleared instead. Failures in loading
 * and setup are shown in game and dumped to Exception.txt.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.DotNet;
using TaleWorlds.CampaignSystem;

namespace ArcaneMagic
{
	public class ArcaneMagicSubModule : MBSubModuleBase
	{
		/// <summary>
		/// ModName is put in front of every message and used in the text variable name. ModNamePath
		/// is the folder under Modules that Dump writes into.
		/// </summary>
		public static string ModName => "ArcaneMagic";		
		public static string ModNamePath => "ArcaneMagic";
		public static string Version => "1.0.0";
        /// <summary>
        /// Created once on load. Its constructor also stores it in MyApplicationInterface.instance.
        /// </summary>
        private MyApplicationInterface _interface;        

        protected override void OnSubModuleLoad()
        {
            try
            {
                if (_interface == null)
                {
                    _interface = new MyApplicationInterface();
                }
            }

            catch (Exception ex)
            {
                ExceptionHandlingAndLogging.DisplayInGameConsole("Failed at OnSubModuleLoad()!", ex);
            }
        }

        public class MyApplicationInterface
        {
            /// <summary>
            /// Holds the most recently constructed instance; among the code here, only
            /// OnSubModuleLoad constructs one.
            /// </summary>
            public static MyApplicationInterface instance;

            public MyApplicationInterface()
            {
                instance = this;
            }
        }

        /// <summary>
        /// Because each mission gets a new mission logic, its settings-loaded flag starts false and
        /// the item settings are read again in each mission.
        /// </summary>
        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            try
            {
                AddMissionBehaviors(mission);
            }
       
            catch (Exception ex)
            {
                ExceptionHandlingAndLogging.DisplayInGameConsole("Failed to initialize on mission start!", ex);
            }
        }

        private void AddMissionBehaviors(Mission mission)
        {
            mission.AddMissionBehaviour(new ArcaneMagicMissionLogic());
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            try
            {
                // This call comes before the campaign check, so it runs for every game type.
                OnCampaignStart(game, gameStarterObject);
                if (game.GameType is TaleWorlds.CampaignSystem.Campaign)
                {
                    AddCampaignBehaviors(gameStarterObject as TaleWorlds.CampaignSystem.CampaignGameStarter);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandlingAndLogging.DisplayInGameConsole("Failed to load on campaign start!", ex);
            }
        }
        private void AddCampaignBehaviors(TaleWorlds.CampaignSystem.CampaignGameStarter starter)
        {
        }


        protected override void OnApplicationTick(float dt)
        {
            // Bails out when there is no game, the game state is ordered after Running, or there
            // is no mission or scene. Clearing the list first means stale records are dropped
            // rather than applied later.
            if(Game.Current == null || Game.Current.CurrentState > Game.State.Running || Mission.Current == null || Mission.Current.Scene == null)
            {
                //Remove if no game or mission
                AffectedAgentsClass.affectedAgents.Clear();
                return;
            }
            // This list is rebuilt on each tick and given to every CreateBuffParticleEffect call
            // as its bone index list.
            List<int> particleBoneIndexes = new List<int>{1, 3, 5, 7, 11, 12, 13, 19, 26};
            // The loop walks from the end, so a Remove only shifts entries at higher indexes,
            // which this pass has already visited. A record removed mid-pass is still held in
            // affectedAgent, so the remaining flag checks still read it.
            for(int i = AffectedAgentsClass.affectedAgents.Count - 1; i >= 0; i--)
            {
                var affectedAgent = AffectedAgentsClass.affectedAgents[i];
                //Check if affectedAgent is charmed
                if (affectedAgent.isCharmed == true)
                {
                    // An effect is active strictly before its end time. On the first tick at or
                    // after that time, the effect ends.
                    if (MissionTime.Now < affectedAgent.charmEndTime)
                    {
                        // Particles are created on the first active tick and kept in the record.
                        // Later ticks skip creating them, and the ending branch can remove them.
                        if(affectedAgent.charmedBuffParticleData == null)
                        {
                            ParticleEffects.BuffParticleData charmedBuffParticleData;
                            ParticleEffects.CreateBuffParticleEffect(affectedAgent.agent, out charmedBuffParticleData, "psys_bug_fly_1",  particleBoneIndexes);
                            affectedAgent.charmedBuffParticleData = charmedBuffParticleData;
                        }
                        // The team is set on every active tick, not once, so the charm team is put
                        // back whenever something else changes it before the charm ends.
                        affectedAgent.agent.SetTeam(affectedAgent.charmedNewTeam, true);
                    }
                    else //Charming is over
                    {
                        affectedAgent.isCharmed = false;
                        // Restores the team captured when the charm was applied.
                        affectedAgent.agent.SetTeam(affectedAgent.charmedOriginalTeam, true);
                        AffectedAgentsClass.affectedAgents.Remove(affectedAgent);
                        if(affectedAgent.charmedBuffParticleData != null)
                        {
                            ParticleEffects.RemoveBuffParticleEffect(affectedAgent.agent, affectedAgent.charmedBuffParticleData);
                        }
                    }
                }                    
                //Check if affectedAgent is on fire
                if (affectedAgent.isOnFire == true)
                {
                    if (MissionTime.Now < affectedAgent.fireEndTime)
                    {
                        if(affectedAgent.fireBuffParticleData == null)
                        {
                            ParticleEffects.BuffParticleData fireBuffParticleData;
                            ParticleEffects.CreateBuffParticleEffect(affectedAgent.agent, out fireBuffParticleData, "psys_campfire", particleBoneIndexes);
                            affectedAgent.fireBuffParticleData = fireBuffParticleData;
                        }
                    }
                    else //Fire has ended
                    {
                        // Fire damage is dealt all at once when the burn ends. For example, 5
                        // seconds at 4 per second removes 20 health at that moment and nothing
                        // before.
                        float damage = affectedAgent.fireDurationInSeconds * affectedAgent.fireDPS;
                        affectedAgent.agent.Health = affectedAgent.agent.Health - damage;
                        // Die is called once health is zero or below.
                        if (affectedAgent.agent.Health <= 0)
                        {
                            // The attacker stored in the record is not passed to Die; Die gets a
                            // new empty Blow and KillInfo.Invalid.
                            affectedAgent.agent.Die(new Blow(), Agent.KillInfo.Invalid);
                        }
                        string message = "Fire Damage = " + damage.ToString();
                        InformationManager.DisplayMessage(new InformationMessage(message, new TaleWorlds.Library.Color(0f, 1f, 0f)));
                        affectedAgent.isOnFire = false;
                        AffectedAgentsClass.affectedAgents.Remove(affectedAgent);
                        if(affectedAgent.fireBuffParticleData != null)
                        {
                            ParticleEffects.RemoveBuffParticleEffect(affectedAgent.agent, affectedAgent.fireBuffParticleData);
                        }
                    }
                }
                //Check if affectedAgent is webbed
                if (affectedAgent.isWebbed == true)
                {
                    if (MissionTime.Now < affectedAgent.webbedEndTime)
                    {
                        if(affectedAgent.webbedBuffParticleData == null)
                        {
                            ParticleEffects.BuffParticleData webbedBuffParticleData;
                            ParticleEffects.CreateBuffParticleEffect(affectedAgent.agent, out webbedBuffParticleData, "psys_game_missile_trail", particleBoneIndexes);
                            affectedAgent.webbedBuffParticleData = webbedBuffParticleData;
                        }
                        // A speed cap of 0.00001 is set on every active tick, keeping the agent
                        // almost still.
                        affectedAgent.agent.SetMaximumSpeedLimit(0.00001f, false);
                    }
                    else //Webbing has ended
                    {
                        affectedAgent.isWebbed = false;
                        // Web and slow both end with SetMaximumSpeedLimit(-1f). An agent holding
                        // both kinds of record gets this call as soon as either one ends.
                        affectedAgent.agent.SetMaximumSpeedLimit(-1f, false);
                        AffectedAgentsClass.affectedAgents.Remove(affectedAgent);
                        if(affectedAgent.webbedBuffParticleData != null)
                        {
                            ParticleEffects.RemoveBuffParticleEffect(affectedAgent.agent, affectedAgent.webbedBuffParticleData);
                        }
                    }
                }
                //Check if affectedAgent is slowed
                if (affectedAgent.isSlowed == true)
                {
                    if (MissionTime.Now < affectedAgent.slowedEndTime)
                    {
                        if(affectedAgent.slowedBuffParticleData == null)
                        {
                            ParticleEffects.BuffParticleData slowedBuffParticleData;
                            ParticleEffects.CreateBuffParticleEffect(affectedAgent.agent, out slowedBuffParticleData, "psys_game_missile_trail", particleBoneIndexes);
                            affectedAgent.slowedBuffParticleData = slowedBuffParticleData;
                        }
                        // When one agent has several speed records, the backward walk means the
                        // earliest-added record's limit is the last one set on each tick.
                        affectedAgent.agent.SetMaximumSpeedLimit(affectedAgent.slowedToMultiplier, false);
                    }
                    else //Slow has ended
                    {
                        affectedAgent.isSlowed = false;
                        affectedAgent.agent.SetMaximumSpeedLimit(-1f, false);
                        AffectedAgentsClass.affectedAgents.Remove(affectedAgent);
                        if(affectedAgent.slowedBuffParticleData != null)
                        {
                            ParticleEffects.RemoveBuffParticleEffect(affectedAgent.agent, affectedAgent.slowedBuffParticleData);
                        }
                    }
                }
                //Check if affectedAgent is retreating
                if (affectedAgent.isRetreating == true)
                {
                    if (MissionTime.Now < affectedAgent.retreatingEndTime)
                    {
                        // A retreat is ordered on every active tick; the particles are created
                        // after the first order.
                        affectedAgent.agent.Retreat();
                        if(affectedAgent.fearBuffParticleData == null)
                        {
                            ParticleEffects.BuffParticleData fearBuffParticleData;
                            ParticleEffects.CreateBuffParticleEffect(affectedAgent.agent, out fearBuffParticleData, "psys_game_water_splash_2", particleBoneIndexes);
                            affectedAgent.fearBuffParticleData = fearBuffParticleData;
                        }
                    }
                    else //Retreating has ended
                    {
                        // When fear ends, the morale retreat is stopped before the record is
                        // removed.
                        affectedAgent.agent.StopRetreatingMoraleComponent();
                        affectedAgent.isRetreating = false;
                        AffectedAgentsClass.affectedAgents.Remove(affectedAgent);
                        if(affectedAgent.fearBuffParticleData != null)
                        {
                            ParticleEffects.RemoveBuffParticleEffect(affectedAgent.agent, affectedAgent.fearBuffParticleData);
                        }
                    }
                }  
            }     
        }        
    }
}
