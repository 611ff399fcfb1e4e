/*
 * Test commands that print economy state and drive trades through the game objects and the sync
 * layer, sending each line of output to both the in-game message feed and the debug log through
 * ShowMessage. Market views come either straight from MarketExtractor or from Sync.StateManager,
 * which is refreshed with UpdateFromGame before its data is read. TestBuy and TestSell share
 * _lastCategoryId: once TestBuy picks an in-stock category it records it, whether or not the buy
 * succeeds, so a later TestSell offers the same goods. Whether trades change the game depends on
 * TradeHandler.DryRunMode, which ToggleTradeDryRun flips.
 */
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;

namespace HeadlessCampaignServer.Economy
{
    /// <summary>
    /// Test utilities for economy extraction and trade.
    /// </summary>
    public static class EconomyTest
    {
        /// <summary>
        /// Guards Initialize so that its message is shown at most once per process, however many
        /// times it is called.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Category chosen by the last TestBuy. Zero means nothing has been chosen yet, and
        /// TestSell then falls back to the market's first category.
        /// </summary>
        private static uint _lastCategoryId = 0;
        
        /// <summary>
        /// Does nothing after the first call, because the flag is set before the message is shown.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            ShowMessage("Economy test initialized (Phase 7)", Colors.Cyan);
        }

        /// <summary>
        /// Prints the current town's gold, prosperity and up to ten in-stock categories, read
        /// directly from the game through MarketExtractor rather than from the StateManager cache.
        /// </summary>
        public static void ShowCurrentMarket()
        {
            if (Settlement.CurrentSettlement == null)
            {
                ShowMessage("Not in a settlement", Colors.Red);
                return;
            }

            // A village or castle has a settlement but no Town, so this second check separates
            // "not in a settlement" from "not in a town".
            Town town = Settlement.CurrentSettlement.Town;
            if (town == null)
            {
                ShowMessage("Not in a town", Colors.Yellow);
                return;
            }

            ShowMessage($"=== Market: {town.Name} ===", Colors.Cyan);
            ShowMessage($"Town Gold: {town.Gold}", Colors.Green);
            ShowMessage($"Prosperity: {town.Prosperity:F0}", Colors.White);
            
            var markets = MarketExtractor.ExtractFromTown(town);
            if (markets != null)
            {
                ShowMessage($"Categories tracked: {markets.CategoryCount}", Colors.White);
                
                // Show first few in-stock items
                int shown = 0;
                // The loop visits every category and does not break. The counter only caps output
                // at ten lines, so a market with 40 in-stock categories still iterates all of
                // them.
                foreach (var cat in markets.GetAllCategories())
                {
                    if (cat.InStore > 0 && shown < 10)
                    {
                        // CategoryId is printed as eight hex digits, the same format the trade
                        // tests use, so the ids can be matched across commands.
                        ShowMessage($"  [{cat.CategoryId:X8}] Stock:{cat.InStore} Buy:{cat.BuyPrice} Sell:{cat.SellPrice}", Colors.White);
                        shown++;
                    }
                }
            }
        }

        public static void ShowPlayerGold()
        {
            if (Hero.MainHero == null)
            {
                ShowMessage("No main hero", Colors.Red);
                return;
            }

            ShowMessage($"Player Gold: {Hero.MainHero.Gold}", Colors.Green);
            
            if (Hero.MainHero.Clan != null)
            {
                ShowMessage($"Clan Gold: {Hero.MainHero.Clan.Gold}", Colors.Yellow);
            }
        }

        /// <summary>
        /// Ranks every extracted town market by its own gold and prints the richest five. With
        /// fewer than five towns, Take simply yields them all.
        /// </summary>
        public static void ShowAllMarkets()
        {
            var markets = MarketExtractor.ExtractAllTownMarkets();
            ShowMessage($"=== All Town Markets ({markets.Count}) ===", Colors.Cyan);
            
            // Show top 5 by gold
            var top = markets.Values
                .OrderByDescending(m => m.TownGold)
                .Take(5);
            
            ShowMessage("Top 5 by Gold:", Colors.Green);
            foreach (var m in top)
            {
                // Resolves the name by a linear scan of Settlement.All, matching the settlement's
                // InternalValue. When no settlement matches, or it has no name, the hex id is
                // shown instead.
                string name = Settlement.All
                    .FirstOrDefault(s => s.Id.InternalValue == m.SettlementId)?.Name?.ToString() 
                    ?? $"#{m.SettlementId:X8}";
                ShowMessage($"  {name}: {m.TownGold} gold", Colors.White);
            }
        }

