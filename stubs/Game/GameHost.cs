// Stand-in for the game executable: loads the modules as the game does, runs the main menu and the
// game's states at about 20 frames a second, and turns typed lines into key presses, console
// commands and menu choices.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SandBox;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace Game
{
    public class GameHost
    {
        public const float FrameTime = 0.05f;

        private readonly ConcurrentQueue<string> _typed = new ConcurrentQueue<string>();
        private readonly List<string> _lines = new List<string>();
        private float _waitLeft;

        public GameHost()
        {
            Output.LineWritten += Record;
        }

        private void Record(string line)
        {
            lock (_lines) _lines.Add(line);
        }

        /// <summary>Every line printed since the host was made.</summary>
        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public bool Exited { get; private set; }

        /// <summary>Loads the game's own module and those under Modules/, then shows the main menu (no game running).</summary>
        public void Start()
        {
            TaleWorlds.CampaignSystem.Campaign.Current = null;
            TaleWorlds.Core.Game.Current = null;
            SandBox.View.Map.MapScreen.Current = null;
            var module = new Module();
            Module.CurrentModule = module;
            GameStateManager.Current = new GameStateManager();
            module.SubModules.Add(new SandBoxSubModule());
            module.LoadSubModules();
            foreach (var subModule in module.SubModules) subModule.OnSubModuleLoad();
            GameStateManager.Current.CleanAndPushState(new InitialState());
        }

        /// <summary>Queues a typed line; it is handled at the start of a later frame.</summary>
        public void Type(string line) => _typed.Enqueue(line);

        /// <summary>One frame: the next typed line (unless waiting), every module's tick, the active state's tick.</summary>
        public void Tick()
        {
            if (Exited) return;
            if (_waitLeft > 0f) _waitLeft -= FrameTime;
            else if (_typed.TryDequeue(out var line)) Handle(line.Trim());
            if (Exited) return;
            // Every module and the active state are ticked with the fixed FrameTime rather than
            // the measured length of the frame, as the game does, so a slow frame does not make
            // campaign time run faster.
            foreach (var subModule in Module.CurrentModule.SubModules) subModule.OnApplicationTick(FrameTime);
            GameStateManager.Current.ActiveState?.OnTick(FrameTime);
            Input.EndFrame();
            if (Module.CurrentModule.ExitRequested) Quit();
        }

        /// <summary>True while typed lines or a wait are still to be handled.</summary>
        public bool Busy => _waitLeft > 0f || !_typed.IsEmpty;

        public void Quit()
        {
            if (Exited) return;
            foreach (var subModule in Module.CurrentModule.SubModules) subModule.OnSubModuleUnloaded();
            Exited = true;
            Print("Game closed.");
            Output.LineWritten -= Record;
        }

        private void Handle(string line)
        {
            if (line.Length == 0) return;
            var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToLowerInvariant())
            {
                case "quit":
                    Quit();
                    return;
                case "wait":
                    _waitLeft = float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds) ? seconds : 1f;
                    return;
                case "menu":
                    Menu(rest);
                    return;
                case "esc":
                    EscapeMenu();
                    return;
                case "exit":
                    SandBox.View.Map.MapScreen.Current?.OnExitToMainMenu();
                    return;
                case "enter":
                    Enter(rest);
                    return;
                case "leave":
                    if (MobileParty.MainParty != null) LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
                    return;
            }
            if (line.Contains('.'))
            {
                Print(CommandLineFunctionality.Call(line) ?? "Unknown command: " + words[0]);
                return;
            }
            if (!PressKey(line)) Print("Unknown input: " + line);
        }

        private bool PressKey(string line)
        {
            var held = new List<InputKey>();
            var parts = line.Split('+');
            foreach (var modifier in parts.Take(parts.Length - 1))
            {
                if (modifier.Equals("Shift", StringComparison.OrdinalIgnoreCase)) held.Add(InputKey.LeftShift);
                else if (modifier.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) held.Add(InputKey.LeftControl);
                else return false;
            }
            if (!Enum.TryParse(parts[parts.Length - 1], true, out InputKey key)) return false;
            Input.Press(key, held);
            return true;
        }

        private void Menu(string choice)
        {
            if (!(GameStateManager.Current.ActiveState is InitialState))
            {
                Print("The main menu is not open.");
                return;
            }
            var options = Module.CurrentModule.GetInitialStateOptions().ToList();
            if (choice.Length == 0)
            {
                Print("Main menu:");
                foreach (var option in options) Print("  " + option.Name);
                return;
            }
            var chosen = options.FirstOrDefault(o => o.Name.ToString().Equals(choice, StringComparison.OrdinalIgnoreCase)
                || o.Id.Equals(choice, StringComparison.OrdinalIgnoreCase));
            if (chosen == null) Print("No menu option " + choice);
            else chosen.DoAction();
        }

        private void EscapeMenu()
        {
            var screen = SandBox.View.Map.MapScreen.Current;
            if (screen == null)
            {
                Print("The map is not open.");
                return;
            }
            Print("Escape menu:");
            foreach (var item in screen.GetEscapeMenuItems() ?? new List<SandBox.View.Map.EscapeMenuItemVM>()) Print("  " + item.ActionText);
        }

        private void Enter(string name)
        {
            var party = MobileParty.MainParty;
            var settlement = Settlement.All.FirstOrDefault(s => s.Name.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));
            if (party == null || settlement == null)
            {
                Print("No settlement " + name);
                return;
            }
            if (party.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(party);
            EnterSettlementAction.ApplyForParty(party, settlement);
        }

        private static void Print(string line) => Output.WriteLine(line);
    }
}
