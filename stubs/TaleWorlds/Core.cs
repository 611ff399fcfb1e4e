// Stand-in for the game's API (TaleWorlds.Core, Localization, ObjectSystem, InputSystem): only the
// members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;

        /// <summary>
        /// The attributes argument is ignored in this stub, unlike the game's TextObject, which
        /// uses it to fill the text's variables.
        /// </summary>
        public TextObject(string value, Dictionary<string, object> attributes = null)
        {
            _value = value ?? "";
        }

        /// <summary>
        /// Returns the stored string exactly as given. It does no localization or variable filling,
        /// unlike the game's TextObject.
        /// </summary>
        public override string ToString() => _value;
    }
}

namespace TaleWorlds.ObjectSystem
{
    public struct MBGUID : IEquatable<MBGUID>
    {
        public uint InternalValue { get; }

        public MBGUID(uint internalValue)
        {
            InternalValue = internalValue;
        }

        public bool Equals(MBGUID other) => InternalValue == other.InternalValue;
        public override bool Equals(object obj) => obj is MBGUID other && Equals(other);
        public override int GetHashCode() => (int)InternalValue;
        public static bool operator ==(MBGUID a, MBGUID b) => a.InternalValue == b.InternalValue;
        public static bool operator !=(MBGUID a, MBGUID b) => a.InternalValue != b.InternalValue;
        public override string ToString() => InternalValue.ToString();
    }

    public abstract class MBObjectBase
    {
        public string StringId { get; internal set; }
        public MBGUID Id { get; internal set; }
    }

    /// <summary>Holds every game object; ids are handed out in registration (load) order.</summary>
    public class MBObjectManager
    {
        private readonly List<MBObjectBase> _objects = new List<MBObjectBase>();
        private uint _nextId = 1;

        public static MBObjectManager Instance { get; internal set; }

        public T GetObject<T>(string objectName) where T : MBObjectBase
        {
            return _objects.OfType<T>().FirstOrDefault(o => o.StringId == objectName);
        }

        public IList<T> GetObjectTypeList<T>() where T : MBObjectBase
        {
            return _objects.OfType<T>().ToList();
        }

        internal T Register<T>(T obj, string stringId) where T : MBObjectBase
        {
            obj.StringId = stringId;
            obj.Id = new MBGUID(_nextId++);
            _objects.Add(obj);
            return obj;
        }

        internal void Unregister(MBObjectBase obj) => _objects.Remove(obj);
    }
}

namespace TaleWorlds.InputSystem
{
    /// <summary>
    /// Members here take sequential values from zero. The game's InputKey members carry fixed
    /// key-code values, so casting a key to int gives other numbers here than in the game.
    /// </summary>
    public enum InputKey
    {
        D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        B, G, H, I, J, K, L, M, N, O, P, Q, T, U, Y,
        F5, F6, F7, F8, F9, F10, F11, F12,
        Minus, Equals, BackSpace, OpenBraces, CloseBraces, BackSlash, Apostrophe, Period,
        LeftShift, RightShift, LeftControl, RightControl
    }

    /// <summary>Keys count as pressed for the one frame after the host set them.</summary>
    public static class Input
    {
        private static readonly HashSet<InputKey> Pressed = new HashSet<InputKey>();
        private static readonly HashSet<InputKey> Down = new HashSet<InputKey>();

        public static bool IsKeyPressed(InputKey key) => Pressed.Contains(key);

        public static bool IsKeyDown(InputKey key) => Down.Contains(key) || Pressed.Contains(key);

        internal static void Press(InputKey key, IEnumerable<InputKey> held)
        {
            Pressed.Add(key);
            foreach (var k in held) Down.Add(k);
        }

        internal static void EndFrame()
        {
            Pressed.Clear();
            Down.Clear();
        }
    }
}

namespace TaleWorlds.Core
{
    public enum TerrainType
    {
        Water,
        Plain,
        Steppe,
        Forest,
        Hills,
        RuralArea,
        Dune,
        Mountain,
        Bridge,
        River,
        Lake,
        Coast,
        Beach,
        Swamp,
        Canyon,
        Snow,
        Desert,
        Road,
        Fording,
        ShallowRiver
    }

    public enum FormationClass
    {
        Infantry,
        Ranged,
        Cavalry,
        HorseArcher
    }

    public class AtmosphereState
    {
    }

    public enum Occupation
    {
        NotAssigned,
        Soldier,
        Lord,
        Bandit,
        Wanderer
    }

    /// <summary>
    /// This stub has only the two sides. The game's BattleSideEnum also has the None and NumSides
    /// members.
    /// </summary>
    public enum BattleSideEnum
    {
        Defender = 0,
        Attacker = 1
    }

    public interface IGameStarter
    {
    }

    public interface IBattleCombatant
    {
    }

