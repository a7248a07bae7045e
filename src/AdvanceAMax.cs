using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace ArcaneMagic
{
	public class ParticleEffects
	{
		public class BuffParticleData
		{
			public bool shouldPlay;
			public MissionTimer playingTimer;
			public GameEntity parentEntity;
			public Light light;
			public ParticleSystem[] particles;
		}
		/// <summary>
		/// Gives back null in particleData and changes nothing if the agent is inactive or has no
		/// health, has no visuals or equipment, or wields nothing in either hand, so callers must
		/// check it before use.
		/// </summary>
		public static void CreateBuffParticleEffect(Agent agent, out BuffParticleData particleData, string particleEffectName, List<int> particleBoneIndexes)
		{
			particleData = null;
			if (!agent.IsActive() || agent.Health <= 0)
			{
				return;
			}
			MBAgentVisuals agentVisuals = agent.AgentVisuals;
			if (agentVisuals == null)
			{
				return;
			}
			EquipmentIndex wieldedItemIndex = EquipmentIndex.None;
			GameEntity parentEntity = null;
			if (agent.Equipment == null)
			{
				return;
			}
			// The main-hand item is preferred, and the off-hand item is used only when the main
			// hand is empty.
			wieldedItemIndex = agent.GetWieldedItemIndex(Agent.HandIndex.MainHand);
			if (wieldedItemIndex == EquipmentIndex.None)
			{
				wieldedItemIndex = agent.GetWieldedItemIndex(Agent.HandIndex.OffHand);
			}
			if (wieldedItemIndex == EquipmentIndex.None)
			{
				return;
			}
			parentEntity = agent.GetWeaponEntityFromEquipmentSlot(wieldedItemIndex);
			particleData = new BuffParticleData();
			particleData.shouldPlay = true;
			// The timer is created with a duration of 1, and shouldPlay starts true.
			particleData.playingTimer = new MissionTimer(1);
			Skeleton skeleton = agentVisuals.GetSkeleton();
			if (particleEffectName != null)
			{
				// Slots line up with particleBoneIndexes, and a slot stays null when creation for
				// that bone fails.
				particleData.particles = new ParticleSystem[particleBoneIndexes.Count];
				for (byte b = 0; b < particleBoneIndexes.Count; b++)
				{
					MatrixFrame particleFrame = new MatrixFrame(Mat3.Identity, new Vec3(0f, 0f, 0f, -1f));
					// Each system is created on the weapon entity with an identity frame, then
					// also added to the skeleton bone at the same position in particleBoneIndexes.
					ParticleSystem particleSystem = ParticleSystem.CreateParticleSystemAttachedToEntity(particleEffectName, parentEntity, ref particleFrame);
					if (particleSystem != null)
					{
						skeleton.AddComponentToBone(particleBoneIndexes[b], particleSystem);
						particleData.particles[b] = particleSystem;
					}
				}
			}
			// The wielded item is dropped, and if its entity then carries a SpawnedItemEntity
			// script, the agent picks that entity up again with no target slot.
			agent.DropItem(wieldedItemIndex, WeaponClass.Undefined);
			SpawnedItemEntity spawnedItemEntity = parentEntity.GetFirstScriptOfType<SpawnedItemEntity>();
			if (spawnedItemEntity != null)
			{
				bool removeItem;
				agent.OnItemPickup(spawnedItemEntity, EquipmentIndex.None, out removeItem);
			}
			particleData.parentEntity = parentEntity;
			// The light has radius 1.5 and intensity 125, casts no shadows and is attached to
			// skeleton bone 0.
			Light pointLight = Light.CreatePointLight(1.5f);
			pointLight.ShadowEnabled = false;
			pointLight.Intensity = 125;
			pointLight.LightColor = Color.White.ToVec3();
			pointLight.SetVisibility(true);
			skeleton.AddComponentToBone(0, pointLight);
			particleData.light = pointLight;
		}
		/// <summary>
		/// Detaches particles from the weapon entity first, even when the agent has no visuals,
		/// then detaches the light and the particles from the skeleton if it exists; the fields of
		/// particleData are left as they were.
		/// </summary>
		public static void RemoveBuffParticleEffect(Agent agent, BuffParticleData particleData)
		{
			if (particleData.parentEntity != null && particleData.particles != null)
			{
				ParticleSystem[] particles = particleData.particles;
				for (int i = 0; i < particles.Length; i++)
					particleData.parentEntity.RemoveComponent(particles[i]);
			}
			MBAgentVisuals agentVisuals = agent.AgentVisuals;
			if (agentVisuals == null)
			{
				return;
			}
			Skeleton skeleton = agentVisuals.GetSkeleton();
			if (skeleton != null && particleData.light != null)
			{
				skeleton.RemoveComponent(particleData.light);
			}
			if (skeleton != null && particleData.particles != null)
			{
				ParticleSystem[] particles = particleData.particles;
				for (int i = 0; i < particles.Length; i++)
					skeleton.RemoveComponent(particles[i]);
			}
		}
    }

	public static class XmlProcessing
    {

		/// <summary>
		/// Reads ModuleData/&lt;fileName&gt;.xml under the module folder and turns each child of
		/// the strings element into a PowerSettings added to the set under its id, so entries
		/// sharing an id collect in one set; a missing element or attribute or a bad number stops
		/// reading and logs to the console, and entries read before the failure stay in dict.
		/// </summary>
		public static void ReadArcaneMagicItemSettingsFile(string fileName, ref Dictionary<string, HashSet<PowerSettings>> dict)
		{
			string moduleData = System.IO.Path.Combine(new string[]
			{
				BasePath.Name,
				"Modules",
				ArcaneMagicSubModule.ModNamePath,
				"ModuleData",
				fileName + ".xml"
			});

			try
			{
				XElement root = XDocument.Load(moduleData).Root;
				XElement part = root.Element("strings");
				foreach (XElement xelement in part.Elements())
				{
					var item = new PowerSettings();
					var id = xelement.Attribute("id").Value;
					item.id = id;
					item.power = xelement.Attribute("power").Value;
					// Invariant culture makes "0.5" parse the same under any system locale.
					item.effectMagnitude = float.Parse(xelement.Attribute("effectMagnitude").Value, CultureInfo.InvariantCulture);
					item.effectDuration = float.Parse(xelement.Attribute("effectDuration").Value, CultureInfo.InvariantCulture);
					item.effectRadius = float.Parse(xelement.Attribute("effectRadius").Value, CultureInfo.InvariantCulture);
					item.baseChanceOfApplication = float.Parse(xelement.Attribute("baseChanceOfApplication").Value, CultureInfo.InvariantCulture);

					// The set for an id is created the first time that id appears.
					if (!dict.ContainsKey(id))
					{
						dict[id] = new HashSet<PowerSettings>();
					}
					dict[id].Add(item);
				}
			}
			catch (Exception e)
			{
				ExceptionHandlingAndLogging.DisplayInGameConsole($"Failed to load xml", e);
				return;
			}
		}
    }

}
