// Stand-in for the game's API: the part of TaleWorlds.MountAndBlade that ArcaneMagic calls. GameHost
// drives it as the game does.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }

        protected virtual void OnCampaignStart(Game game, object starterObject)
        {
        }

        protected internal virtual void OnApplicationTick(float dt)
        {
        }

        public virtual void OnMissionBehaviourInitialize(Mission mission)
        {
        }
    }

    public abstract class MissionBehaviour
    {
        public virtual void OnMissionTick(float dt)
        {
        }

        public virtual void OnAgentHit(Agent affectedAgent, Agent affectorAgent, int damage, int weaponKind, int currentWeaponUsageIndex)
        {
        }
    }

    public abstract class MissionLogic : MissionBehaviour
    {
    }

    public class Mission
    {
        private readonly List<MissionBehaviour> _missionBehaviours = new List<MissionBehaviour>();
        private readonly List<Agent> _agents = new List<Agent>();

        public static Mission Current { get; internal set; }
        public Scene Scene { get; }
        public IReadOnlyList<MissionBehaviour> MissionBehaviours => _missionBehaviours;
        public IReadOnlyList<Agent> Agents => _agents;
        public Agent MainAgent { get; internal set; }
        /// <summary>The mission's clock, in seconds.</summary>
        public float CurrentTime { get; internal set; }

        internal Mission(Scene scene)
        {
            Scene = scene;
        }

        public void AddMissionBehaviour(MissionBehaviour missionBehaviour) => _missionBehaviours.Add(missionBehaviour);

        internal void AddAgent(Agent agent) => _agents.Add(agent);

        /// <summary>The active agents within radius of center whose team is an enemy of team.</summary>
        public IEnumerable<Agent> GetNearbyEnemyAgents(Vec2 center, float radius, Team team) =>
            _agents.Where(agent => agent.IsActive() && team.IsEnemyOf(agent.Team) && agent.Position.AsVec2.Distance(center) <= radius).ToList();
    }

    public struct MissionTime
    {
        private readonly float _seconds;

        private MissionTime(float seconds)
        {
            _seconds = seconds;
        }

        public static MissionTime Now => new MissionTime(Mission.Current.CurrentTime);

        public static MissionTime SecondsFromNow(float seconds) => new MissionTime(Mission.Current.CurrentTime + seconds);

        public static bool operator <(MissionTime a, MissionTime b) => a._seconds < b._seconds;

        public static bool operator >(MissionTime a, MissionTime b) => a._seconds > b._seconds;
    }

    public class MissionTimer
    {
        public MissionTime EndTime { get; }

        public MissionTimer(float duration)
        {
            EndTime = MissionTime.SecondsFromNow(duration);
        }
    }

    public class Team
    {
        public string Name { get; }
        public int Side { get; }

        public Team(string name, int side)
        {
            Name = name;
            Side = side;
        }

        public bool IsEnemyOf(Team otherTeam) => otherTeam != null && otherTeam.Side != Side;
    }

    public class MBAgentVisuals
    {
        private readonly Skeleton _skeleton = new Skeleton();

        public Skeleton GetSkeleton() => _skeleton;
    }

    /// <summary>The weapon slots: each holds an item and the GameEntity that shows it.</summary>
    public class MissionEquipment
    {
        internal readonly ItemObject[] Items = new ItemObject[(int)EquipmentIndex.NumAllWeaponSlots];
        internal readonly GameEntity[] Entities = new GameEntity[(int)EquipmentIndex.NumAllWeaponSlots];
    }

    /// <summary>The script on a dropped weapon's entity, by which the weapon is picked up again.</summary>
    public class SpawnedItemEntity : NativeObject
    {
        public ItemObject Item { get; }
        public GameEntity GameEntity { get; }

        internal SpawnedItemEntity(ItemObject item, GameEntity gameEntity)
        {
            Item = item;
            GameEntity = gameEntity;
        }
    }

    public class Agent
    {
        public enum HandIndex { MainHand, OffHand }

        public enum KillInfo { Invalid = -1 }

        private readonly EquipmentIndex[] _wieldedItemIndexes = { EquipmentIndex.None, EquipmentIndex.None };
        private bool _isDead;

        public static Agent Main => Mission.Current?.MainAgent;

        public string Name { get; }
        public float Health { get; set; }
        public Vec3 Position { get; }
        public Team Team { get; private set; }
        /// <summary>-1 for none. A limit holds until it is set again.</summary>
        public float MaximumSpeedLimit { get; private set; } = -1f;
        public bool IsRetreating { get; private set; }
        public MBAgentVisuals AgentVisuals { get; } = new MBAgentVisuals();
        public MissionEquipment Equipment { get; } = new MissionEquipment();

        /// <summary>The weapons fill the slots in order, and the first is wielded in the main hand.</summary>
        internal Agent(string name, Team team, Vec3 position, float health, ItemObject[] weapons)
        {
            Name = name;
            Team = team;
            Position = position;
            Health = health;
            for (int i = 0; i < weapons.Length; i++)
                PutInSlot((EquipmentIndex)i, weapons[i], new GameEntity());
            if (weapons.Length > 0)
                WieldItem(EquipmentIndex.Weapon0);
        }

        /// <summary>Wields the item in the given slot in the main hand.</summary>
        public void WieldItem(EquipmentIndex slotIndex) => _wieldedItemIndexes[(int)HandIndex.MainHand] = slotIndex;

        public bool IsActive() => !_isDead;

        public void SetTeam(Team team, bool sync) => Team = team;

        /// <summary>
        /// This stub stores the value as given and ignores isMultiplier, unlike the game, where
        /// true makes the value a factor of the agent's normal speed.
        /// </summary>
        public void SetMaximumSpeedLimit(float maximumSpeedLimit, bool isMultiplier) => MaximumSpeedLimit = maximumSpeedLimit;

        public void Die(Blow blow, KillInfo overrideKillInfo) => _isDead = true;

        public void Retreat() => IsRetreating = true;

        public void StopRetreatingMoraleComponent() => IsRetreating = false;

        public EquipmentIndex GetWieldedItemIndex(HandIndex index) => _wieldedItemIndexes[(int)index];

        public GameEntity GetWeaponEntityFromEquipmentSlot(EquipmentIndex slotIndex) => Equipment.Entities[(int)slotIndex];

        /// <summary>Empties the slot; the weapon's entity stays in the world with a SpawnedItemEntity.</summary>
        public void DropItem(EquipmentIndex itemIndex, WeaponClass pickedUpWeaponClass)
        {
            GameEntity entity = Equipment.Entities[(int)itemIndex];
            entity.AddComponent(new SpawnedItemEntity(Equipment.Items[(int)itemIndex], entity));
            PutInSlot(itemIndex, null, null);
            for (int hand = 0; hand < _wieldedItemIndexes.Length; hand++)
                if (_wieldedItemIndexes[hand] == itemIndex)
                    _wieldedItemIndexes[hand] = EquipmentIndex.None;
        }

        /// <summary>Puts the item into the given slot (the first empty one for None) and wields it in the main hand.</summary>
        public void OnItemPickup(SpawnedItemEntity spawnedItemEntity, EquipmentIndex slotIndex, out bool removeItem)
        {
            if (slotIndex == EquipmentIndex.None)
                slotIndex = (EquipmentIndex)System.Array.IndexOf(Equipment.Items, null);
            spawnedItemEntity.GameEntity.RemoveComponent(spawnedItemEntity);
            PutInSlot(slotIndex, spawnedItemEntity.Item, spawnedItemEntity.GameEntity);
            WieldItem(slotIndex);
            removeItem = true;
        }

        private void PutInSlot(EquipmentIndex slotIndex, ItemObject item, GameEntity entity)
        {
            Equipment.Items[(int)slotIndex] = item;
            Equipment.Entities[(int)slotIndex] = entity;
        }
    }
}
