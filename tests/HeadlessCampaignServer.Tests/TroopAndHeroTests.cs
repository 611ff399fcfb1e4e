using System.Linq;
using System.Threading;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Xunit;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>TroopManager and the hero snapshots through their keys on the campaign map.</summary>
    public class TroopAndHeroTests
    {
        private static int Count(string troopId) =>
            MobileParty.MainParty.MemberRoster.GetTroopRoster().Where(e => e.Character.StringId == troopId).Sum(e => e.Number);

        [Fact]
        public void TroopKeysAddAndRemoveTheSelectedTypeAndTier()
        {
            using var game = new TestGame(server: false);
            game.StartCampaign();
            int recruits = Count("empire_recruit");
            game.Run("P");
            Assert.Equal(recruits + 10, Count("empire_recruit"));
            game.Run("Ctrl+P");
            Assert.Equal(recruits + 60, Count("empire_recruit"));
            game.Run("Shift+P");
            Assert.Equal(recruits + 50, Count("empire_recruit"));

            game.Run("H", "Ctrl+H");
            game.Run("P");
            Assert.Equal(10, Count("empire_archer"));
            Assert.Contains(game.Run("G"), l => l.Contains("Imperial Archer (T2): 10"));

            game.Run("H", "Ctrl+H", "Ctrl+H", "Ctrl+H", "Ctrl+H");
            Assert.Contains(game.Run("Shift+P"), l => l.Contains("No Cavalry T1 troops in party"));
        }

        [Fact]
        public void SavedHeroSnapshotIsRestoredByLoadKey()
        {
            using var game = new TestGame(server: false);
            game.StartCampaign();
            var hero = Hero.MainHero;
            var skill = TaleWorlds.ObjectSystem.MBObjectManager.Instance.GetObject<TaleWorlds.Core.SkillObject>("trade");
            int gold = hero.Gold, level = hero.Level, trade = hero.GetSkillValue(skill);
            game.Run("F9");
            hero.ChangeHeroGold(500);
            hero.Level = level + 3;
            hero.SetSkillValue(skill, trade + 40);
            Thread.Sleep(350);
            Assert.Contains(game.Run("Shift+F9"), l => l.Contains("Skills restored!"));
            Assert.Equal((gold, level, trade), (hero.Gold, hero.Level, hero.GetSkillValue(skill)));
        }
    }
}
