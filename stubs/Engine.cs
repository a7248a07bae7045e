// Stand-in for the game's API: the part of TaleWorlds.DotNet and TaleWorlds.Engine that ArcaneMagic
// calls. Nothing is rendered; each object keeps the components attached to it.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.DotNet;
using TaleWorlds.Library;

namespace TaleWorlds.DotNet
{
    /// <summary>Base of the engine's objects, holding the components attached to the object.</summary>
    public abstract class NativeObject
    {
        private readonly List<NativeObject> _components = new List<NativeObject>();

        public IReadOnlyList<NativeObject> Components => _components;

        internal void AddComponent(NativeObject component) => _components.Add(component);

        /// <summary>Removing a null or absent component does nothing.</summary>
        public void RemoveComponent(NativeObject component) => _components.Remove(component);
    }
}

namespace TaleWorlds.Engine
{
    public class Scene : NativeObject
    {
    }

    public class GameEntity : NativeObject
    {
        public T GetFirstScriptOfType<T>() where T : NativeObject => Components.OfType<T>().FirstOrDefault();
    }

    public class Skeleton : NativeObject
    {
        public void AddComponentToBone(int boneIndex, NativeObject component) => AddComponent(component);
    }

    public class ParticleSystem : NativeObject
    {
        public string Name { get; }

        private ParticleSystem(string name)
        {
            Name = name;
        }

        public static ParticleSystem CreateParticleSystemAttachedToEntity(string systemName, GameEntity parentEntity, ref MatrixFrame boneLocalFrame)
        {
            ParticleSystem particleSystem = new ParticleSystem(systemName);
            parentEntity.AddComponent(particleSystem);
            return particleSystem;
        }
    }

    public class Light : NativeObject
    {
        public float Radius { get; }
        public bool ShadowEnabled { get; set; }
        public float Intensity { get; set; }
        public Vec3 LightColor { get; set; }
        public bool IsVisible { get; private set; }

        private Light(float radius)
        {
            Radius = radius;
        }

        public static Light CreatePointLight(float lightRadius) => new Light(lightRadius);

        public void SetVisibility(bool value) => IsVisible = value;
    }
}
