// Stand-in for the game's API (TaleWorlds.MountAndBlade, SandBox, SandBox.View.Map): modules, the main
// menu, starting a game and the map screen; only the members the mod calls, plus what the stand-in
// game needs to load and run modules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SandBox;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }
        protected internal virtual void OnSubModuleUnloaded() { }
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
        protected internal virtual void OnApplicationTick(float dt) { }
        protected internal virtual void OnGameInitializationFinished(Game game) { }
    }

    public class InitialStateOption
    {
        private Action _action;

        internal InitialStateOption(string id, TextObject name, Action action)
        {
            Id = id;
            Name = name;
            _action = action;
        }

        public string Id { get; }
        public TextObject Name { get; private set; }

        internal void DoAction() => _action?.Invoke();
    }

    /// <summary>The main menu.</summary>
    public class InitialState : GameState
    {
    }

    public class Module
    {
        private readonly List<(string Id, string Name, Action Action)> _initialStateOptions = new List<(string, string, Action)>();

        public static Module CurrentModule { get; internal set; }

        internal readonly List<MBSubModuleBase> SubModules = new List<MBSubModuleBase>();
        internal bool ExitRequested;

        internal Module()
        {
            _initialStateOptions.Add(("SandBoxNewGame", "Single Player",
                () => MBGameManager.StartNewGame(new SandBoxGameManager(() => new Campaign(CampaignGameMode.Campaign)))));
            _initialStateOptions.Add(("CampaignResumeGame", "Load Game", ResumeLatestSave));
            // In this stub, Custom Battle, Options and Credits only print a line, whereas the game
            // opens those screens.
            _initialStateOptions.Add(("CustomBattle", "Custom Battle",
                () => InformationManager.DisplayMessage(new InformationMessage("Custom battles need the game's battle scenes.", Colors.Yellow))));
            _initialStateOptions.Add(("Options", "Options",
                () => InformationManager.DisplayMessage(new InformationMessage("No options to change.", Colors.White))));
            _initialStateOptions.Add(("Credits", "Credits",
                () => InformationManager.DisplayMessage(new InformationMessage("Stand-in game for the HeadlessCampaignServer module.", Colors.White))));
            _initialStateOptions.Add(("Exit", "Exit", () => ExitRequested = true));
        }

        /// <summary>The main menu's options, made anew for each showing.</summary>
        public IEnumerable<InitialStateOption> GetInitialStateOptions()
        {
            return _initialStateOptions.Select(o => new InitialStateOption(o.Id, new TextObject(o.Name), o.Action)).ToList();
        }

        private static void ResumeLatestSave()
        {
            var saves = MBSaveLoad.GetSaveFiles(null);
            if (saves.Length == 0)
            {
                InformationManager.DisplayMessage(new InformationMessage("No saved games.", Colors.Yellow));
                return;
            }
            var loadResult = MBSaveLoad.LoadSaveGameData(saves[0].Name);
            if (loadResult != null) MBGameManager.StartNewGame(new SandBoxGameManager(loadResult));
        }

        /// <summary>
        /// Creates the SubModule classes named in every Modules/*/SubModule.xml under the game root;
        /// a module's DLL is loaded by its name, else from its bin folder or the game root.
        /// </summary>
        internal void LoadSubModules()
        {
            var modulesPath = Path.Combine(BasePath.Name, "Modules");
            if (!Directory.Exists(modulesPath)) return;
            foreach (var xmlPath in Directory.GetFiles(modulesPath, "SubModule.xml", SearchOption.AllDirectories).OrderBy(p => p))
            {
                var moduleDir = Path.GetDirectoryName(xmlPath);
                foreach (var element in XDocument.Load(xmlPath).Descendants("SubModule"))
                {
                    string dllName = element.Element("DLLName")?.Attribute("value")?.Value;
                    string className = element.Element("SubModuleClassType")?.Attribute("value")?.Value;
                    if (dllName == null || className == null) continue;
                    var assembly = LoadAssembly(moduleDir, dllName);
                    var type = assembly.GetType(className, true);
                    SubModules.Add((MBSubModuleBase)Activator.CreateInstance(type));
                }
            }
        }

        private static Assembly LoadAssembly(string moduleDir, string dllName)
        {
            try
            {
                return Assembly.Load(Path.GetFileNameWithoutExtension(dllName));
            }
            catch (FileNotFoundException)
            {
                var binPath = Path.Combine(moduleDir, "bin", dllName);
                return Assembly.LoadFrom(File.Exists(binPath) ? binPath : Path.Combine(BasePath.Name, dllName));
            }
        }
    }

    public abstract class MBGameManager
    {
        internal static MBGameManager Current { get; private set; }

        public bool IsLoaded { get; protected set; }

        /// <summary>
        /// Starts a game: the campaign is created, the loading is finished, every module hears that
        /// the game is initialised, the map scene is made and loaded, then the modules start the
        /// game and the campaign behaviours register their events.
        /// </summary>
        public static void StartNewGame(MBGameManager gameLoader)
        {
            // Every step runs at once inside this call, while the game spreads the loading of a
            // new game over several frames.
            Current = gameLoader;
            var game = new Game { GameStateManager = GameStateManager.Current };
            Game.Current = game;
            Campaign.Current = gameLoader.CreateCampaign();
            gameLoader.OnLoadFinished();
            foreach (var module in Module.CurrentModule.SubModules) module.OnGameInitializationFinished(game);
            var campaign = Campaign.Current;
            campaign.MapScene = campaign.MapSceneCreator?.CreateMapScene();
            campaign.MapScene?.Load();
            var starter = new CampaignGameStarter();
            foreach (var module in Module.CurrentModule.SubModules) module.OnGameStart(game, starter);
            foreach (var behavior in starter.Behaviors) behavior.RegisterEvents();
        }

        /// <summary>Ends the running game and goes back to the main menu.</summary>
        internal static void EndGame()
        {
            Current = null;
            Campaign.Current = null;
            Game.Current = null;
            MBObjectManager.Instance = null;
            SandBox.View.Map.MapScreen.Current = null;
            GameStateManager.Current.CleanAndPushState(new InitialState());
        }

        internal abstract Campaign CreateCampaign();

        public virtual void OnLoadFinished()
        {
            IsLoaded = true;
        }
    }
}

