/*
 * Builds network-syncable snapshots of town markets. For a fixed list of category string ids it
 * finds each registered ItemCategory, reads supply, demand and stock from the town's market data,
 * and prices one sample item of that category. Each result goes into a MarketState under a hashed
 * category id. GetCategoryId's hash is the shared key that TradeHandler also uses to match roster
 * items against market entries. ExtractAllTownMarkets repeats the snapshot for every town, keyed
 * by settlement id, and GetMarketSummary walks the same category list to build a text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Library;
using HeadlessCampaignServer.Sync;

namespace HeadlessCampaignServer.Economy
{
    /// <summary>
    /// Extracts market data from the game's Town.MarketData and converts to network-serializable MarketState.
    /// </summary>
    public static class MarketExtractor
    {
        // Important categories to track (ordered by priority/size)
        private static readonly string[] ImportantCategories = new[]
        {
            // Food (high volume)
            "grain", "fish", "meat", "butter", "cheese", "olives", "date_fruit", "grapes",
            // Drink
            "beer", "wine",
            // Mounts (high value)
            "horse", "war_horse", "mule",
            // Livestock
            "cow", "sheep", "hog",
            // Raw materials
            "iron", "hardwood", "leather", "linen", "cotton", "wool", "clay", "salt",
            // Luxury (high value)
            "velvet", "jewelry", "spice", "fur", "silver",
            // Other
            "pottery", "tools"
        };

        // Cache item category string IDs to hashes
        private static readonly Dictionary<string, uint> _categoryIdCache = new Dictionary<string, uint>();

        /// <summary>
        /// Get or compute item category ID from string
        /// </summary>
        public static uint GetCategoryId(string stringId)
        {
            // Null or empty ids map to 0 without touching the cache; CountItems and MoveItems
            // reach this case for items that have no category.
            if (string.IsNullOrEmpty(stringId))
                return 0;

            // Each string is hashed once and the value is kept, so later calls for the same id
            // return the same number from the dictionary.
            if (!_categoryIdCache.TryGetValue(stringId, out uint id))
            {
                // The signed hash is reinterpreted as unsigned with all 32 bits kept, so a hash of
                // -1 becomes 4294967295.
                id = (uint)stringId.GetHashCode();
                _categoryIdCache[stringId] = id;
            }
            return id;
        }

        /// <summary>
        /// Extract market state from a town
        /// </summary>
        public static MarketState ExtractFromTown(Town town)
        {
            if (town == null)
                return null;

            // SettlementId falls back to 0 when the town has no settlement, which makes
            // ExtractAllTownMarkets drop the state. LastUpdateTick holds campaign time in whole
            // hours, because the cast drops the fraction: 1234.7 hours becomes 1234.
            var state = new MarketState
            {
                SettlementId = (uint)(town.Settlement?.Id.InternalValue ?? 0),
                TownGold = town.Gold,
                Version = 0, // Will be set by caller
                LastUpdateTick = (long)CampaignTime.Now.ToHours
            };

            var marketData = town.MarketData;
            // Without market data the state still carries id, gold and tick, but no categories.
            if (marketData == null)
                return state;

            // Iterate through important categories
            foreach (var categoryId in ImportantCategories)
            {
                // Categories missing from the object manager are skipped, so a state can hold
                // fewer entries than the list.
                var category = FindItemCategory(categoryId);
                if (category == null)
                    continue;

                // A failure in one category is logged and only that category is left out; the rest
                // of the state is still built.
                try
                {
                    var catData = ExtractCategoryData(town, marketData, category);
                    state.SetCategoryData(catData.CategoryId, catData);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[MarketExtractor] Error extracting {categoryId}: {ex.Message}");
                }
            }

            return state;
        }

        /// <summary>
        /// Extract data for a single category
        /// </summary>
        private static MarketCategoryData ExtractCategoryData(Town town, TownMarketData marketData, ItemCategory category)
        {
            var itemData = marketData.GetCategoryData(category);
            
            // Get prices - create a sample item from this category
            var sampleItem = GetSampleItem(category);
            // Both prices stay 0 when no item of the category exists.
            int buyPrice = 0;
            int sellPrice = 0;
            
            if (sampleItem != null)
            {
                // Prices come from a single item, the first one in the manager's list with this
                // category. The false and true flags give the two prices that TradeHandler later
                // charges as BuyPrice and SellPrice.
                buyPrice = town.GetItemPrice(sampleItem, null, false);
                sellPrice = town.GetItemPrice(sampleItem, null, true); // sellFromPlayer = true
            }

            // CategoryId is hashed through GetCategoryId, so it matches the ids in trade messages
            // and in roster counts.
            return new MarketCategoryData
            {
                CategoryId = GetCategoryId(category.StringId),
                Supply = itemData.Supply,
                Demand = itemData.Demand,
                InStore = itemData.InStore,
                InStoreValue = itemData.InStoreValue,
                BuyPrice = buyPrice,
                SellPrice = sellPrice
            };
        }

        /// <summary>
        /// Find item category by string ID
        /// </summary>
        private static ItemCategory FindItemCategory(string stringId)
        {
            var mbObjectManager = MBObjectManager.Instance;
            if (mbObjectManager == null)
                return null;

            // This is a linear scan over every registered category, and ExtractFromTown runs it
            // once per listed category for each town.
            var categories = mbObjectManager.GetObjectTypeList<ItemCategory>();
            foreach (var cat in categories)
            {
                if (cat.StringId == stringId)
                    return cat;
            }
            return null;
        }

        /// <summary>
        /// Get a sample item from a category for pricing
        /// </summary>
        private static ItemObject GetSampleItem(ItemCategory category)
        {
            var mbObjectManager = MBObjectManager.Instance;
            if (mbObjectManager == null)
                return null;

            // This scans the full item list and returns the first match in manager order, or null
            // if the category has no items.
            var items = mbObjectManager.GetObjectTypeList<ItemObject>();
            foreach (var item in items)
            {
                if (item.ItemCategory == category)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Extract markets for all towns
        /// </summary>
        public static Dictionary<uint, MarketState> ExtractAllTownMarkets()
        {
            var result = new Dictionary<uint, MarketState>();

            // Without a running campaign an empty dictionary is returned.
            if (Campaign.Current == null)
                return result;

            foreach (var town in Town.AllTowns)
            {
                if (town == null)
                    continue;

                var state = ExtractFromTown(town);
                // States with id 0 are dropped; if two towns yield the same id, the later one
                // overwrites the earlier.
                if (state != null && state.SettlementId != 0)
                {
                    result[state.SettlementId] = state;
                }
            }

            Debug.Print($"[MarketExtractor] Extracted {result.Count} town markets");
            return result;
        }

        /// <summary>
        /// Get market summary for logging
        /// </summary>
        public static string GetMarketSummary(Town town)
        {
            if (town == null)
                return "null";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== Market: {town.Name} ===");
            sb.AppendLine($"Gold: {town.Gold}");
            sb.AppendLine($"Prosperity: {town.Prosperity:F0}");

            var marketData = town.MarketData;
            if (marketData != null)
            {
                int totalItems = 0;
                int totalValue = 0;

                foreach (var categoryId in ImportantCategories)
                {
                    var category = FindItemCategory(categoryId);
                    if (category == null)
                        continue;

                    var data = marketData.GetCategoryData(category);
                    // Only stocked categories are printed, and the totals add the same values, so
                    // the total equals the sum of the printed lines.
                    if (data.InStore > 0)
                    {
                        totalItems += data.InStore;
                        totalValue += data.InStoreValue;
                        sb.AppendLine($"  {categoryId}: {data.InStore} items (value: {data.InStoreValue})");
                    }
                }

                sb.AppendLine($"Total: {totalItems} items, value: {totalValue}");
            }

            return sb.ToString();
        }
    }
}
