// Stand-in for the game's API: the part of TaleWorlds.Core, ObjectSystem, CampaignSystem and
// Localization that ArcaneMagic calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        public string StringId { get; set; }
    }
}

namespace TaleWorlds.Core
{
    public class Game
    {
        public enum State { Running, Destroyed }

        public static Game Current { get; internal set; }
        public State CurrentState { get; internal set; }
        public GameType GameType { get; }

        internal Game(GameType gameType)
        {
            GameType = gameType;
        }
    }

    public class GameType
    {
    }

    public interface IGameStarter
    {
    }

    public class ItemObject : MBObjectBase
    {
        private static readonly List<ItemObject> _all = new List<ItemObject>();

        /// <summary>The items of the running game; a weapon kind is an item's place in it.</summary>
        public static IReadOnlyList<ItemObject> All => _all;

        public int WeaponKind { get; }

        /// <summary>Registers the item with the running game.</summary>
        public ItemObject(string stringId)
        {
            StringId = stringId;
            WeaponKind = _all.Count;
            _all.Add(this);
        }

        internal static void ClearAll() => _all.Clear();

        public static ItemObject GetItemFromWeaponKind(int weaponKind) => weaponKind >= 0 && weaponKind < _all.Count ? _all[weaponKind] : null;
    }

    public enum EquipmentIndex { None = -1, Weapon0, Weapon1, Weapon2, Weapon3, NumAllWeaponSlots }

    public enum WeaponClass { Undefined }

    public struct Blow
    {
    }

    public class InformationMessage
    {
        public string Information { get; }
        public Color Color { get; }

        public InformationMessage(string information) : this(information, Color.White)
        {
        }

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }
    }

    public static class InformationManager
    {
        /// <summary>Shows the message by writing it to the console.</summary>
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }
}

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : TaleWorlds.Core.GameType
    {
    }

    public class CampaignGameStarter : TaleWorlds.Core.IGameStarter
    {
    }
}

namespace TaleWorlds.Localization
{
    public static class MBTextManager
    {
        internal static readonly Dictionary<string, string> Variables = new Dictionary<string, string>();

        public static void SetTextVariable(string variableName, string content, bool sendClients) => Variables[variableName] = content;
    }

    public class TextObject
    {
        private readonly string _text;

        /// <summary>
        /// The attributes are ignored in this stub, unlike the game's TextObject, which keeps them
        /// as the text's variables.
        /// </summary>
        public TextObject(string text, Dictionary<string, object> attributes)
        {
            _text = text;
        }

        /// <summary>Drops a leading {=id} and fills each {NAME} from the text variables.</summary>
        public override string ToString()
        {
            string text = Regex.Replace(_text, @"^\{=[^}]*\}", "");
            return Regex.Replace(text, @"\{([^{}=]+)\}", m => MBTextManager.Variables.TryGetValue(m.Groups[1].Value, out string value) ? value : m.Value);
        }
    }
}