        /// <summary>
        /// Refreshes StateManager from the game first, so the tracked and dirty counts reflect the
        /// current game state. Only the first three market states are then listed.
        /// </summary>
        public static void TestStateManagerMarkets()
        {
            ShowMessage("=== StateManager Market Test ===", Colors.Cyan);
            
            Sync.StateManager.Instance.UpdateFromGame();
            
            ShowMessage($"Markets tracked: {Sync.StateManager.Instance.MarketCount}", Colors.Green);
            ShowMessage($"Dirty markets: {Sync.StateManager.Instance.DirtyMarketCount}", Colors.Yellow);
            
            // Show first 3
            int shown = 0;
            foreach (var market in Sync.StateManager.Instance.GetAllMarketStates())
            {
                if (shown >= 3) break;
                string name = Settlement.All
                    .FirstOrDefault(s => s.Id.InternalValue == market.SettlementId)?.Name?.ToString()
                    ?? $"#{market.SettlementId:X8}";
                ShowMessage($"  {name}: Gold={market.TownGold}, Categories={market.CategoryCount}", Colors.White);
                shown++;
            }
        }

        /// <summary>
        /// Prints the main hero's id and gold, then refreshes StateManager and reports how many
        /// heroes it tracks and how many are dirty. Gold is read before the refresh, straight from
        /// the game object.
        /// </summary>
        public static void TestHeroGoldSync()
        {
            if (Hero.MainHero == null) return;
            
            ShowMessage("=== Hero Gold Sync Test ===", Colors.Cyan);
            
            uint mainHeroId = Hero.MainHero.Id.InternalValue;
            var partyState = Sync.StateManager.Instance.GetAllPartyStates().FirstOrDefault();
            
            ShowMessage($"MainHero ID: {mainHeroId:X8}", Colors.White);
            ShowMessage($"Gold: {Hero.MainHero.Gold}", Colors.Green);
            
            Sync.StateManager.Instance.UpdateFromGame();
            
            ShowMessage($"Heroes tracked: {Sync.StateManager.Instance.HeroCount}", Colors.White);
            ShowMessage($"Dirty heroes: {Sync.StateManager.Instance.DirtyHeroCount}", Colors.Yellow);
        }

        // === TRADE TESTS ===
        
        public static void ToggleTradeDryRun()
        {
            // Flips the flag on the shared handler instance, so the new mode applies to every
            // later TestBuy and TestSell.
            TradeHandler.Instance.DryRunMode = !TradeHandler.Instance.DryRunMode;
            string mode = TradeHandler.Instance.DryRunMode ? "ON (симуляция)" : "OFF (РЕАЛЬНАЯ ТОРГОВЛЯ!)";
            Color color = TradeHandler.Instance.DryRunMode ? Colors.Yellow : Colors.Red;
            ShowMessage($"Trade DryRun: {mode}", color);
        }
        
        /// <summary>
        /// Buys one unit of the first in-stock category at the current town through
        /// TradeHandler.ProcessBuy, then reports the handler's result status, total price and new
        /// balance.
        /// </summary>
        public static void TestBuy()
        {
            var currentSettlement = Settlement.CurrentSettlement;
            if (currentSettlement?.Town == null)
            {
                ShowMessage("Нужно быть в городе!", Colors.Red);
                return;
            }
            var town = currentSettlement.Town;
            
            uint settlementId = Settlement.CurrentSettlement.Id.InternalValue;
            // A cached market state is used when one exists. Otherwise StateManager is refreshed
            // once and the lookup retried, and a second miss ends the test.
            var market = Sync.StateManager.Instance?.GetMarketState(settlementId);
            if (market == null)
            {
                Sync.StateManager.Instance?.UpdateFromGame();
                market = Sync.StateManager.Instance?.GetMarketState(settlementId);
            }
            if (market == null)
            {
                ShowMessage("Рынок не найден!", Colors.Red);
                return;
            }
            
            var categories = market.GetAllCategories().ToList();
            var cat = categories.FirstOrDefault(c => c.InStore > 0);
            
            // A CategoryId of 0 means no category with stock was found, so 0 serves as the "no
            // category" marker here as it does for _lastCategoryId.
            if (cat.CategoryId == 0)
            {
                ShowMessage("Нет товаров в наличии!", Colors.Yellow);
                return;
            }
            
            // Recorded before the trade runs, so TestSell targets this category even if the buy
            // fails or runs in dry-run mode.
            _lastCategoryId = cat.CategoryId;
            
            var msg = new Network.Protocol.Messages.TradeBuyMessage
            {
                SettlementId = settlementId,
                CategoryId = cat.CategoryId,
                Quantity = 1
            };
            
            ShowMessage($"Покупка: [{cat.CategoryId:X8}] @ {cat.BuyPrice} gold", Colors.Cyan);
            ShowMessage($"Твоё золото: {Hero.MainHero?.Gold ?? 0}", Colors.White);
            
            // The handler decides success. The price and balance shown on success come from its
            // result, not from the values printed above.
            var result = TradeHandler.Instance.ProcessBuy(0, msg);
            
            if (result.Status == Network.Protocol.Messages.TradeResultStatus.Success)
            {
                ShowMessage($"✓ Успех! -{result.TotalPrice} gold", Colors.Green);
                ShowMessage($"Новый баланс: {result.NewPlayerGold}", Colors.Green);
            }
            else
            {
                ShowMessage($"✗ Ошибка: {result.Status} - {result.ErrorMessage}", Colors.Red);
            }
        }
        
