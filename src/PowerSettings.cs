/*
 * Holds one power entry from the item settings, which OnAgentHit reads to pick, roll and scale an
 * effect.
 */
namespace ArcaneMagic
{
    public class PowerSettings
    {
        public string id {get; set;}
        public string power {get; set;}
        public float effectMagnitude {get; set;}
        public float effectDuration {get; set;}
        public float effectRadius {get; set;}
        public float baseChanceOfApplication {get; set;}
    }
}
