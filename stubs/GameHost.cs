// Stand-in for the game's API: the game's own part, which loads modules and runs games and
// missions, so that a host program or a test can drive a module as the game does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public static class GameHost
    {
        private class GameStarter : IGameStarter
        {
        }

        private static readonly List<MBSubModuleBase> _subModules = new List<MBSubModuleBase>();

        /// <summary>Reads Modules/id/SubModule.xml under BasePath.Name, loads each sub-module's
        /// DLLName from bin/Win64_Shipping_Client, creates its SubModuleClassType and calls
        /// OnSubModuleLoad.</summary>
        public static void LoadModule(string id)
        {
            string moduleFolder = Path.Combine(BasePath.Name, "Modules", id);
            XElement module = XDocument.Load(Path.Combine(moduleFolder, "SubModule.xml")).Root;
            foreach (XElement subModuleElement in module.Element("SubModules").Elements("SubModule"))
            {
                string dllPath = Path.Combine(moduleFolder, "bin", "Win64_Shipping_Client", subModuleElement.Element("DLLName").Attribute("value").Value);
                Assembly assembly = Assembly.LoadFrom(dllPath);
                Type type = assembly.GetType(subModuleElement.Element("SubModuleClassType").Attribute("value").Value, true);
                MBSubModuleBase subModule = (MBSubModuleBase)Activator.CreateInstance(type);
                _subModules.Add(subModule);
                subModule.OnSubModuleLoad();
            }
        }

        /// <summary>Starts a game with its own items, and calls every sub-module's OnGameStart.</summary>
        public static Game StartGame(GameType gameType)
        {
            ItemObject.ClearAll();
            Game.Current = new Game(gameType) { CurrentState = Game.State.Running };
            IGameStarter starter = gameType is Campaign ? new CampaignGameStarter() : (IGameStarter)new GameStarter();
            foreach (MBSubModuleBase subModule in _subModules)
                subModule.OnGameStart(Game.Current, starter);
            return Game.Current;
        }

        /// <summary>Opens a mission on a new scene, and calls every sub-module's OnMissionBehaviourInitialize.</summary>
        public static Mission OpenMission()
        {
            Mission.Current = new Mission(new Scene());
            foreach (MBSubModuleBase subModule in _subModules)
                subModule.OnMissionBehaviourInitialize(Mission.Current);
            return Mission.Current;
        }

        /// <summary>Adds an agent to the mission; the weapons fill its slots and the first is wielded.</summary>
        public static Agent SpawnAgent(string name, Team team, float x, float y, bool isMain = false, float health = 100f, params ItemObject[] weapons)
        {
            Agent agent = new Agent(name, team, new Vec3(x, y, 0f, -1f), health, weapons);
            Mission.Current.AddAgent(agent);
            if (isMain)
                Mission.Current.MainAgent = agent;
            return agent;
        }

        /// <summary>Lands a hit with the attacker's wielded weapon, then calls every mission behaviour's OnAgentHit.</summary>
        public static void Hit(Agent affectorAgent, Agent affectedAgent, int damage)
        {
            affectedAgent.Health -= damage;
            EquipmentIndex wielded = affectorAgent.GetWieldedItemIndex(Agent.HandIndex.MainHand);
            int weaponKind = wielded == EquipmentIndex.None ? -1 : affectorAgent.Equipment.Items[(int)wielded].WeaponKind;
            foreach (MissionBehaviour missionBehaviour in Mission.Current.MissionBehaviours)
                missionBehaviour.OnAgentHit(affectedAgent, affectorAgent, damage, weaponKind, 0);
        }

        /// <summary>Advances the mission clock, then ticks every mission behaviour and every sub-module.</summary>
        public static void Tick(float dt)
        {
            if (Mission.Current != null)
            {
                Mission.Current.CurrentTime += dt;
                foreach (MissionBehaviour missionBehaviour in Mission.Current.MissionBehaviours)
                    missionBehaviour.OnMissionTick(dt);
            }
            foreach (MBSubModuleBase subModule in _subModules)
                subModule.OnApplicationTick(dt);
        }

        public static void EndMission() => Mission.Current = null;
    }
}
