/*
 * A campaign behavior that watches settlement entry and exit by the main party and ignores every
 * other party. When the main party enters a town or castle, it runs an auto-save if
 * AutoSaveEnabled is set, then raises OnPlayerEnteredSafeZone. When the main party leaves any
 * settlement, it raises OnPlayerLeftSafeZone. Entering a village triggers neither the save nor the
 * enter event. The auto-save writes the native campaign save and then the party and hero
 * snapshots, and shows the player whether it worked.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Library;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Network.Server;
using HeadlessCampaignServer.Persistence;

namespace HeadlessCampaignServer.Coop
{
    public class SettlementHooks : CampaignBehaviorBase
    {
        /// <summary>
        /// _instance is set in RegisterEvents, not in a constructor, so Instance stays null until
        /// the campaign registers this behavior's events.
        /// </summary>
        private static SettlementHooks _instance;
        public static SettlementHooks Instance => _instance;
        /// <summary>
        /// AutoSaveEnabled and both events are static, so they are shared by every instance and
        /// their subscribers stay attached whichever instance raises them.
        /// </summary>
        public static bool AutoSaveEnabled { get; set; } = true;

        public static event System.Action<MobileParty, Settlement> OnPlayerEnteredSafeZone;
        public static event System.Action<MobileParty, Settlement> OnPlayerLeftSafeZone;

        public override void RegisterEvents()
        {
            CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnSettlementEntered);
            CampaignEvents.OnSettlementLeftEvent.AddNonSerializedListener(this, OnSettlementLeft);
            _instance = this;

            Debug.Print("[SettlementHooks] Registered settlement entry/exit events", 0, Debug.DebugColor.Red);
        }

        /// <summary>
        /// SyncData is empty, so this behavior stores nothing in the campaign save.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }

        private void OnSettlementEntered(MobileParty party, Settlement settlement, Hero hero)
        {
            if (party != MobileParty.MainParty)
                return;

            // Villages return here, before both the save and OnPlayerEnteredSafeZone.
            if (!settlement.IsTown && !settlement.IsCastle)
            {
                Debug.Print($"[SettlementHooks] Player entered {settlement.Name} (village) - no auto-save", 0, Debug.DebugColor.Red);
                return;
            }

            Debug.Print($"[SettlementHooks] Player entered {settlement.Name} ({(settlement.IsTown ? "Town" : "Castle")})", 0, Debug.DebugColor.Red);

            // Any exception from the save path is caught, so OnPlayerEnteredSafeZone is still
            // raised after a failed save.
            if (AutoSaveEnabled)
            {
                try
                {
                    PerformAutoSave(settlement);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[SettlementHooks] Auto-save failed: {ex.Message}", 0, Debug.DebugColor.Red);
                }
            }

            OnPlayerEnteredSafeZone?.Invoke(party, settlement);
        }

        private void OnSettlementLeft(MobileParty party, Settlement settlement)
        {
            if (party != MobileParty.MainParty)
                return;

            Debug.Print($"[SettlementHooks] Player left {settlement.Name}", 0, Debug.DebugColor.Red);
            OnPlayerLeftSafeZone?.Invoke(party, settlement);
        }

        /// <summary>
        /// The native save and the snapshot saves run in separate try blocks, so one failing does
        /// not stop the other. The green message is shown only when both succeeded.
        /// </summary>
        private void PerformAutoSave(Settlement settlement)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool failed = false;

            // Save via Bannerlord's native save system
            try
            {
                // When there is no campaign or save handler, the native save is skipped without
                // setting failed.
                if (Campaign.Current?.SaveHandler != null)
                {
                    Campaign.Current.SaveHandler.SaveAs("CoopCampaign");
                    Debug.Print($"[AutoSave] Bannerlord save 'CoopCampaign' at {settlement.Name}", 0, Debug.DebugColor.Red);
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[AutoSave] Bannerlord save failed: {ex.Message}", 0, Debug.DebugColor.Red);
                failed = true;
            }

            try
            {
                // The party snapshot is saved before the hero snapshot. If the party save throws,
                // the hero snapshot is not attempted in this call.
                PartySnapshotManager.SavePlayerParty();
                HeroSnapshotManager.SaveMainHero();
            }
            catch (Exception ex)
            {
                Debug.Print($"[AutoSave] Custom snapshot save failed: {ex.Message}", 0, Debug.DebugColor.Red);
                failed = true;
            }

            sw.Stop();
            Debug.Print($"[AutoSave] Complete at {settlement.Name} ({sw.ElapsedMilliseconds}ms)",
                        0, Debug.DebugColor.Red);

            // The on-screen message turns red with "Save failed" if either try block caught an
            // exception. Otherwise it is green.
            InformationManager.DisplayMessage(new InformationMessage(
                failed ? $"Save failed at {settlement.Name}" : $"Game saved at {settlement.Name}",
                failed ? Colors.Red : Colors.Green));
        }
    }
}