        /// <summary>
        /// Sells one unit at the current town. It uses the category recorded by TestBuy or, failing
        /// that, the market's first category whether or not it has stock.
        /// </summary>
        public static void TestSell()
        {
            var currentSettlement = Settlement.CurrentSettlement;
            if (currentSettlement?.Town == null)
            {
                ShowMessage("Нужно быть в городе!", Colors.Red);
                return;
            }
            var town = currentSettlement.Town;
            
            uint settlementId = Settlement.CurrentSettlement.Id.InternalValue;
            var market = Sync.StateManager.Instance?.GetMarketState(settlementId);
            if (market == null)
            {
                Sync.StateManager.Instance?.UpdateFromGame();
                market = Sync.StateManager.Instance?.GetMarketState(settlementId);
            }
            if (market == null)
            {
                ShowMessage("Рынок не найден!", Colors.Red);
                return;
            }
            
            // Берём последнюю купленную категорию или первую в списке
            uint catId = _lastCategoryId;
            if (catId == 0)
            {
                var cats = market.GetAllCategories().ToList();
                catId = cats.FirstOrDefault().CategoryId;
            }
            
            if (catId == 0)
            {
                ShowMessage("Категория не найдена!", Colors.Yellow);
                return;
            }
            
            // May return nothing for a category missing from this market, for example one recorded
            // in another town. The price line then shows 0, while the sale itself is still sent to
            // the handler.
            var catData = market.GetCategoryData(catId);
            
            var msg = new Network.Protocol.Messages.TradeSellMessage
            {
                SettlementId = settlementId,
                CategoryId = catId,
                Quantity = 1
            };
            
            ShowMessage($"Продажа: [{catId:X8}] @ {catData?.SellPrice ?? 0} gold", Colors.Cyan);
            ShowMessage($"Твоё золото: {Hero.MainHero?.Gold ?? 0}", Colors.White);
            ShowMessage($"Золото города: {town.Gold}", Colors.White);
            
            // As with buying, the handler's result alone decides what is reported. Town gold
            // printed above is the value before the sale.
            var result = TradeHandler.Instance.ProcessSell(0, msg);
            
            if (result.Status == Network.Protocol.Messages.TradeResultStatus.Success)
            {
                ShowMessage($"✓ Успех! +{result.TotalPrice} gold", Colors.Green);
                ShowMessage($"Новый баланс: {result.NewPlayerGold}", Colors.Green);
            }
            else
            {
                ShowMessage($"✗ Ошибка: {result.Status} - {result.ErrorMessage}", Colors.Red);
            }
        }
        
        /// <summary>
        /// Prints the dry-run mode, in yellow when on and red when off, followed by the handler's
        /// own statistics text.
        /// </summary>
        public static void ShowTradeStats()
        {
            ShowMessage("=== Trade Handler Stats ===", Colors.Cyan);
            ShowMessage($"DryRun: {(TradeHandler.Instance.DryRunMode ? "ON" : "OFF")}", 
                TradeHandler.Instance.DryRunMode ? Colors.Yellow : Colors.Red);
            ShowMessage(TradeHandler.Instance.GetStats(), Colors.White);
        }
        
        /// <summary>
        /// Every line goes to both the on-screen message list and the debug log, with a prefix that
        /// makes this class's lines easy to filter in the log.
        /// </summary>
        private static void ShowMessage(string msg, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(msg, color));
            TaleWorlds.Library.Debug.Print("[EconomyTest] " + msg, 0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
        }
    }
}