namespace TaleWorlds.CampaignSystem
{
    /// <summary>Character creation: it makes its choices by itself after a few frames and opens the map.</summary>
    internal class CharacterCreationState : TaleWorlds.Core.GameState
    {
        private int _frames;

        internal override void OnTick(float dt)
        {
            // The state finishes after ten ticks without any player input, whereas the game waits
            // for the player's choices. The only choice made here is giving the hero the player
            // clan's culture when it has none.
            if (++_frames < 10) return;
            var hero = Hero.MainHero;
            if (hero != null && hero.Culture == null) hero.Culture = Clan.PlayerClan?.Culture;
            Debug.Print($"[Game] Character creation finished: {hero?.Name}, {hero?.Culture?.Name}");
            Game.Current.GameStateManager.CleanAndPushState(Game.Current.GameStateManager.CreateState<MapState>());
        }
    }
}

namespace SandBox
{
    using TaleWorlds.MountAndBlade;

    public class SandBoxGameManager : MBGameManager
    {
        private readonly Func<Campaign> _campaignCreator;
        private readonly LoadResult _loadedGameResult;

        public SandBoxGameManager(Func<Campaign> campaignCreator)
        {
            _campaignCreator = campaignCreator;
        }

        public SandBoxGameManager(LoadResult loadedGameResult)
        {
            _loadedGameResult = loadedGameResult;
        }

        public bool LoadingSavedGame => _loadedGameResult != null;

        internal override Campaign CreateCampaign()
        {
            var campaign = LoadingSavedGame ? new Campaign(CampaignGameMode.Campaign) : _campaignCreator();
            Campaign.Current = campaign;
            WorldLoader.Build(campaign);
            if (LoadingSavedGame) WorldLoader.Apply(campaign, _loadedGameResult);
            return campaign;
        }