    public interface IBattleObserver
    {
        void TroopNumberChanged(BattleSideEnum side, IBattleCombatant battleCombatant, BasicCharacterObject character,
            int number, int numberKilled, int numberWounded, int numberRouted, int killCount, int numberReadyToUpgrade);
        void TroopSideChanged(BattleSideEnum prevSide, BattleSideEnum newSide, IBattleCombatant battleCombatant, BasicCharacterObject character);
        void HeroSkillIncreased(BattleSideEnum side, IBattleCombatant battleCombatant, BasicCharacterObject heroCharacter, SkillObject skill);
        void BattleResultsReady();
    }

    public class SkillObject : MBObjectBase
    {
        public TextObject Name { get; internal set; }
    }

    public class BasicCharacterObject : MBObjectBase
    {
        public TextObject Name { get; internal set; }
    }

    public class ItemCategory : MBObjectBase
    {
        /// <summary>Base price of one unit of this category.</summary>
        internal int BaseValue;
    }

    public class ItemModifier : MBObjectBase
    {
    }

    public class ItemObject : MBObjectBase
    {
        public ItemCategory ItemCategory { get; internal set; }
        public int Value { get; internal set; }
    }

    public struct EquipmentElement
    {
        public ItemObject Item { get; }
        public ItemModifier ItemModifier { get; }

        public EquipmentElement(ItemObject item, ItemModifier itemModifier = null)
        {
            Item = item;
            ItemModifier = itemModifier;
        }
    }

    /// <summary>A banner is kept as its code: dot-separated numbers.</summary>
    public class Banner
    {
        private readonly string _code;

        public Banner(string bannerCode)
        {
            if (string.IsNullOrEmpty(bannerCode) || !bannerCode.Split('.').All(p => int.TryParse(p, out _)))
                throw new ArgumentException("Invalid banner code: " + bannerCode);
            _code = bannerCode;
        }

        public static Banner CreateRandomClanBanner(int seed = -1)
        {
            var random = seed < 0 ? new Random() : new Random(seed);
            return new Banner(string.Join(".", Enumerable.Range(0, 10).Select(_ => random.Next(0, 200))));
        }

        public string Serialize() => _code;
    }

    public struct StaticBodyProperties
    {
        internal ulong KeyPart1;
        internal ulong KeyPart2;

        public override string ToString() => $"{KeyPart1:X16}{KeyPart2:X16}";
    }

    /// <summary>Body properties written as "age;weight;build;key" where key is 32 hex digits.</summary>
    public struct BodyProperties
    {
        internal float Age;
        internal float Weight;
        internal float Build;
        public StaticBodyProperties StaticProperties;

        public static bool FromString(string keyValue, out BodyProperties bodyProperties)
        {
            bodyProperties = default;
            var parts = keyValue?.Split(';');
            if (parts == null || parts.Length != 4 || parts[3].Length != 32) return false;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out bodyProperties.Age)
                || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out bodyProperties.Weight)
                || !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out bodyProperties.Build)
                || !ulong.TryParse(parts[3].Substring(0, 16), System.Globalization.NumberStyles.HexNumber, inv, out bodyProperties.StaticProperties.KeyPart1)
                || !ulong.TryParse(parts[3].Substring(16), System.Globalization.NumberStyles.HexNumber, inv, out bodyProperties.StaticProperties.KeyPart2))
                return false;
            return true;
        }

        public override string ToString()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return string.Format(inv, "{0};{1};{2};{3}", Age, Weight, Build, StaticProperties);
        }
    }

    public static class MBRandom
    {
        private static readonly Random Random = new Random();

        public static int RandomInt(int maxValue) => Random.Next(maxValue);
        public static int RandomInt(int minValue, int maxValue) => Random.Next(minValue, maxValue);
        internal static float RandomFloat => (float)Random.NextDouble();
    }

    /// <summary>A state of the game; the active one is ticked every frame.</summary>
    public abstract class GameState
    {
        internal virtual void OnActivate() { }
        internal virtual void OnTick(float dt) { }
    }

    public class GameStateManager
    {
        private readonly List<GameState> _states = new List<GameState>();

        public static GameStateManager Current { get; internal set; }

        public GameState ActiveState => _states.Count > 0 ? _states[_states.Count - 1] : null;

        public T CreateState<T>() where T : GameState, new() => new T();

        public void CleanAndPushState(GameState gameState)
        {
            _states.Clear();
            PushState(gameState);
        }

        internal void PushState(GameState gameState)
        {
            _states.Add(gameState);
            Library.Debug.Print($"[Game] State: {gameState.GetType().Name}");
            gameState.OnActivate();
        }
    }

    public class Game
    {
        public static Game Current { get; internal set; }

        public GameStateManager GameStateManager { get; internal set; }
    }
}

namespace TaleWorlds.Core.ImageIdentifiers
{
    // The game's image identifiers are drawn by its renderer; the mod only imports the namespace.
    internal static class ImageIdentifierNamespace
    {
    }
}
