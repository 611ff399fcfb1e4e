/*
 * Validates and carries out buy and sell requests between a town and the main hero's party,
 * returning a TradeResultMessage whose Status names the first check that failed, or success. Stock
 * and prices are read from the cached MarketState held by StateManager, not from the live town,
 * while gold is read from the main hero and the town. In dry run mode, the default, results are
 * only projected. Otherwise gold changes hands, items move between the settlement and party
 * rosters by hashed category id, and the traded category in the cached state is refreshed.
 * Counters record every request.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Library;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Sync;
using TradeStatus = HeadlessCampaignServer.Network.Protocol.Messages.TradeResultStatus;

namespace HeadlessCampaignServer.Economy
{
    /// <summary>
    /// Handles trade transactions in the headless campaign.
    /// All trades are synchronized from clients and executed server-side.
    /// </summary>
    public class TradeHandler
    {
        private static TradeHandler _instance;
        /// <summary>
        /// The single instance is created on first access to Instance.
        /// </summary>
        public static TradeHandler Instance => _instance ?? (_instance = new TradeHandler());

        /// <summary>
        /// Dry run mode - validate trades but don't execute (for testing)
        /// </summary>
        public bool DryRunMode { get; set; } = true;

        private TradeHandler() { }

        /// <summary>
        /// Process a buy request from a client
        /// </summary>
        public TradeResultMessage ProcessBuy(uint playerId, TradeBuyMessage cmd)
        {
            // TotalTrades counts every request, and each request then adds to exactly one of
            // SuccessfulTrades or FailedTrades.
            TotalTrades++;
            Debug.Print($"[TradeHandler] Processing BUY: Player {playerId:X8}, {cmd}");

            var result = new TradeResultMessage
            {
                Type = TradeType.Buy,
                SettlementId = cmd.SettlementId,
                CategoryId = cmd.CategoryId,
                Quantity = cmd.Quantity
            };

            try
            {
                // Zero and negative quantities are rejected before any lookup, so the
                // multiplication below never turns into a refund.
                if (cmd.Quantity <= 0)
                {
                    result.Status = TradeStatus.InvalidItem;
                    result.ErrorMessage = "Quantity must be positive";
                    FailedTrades++;
                    return result;
                }
                // 1. Find settlement
                var settlement = FindSettlement(cmd.SettlementId);
                // The id is matched against Id.InternalValue, the same value MarketExtractor
                // stores as SettlementId. Villages and castles without a Town are refused here.
                if (settlement?.Town == null)
                {
                    result.Status = TradeStatus.InvalidSettlement;
                    result.ErrorMessage = "Settlement not found or not a town";
                    FailedTrades++;
                    return result;
                }

                // 2. Get market state (server's authoritative copy)
                var marketState = StateManager.Instance?.GetMarketState(cmd.SettlementId);

                // 3. Check item availability
                var itemInfo = marketState?.GetCategoryData(cmd.CategoryId);
                // A missing cached state or category is reported as InsufficientStock with
                // Available 0, because the null-conditional chain leaves itemInfo empty.
                if (!itemInfo.HasValue || itemInfo.Value.InStore < cmd.Quantity)
                {
                    result.Status = TradeStatus.InsufficientStock;
                    result.ErrorMessage = $"Not enough in stock. Available: {itemInfo?.InStore ?? 0}";
                    FailedTrades++;
                    return result;
                }

                // 4. Calculate price
                int pricePerUnit = itemInfo.Value.BuyPrice;
                // The checked multiplication throws OverflowException on overflow, which the outer
                // catch reports as ServerError. For example, a price of 120 times 5 gives 600.
                int totalPrice = checked(pricePerUnit * cmd.Quantity);
                result.PricePerUnit = pricePerUnit;
                result.TotalPrice = totalPrice;

                // 5. Check player gold
                int playerGold = Hero.MainHero?.Gold ?? 0;
                // Gold comes from Hero.MainHero whatever playerId was sent; playerId only appears
                // in the log. A missing hero counts as 0 gold, so any positive price fails here.
                if (playerGold < totalPrice)
                {
                    result.Status = TradeStatus.InsufficientGold;
                    result.ErrorMessage = $"Need {totalPrice} gold, have {playerGold}";
                    FailedTrades++;
                    return result;
                }

                // 6. Execute trade (or simulate in dry run mode)
                if (DryRunMode)
                {
                    // Nothing changes in dry run mode. The returned gold figures are projections:
                    // with 1000 gold and a price of 600, NewPlayerGold is 400.
                    Debug.Print($"[TradeHandler] DRY RUN: Would buy {cmd.Quantity}x for {totalPrice} gold");
                    result.Status = TradeStatus.Success;
                    result.NewPlayerGold = playerGold - totalPrice;
                    result.NewTownGold = settlement.Town.Gold + totalPrice;
                }
                else
                {
                    // Actual execution (not in dry run)
                    try
                    {
                        // The steps run in this order, and an exception from a later step leaves
                        // the earlier ones applied while the request is reported as ServerError.
                        Hero.MainHero.ChangeHeroGold(-totalPrice);
                        settlement.Town.ChangeGold(totalPrice);
                        MoveItems(settlement.ItemRoster, MobileParty.MainParty.ItemRoster, cmd.CategoryId, cmd.Quantity);
                        // The whole town is re-extracted, but only the traded category is copied
                        // into the cached state, so later requests see the new stock and prices.
                        // If the fresh extraction lacks the category, .Value throws and the catch
                        // below handles it.
                        marketState.SetCategoryData(cmd.CategoryId, MarketExtractor.ExtractFromTown(settlement.Town).GetCategoryData(cmd.CategoryId).Value);
                        
                        Debug.Print($"[TradeHandler] EXECUTED: Bought {cmd.Quantity}x for {totalPrice}");
                        // The real balances are read back after the change instead of being
                        // computed, unlike in dry run.
                        result.NewPlayerGold = Hero.MainHero.Gold;
                        result.NewTownGold = settlement.Town.Gold;
                    }
                    catch (Exception ex)
                    {
                        Debug.Print($"[TradeHandler] ERROR executing buy: {ex.Message}");
                        result.Status = TradeStatus.ServerError;
                        result.ErrorMessage = ex.Message;
                        FailedTrades++;
                        return result;
                    }
                    result.Status = TradeStatus.Success;
                }

                SuccessfulTrades++;
                // Dry run successes count here too, so the statistics include simulated gold.
                TotalGoldExchanged += totalPrice;
                return result;
            }
            catch (Exception ex)
            {
                result.Status = TradeStatus.ServerError;
                result.ErrorMessage = ex.Message;
                FailedTrades++;
                Debug.Print($"[TradeHandler] Exception: {ex}");
                return result;
            }
        }

        /// <summary>
        /// Process a sell request from a client
        /// </summary>
        public TradeResultMessage ProcessSell(uint playerId, TradeSellMessage cmd)
        {
            TotalTrades++;
            Debug.Print($"[TradeHandler] Processing SELL: Player {playerId:X8}, {cmd}");

            var result = new TradeResultMessage
            {
                Type = TradeType.Sell,
                SettlementId = cmd.SettlementId,
                CategoryId = cmd.CategoryId,
                Quantity = cmd.Quantity
            };

            try
            {
                if (cmd.Quantity <= 0)
                {
                    result.Status = TradeStatus.InvalidItem;
                    result.ErrorMessage = "Quantity must be positive";
                    FailedTrades++;
                    return result;
                }
                // 1. Find settlement
                var settlement = FindSettlement(cmd.SettlementId);
                if (settlement?.Town == null)
                {
                    result.Status = TradeStatus.InvalidSettlement;
                    result.ErrorMessage = "Settlement not found or not a town";
                    FailedTrades++;
                    return result;
                }

                // 2. Get market state
                var marketState = StateManager.Instance?.GetMarketState(cmd.SettlementId);

                // 3. Get current price
                var itemInfo = marketState?.GetCategoryData(cmd.CategoryId);
                // A sell needs only the category to exist in the cached market; stock does not
                // matter, since the town receives the goods.
                if (!itemInfo.HasValue)
                {
                    result.Status = TradeStatus.InvalidItem;
                    result.ErrorMessage = "Item category not found in market";
                    FailedTrades++;
                    return result;
                }

                // Holdings are counted in the main party's roster across every item whose category
                // hashes to the requested id.
                int held = CountItems(MobileParty.MainParty.ItemRoster, cmd.CategoryId);
                if (held < cmd.Quantity)
                {
                    result.Status = TradeStatus.InsufficientStock;
                    result.ErrorMessage = $"Not enough in inventory. Held: {held}";
                    FailedTrades++;
                    return result;
                }

                int pricePerUnit = itemInfo.Value.SellPrice;
                int totalPrice = checked(pricePerUnit * cmd.Quantity);
                result.PricePerUnit = pricePerUnit;
                result.TotalPrice = totalPrice;

                // 4. Check if town has gold to buy
                int townGold = settlement.Town.Gold;
                // The town must hold enough gold: selling 3 units at 80 needs 240, so a town with
                // 200 is refused.
                if (townGold < totalPrice)
                {
                    result.Status = TradeStatus.InsufficientGold;
                    result.ErrorMessage = $"Town needs {totalPrice} gold, has {townGold}";
                    FailedTrades++;
                    return result;
                }

                // 5. Execute trade (or simulate in dry run mode)
                int playerGold = Hero.MainHero?.Gold ?? 0;
                if (DryRunMode)
                {
                    Debug.Print($"[TradeHandler] DRY RUN: Would sell {cmd.Quantity}x for {totalPrice} gold");
                    result.Status = TradeStatus.Success;
                    result.NewPlayerGold = playerGold + totalPrice;
                    result.NewTownGold = townGold - totalPrice;
                }
                else
                {
                    // Actual execution (not in dry run)
                    try
                    {
                        Hero.MainHero.ChangeHeroGold(totalPrice);
                        settlement.Town.ChangeGold(-totalPrice);
                        MoveItems(MobileParty.MainParty.ItemRoster, settlement.ItemRoster, cmd.CategoryId, cmd.Quantity);
                        // This mirrors the buy path: the refreshed category replaces the cached
                        // entry after the items land in the settlement roster.
                        marketState.SetCategoryData(cmd.CategoryId, MarketExtractor.ExtractFromTown(settlement.Town).GetCategoryData(cmd.CategoryId).Value);
                        
                        Debug.Print($"[TradeHandler] EXECUTED: Sold {cmd.Quantity}x for {totalPrice}");
                        result.NewPlayerGold = Hero.MainHero.Gold;
                        result.NewTownGold = settlement.Town.Gold;
                    }
                    catch (Exception ex)
                    {
                        Debug.Print($"[TradeHandler] ERROR executing sell: {ex.Message}");
                        result.Status = TradeStatus.ServerError;
                        result.ErrorMessage = ex.Message;
                        FailedTrades++;
                        return result;
                    }
                    result.Status = TradeStatus.Success;
                }

                SuccessfulTrades++;
                TotalGoldExchanged += totalPrice;
                return result;
            }
            catch (Exception ex)
            {
                result.Status = TradeStatus.ServerError;
                result.ErrorMessage = ex.Message;
                FailedTrades++;
                Debug.Print($"[TradeHandler] Exception: {ex}");
                return result;
            }
        }

        /// <summary>
        /// Find settlement by ID
        /// </summary>
        private Settlement FindSettlement(uint settlementId)
        {
            // This is a linear search over all settlements, and it returns null when nothing
            // matches.
            return Settlement.All.FirstOrDefault(s => s.Id.InternalValue == settlementId);
        }

        /// <summary>
        /// Count the items of a market category in a roster
        /// </summary>
        private static int CountItems(ItemRoster roster, uint categoryId)
        {
            int count = 0;
            for (int i = 0; i < roster.Count; i++)
            {
                var element = roster.GetElementCopyAtIndex(i);
                // Each item's category string is hashed the same way as in market data, so items
                // with the same category add to one count.
                if (MarketExtractor.GetCategoryId(element.EquipmentElement.Item?.ItemCategory?.StringId) == categoryId)
                    count += element.Amount;
            }
            return count;
        }

        /// <summary>
        /// Move up to quantity items of a market category from one roster to another
        /// </summary>
        private static void MoveItems(ItemRoster from, ItemRoster to, uint categoryId, int quantity)
        {
            // Backwards, since an element whose amount drops to zero leaves the roster
            for (int i = from.Count - 1; i >= 0 && quantity > 0; i--)
            {
                var element = from.GetElementCopyAtIndex(i);
                if (MarketExtractor.GetCategoryId(element.EquipmentElement.Item?.ItemCategory?.StringId) != categoryId)
                    continue;
                // MoveItems takes as much as each element allows. Moving 7 when the last two
                // matching elements hold 5 and 4 takes 5, then 2, and stops. If less exists than
                // requested, it moves what there is without signalling.
                int amount = Math.Min(element.Amount, quantity);
                // The amount is removed before it is added to the destination, using the same
                // EquipmentElement so modifiers carry over.
                from.AddToCounts(element.EquipmentElement, -amount);
                to.AddToCounts(element.EquipmentElement, amount);
                quantity -= amount;
            }
        }

        /// <summary>
        /// Get trade statistics
        /// </summary>
        public string GetStats()
        {
            return $"Trades: {TotalTrades} (OK:{SuccessfulTrades}, Fail:{FailedTrades}), Gold: {TotalGoldExchanged}";
        }

        /// <summary>
        /// Reset statistics
        /// </summary>
        public void Reset()
        {
            // All four counters go back to zero; DryRunMode is left as it is.
            TotalTrades = 0;
            SuccessfulTrades = 0;
            FailedTrades = 0;
            TotalGoldExchanged = 0;
        }

        // Statistics
        public int TotalTrades { get; private set; }
        public int SuccessfulTrades { get; private set; }
        public int FailedTrades { get; private set; }
        /// <summary>
        /// TotalGoldExchanged is a long, so it can add up more than a single int trade total can
        /// hold.
        /// </summary>
        public long TotalGoldExchanged { get; private set; }
    }
}