        /// <summary>A loaded save opens the map; a new game goes through character creation first.</summary>
        public override void OnLoadFinished()
        {
            var states = Game.Current.GameStateManager;
            if (LoadingSavedGame) states.CleanAndPushState(states.CreateState<MapState>());
            else states.CleanAndPushState(new CharacterCreationState());
            IsLoaded = true;
        }
    }

    /// <summary>The game's own campaign module.</summary>
    public class SandBoxSubModule : MBSubModuleBase
    {
        protected internal override void OnGameInitializationFinished(Game game)
        {
            if (Campaign.Current != null && Campaign.Current.MapSceneCreator == null)
                Campaign.Current.MapSceneCreator = new MapSceneCreator();
        }
    }

    /// <summary>The game's map scene comes from its renderer; the stand-in's is flat, empty plain.</summary>
    internal class MapSceneCreator : TaleWorlds.CampaignSystem.Map.IMapSceneCreator
    {
        public TaleWorlds.CampaignSystem.Map.IMapScene CreateMapScene() => new PlainMapScene();
    }

    /// <summary>
    /// Every position reads as Plain at height 0 with no valid navigation face, and nearest and
    /// accessible points are the given position itself. The game's map scene reads all of these
    /// from its map data.
    /// </summary>
    internal class PlainMapScene : TaleWorlds.CampaignSystem.Map.IMapScene
    {
        public void Load() { }
        public PathFaceRecord GetFaceIndex(in CampaignVec2 vec2) => PathFaceRecord.NullFaceRecord;
        public TerrainType GetTerrainTypeAtPosition(in CampaignVec2 vec2) => TerrainType.Plain;
        public List<TerrainType> GetEnvironmentTerrainTypes(in CampaignVec2 vec2) => new List<TerrainType> { TerrainType.Plain };

        public List<TerrainType> GetEnvironmentTerrainTypesCount(in CampaignVec2 vec2, out TerrainType currentPositionTerrainType)
        {
            currentPositionTerrainType = TerrainType.Plain;
            return new List<TerrainType> { TerrainType.Plain };
        }

        public TaleWorlds.CampaignSystem.Map.MapPatchData GetMapPatchAtPosition(in CampaignVec2 position) => default;
        public CampaignVec2 GetNearestFaceCenterForPosition(in CampaignVec2 vec2, int[] excludedFaceIds) => vec2;
        public CampaignVec2 GetAccessiblePointNearPosition(in CampaignVec2 vec2, float radius) => vec2;

        public bool GetHeightAtPoint(in CampaignVec2 point, ref float height)
        {
            height = 0f;
            return true;
        }

        public void AddNewEntityToMapScene(string entityId, in CampaignVec2 position) { }
    }
}

namespace SandBox.View.Map
{
    public class EscapeMenuItemVM
    {
        internal EscapeMenuItemVM(string actionText)
        {
            ActionText = actionText;
        }

        public string ActionText { get; }
    }

    /// <summary>The campaign map's screen (the game draws it; the stand-in keeps its menu and exit).</summary>
    public class MapScreen
    {
        internal static MapScreen Current { get; set; }

        /// <summary>
        /// The map state is ignored in this stub, while the game's MapScreen keeps it and builds
        /// the map's views.
        /// </summary>
        public MapScreen(MapState mapState)
        {
        }

        /// <summary>
        /// Returns a fixed list of labels with no actions attached, unlike the game, whose
        /// escape-menu items each carry the action run when picked.
        /// </summary>
        public List<EscapeMenuItemVM> GetEscapeMenuItems()
        {
            return new[] { "Return to the Game", "Campaign Options", "Options", "Save", "Save As", "Load", "Save And Exit", "Exit to Main Menu" }
                .Select(text => new EscapeMenuItemVM(text)).ToList();
        }

        public void OnExitToMainMenu()
        {
            TaleWorlds.MountAndBlade.MBGameManager.EndGame();
        }
    }
}
