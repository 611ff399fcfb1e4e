// Stand-in for the game's API (TaleWorlds.CampaignSystem.Settlements): settlements, towns and their
// market; only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Settlement : MBObjectBase
    {
        public static MBReadOnlyList<Settlement> All => new MBReadOnlyList<Settlement>(Campaign.Current?.Settlements.ToList() ?? new List<Settlement>());

        /// <summary>The settlement the main party is in.</summary>
        public static Settlement CurrentSettlement => MobileParty.MainParty?.CurrentSettlement;

        public TextObject Name { get; internal set; }
        public CultureObject Culture { get; internal set; }
        public Clan OwnerClan { get; internal set; }
        public Town Town { get; internal set; }
        public bool IsTown => Kind == "town";
        public bool IsCastle => Kind == "castle";
        public bool IsVillage => Kind == "village";
        public bool IsFortification => IsTown || IsCastle;
        public bool IsUnderSiege => false;
        public float Militia { get; internal set; }
        public float SettlementHitPoints => 1f;
        public Vec2 GetPosition2D { get; internal set; }

        /// <summary>The goods the settlement holds; a town's market sells from them.</summary>
        public ItemRoster ItemRoster { get; } = new ItemRoster();

        /// <summary>One ratio per wall section, for fortifications only.</summary>
        public MBList<float> SettlementWallSectionHitPointsRatioList =>
            IsFortification ? new MBList<float> { 1f, 1f, 1f } : null;

        internal string Kind;

        public override string ToString() => Name?.ToString() ?? StringId;
    }

    public struct ItemData
    {
        public float Supply;
        public float Demand;
        public int InStore;
        public int InStoreValue;
    }

    /// <summary>Supply and demand per item category of one town; the stock is counted from the town's goods.</summary>
    public class TownMarketData
    {
        internal readonly Dictionary<ItemCategory, ItemData> Categories = new Dictionary<ItemCategory, ItemData>();
        internal ItemRoster Goods;

        public ItemData GetCategoryData(ItemCategory itemCategory)
        {
            var data = Categories.TryGetValue(itemCategory, out var found) ? found : default;
            data.InStore = 0;
            for (int i = 0; i < (Goods?.Count ?? 0); i++)
            {
                var element = Goods.GetElementCopyAtIndex(i);
                if (element.EquipmentElement.Item.ItemCategory == itemCategory) data.InStore += element.Amount;
            }
            data.InStoreValue = data.InStore * itemCategory.BaseValue;
            return data;
        }

        /// <summary>Demand over supply, within half to three times.</summary>
        internal float PriceFactor(ItemCategory category)
        {
            var data = GetCategoryData(category);
            return Math.Max(0.5f, Math.Min(3f, (data.Demand + 1f) / (data.Supply + 1f)));
        }
    }

    public class Town
    {
        public static IEnumerable<Town> AllTowns => Settlement.All.Where(s => s.Town != null).Select(s => s.Town).ToList();

        public Settlement Settlement { get; internal set; }
        public TextObject Name => Settlement.Name;
        public int Gold { get; private set; }
        public float Prosperity { get; set; }
        public float FoodStocks { get; set; }
        public float Loyalty { get; set; }
        public float Security { get; set; }
        public MobileParty GarrisonParty => null;
        public TownMarketData MarketData { get; } = new TownMarketData();

        public void ChangeGold(int changeAmount)
        {
            Gold = Math.Max(0, Gold + changeAmount);
        }

        /// <summary>
        /// The item's value times the market's demand over supply; the town buys from a seller
        /// for less than it sells, and scarce stock makes buying dearer.
        /// </summary>
        public int GetItemPrice(ItemObject item, MobileParty tradingParty = null, bool isSelling = false)
        {
            var data = MarketData.GetCategoryData(item.ItemCategory);
            float price = item.Value * MarketData.PriceFactor(item.ItemCategory);
            if (isSelling) return Math.Max(1, (int)(price * 0.8f));
            if (data.InStore < 5) price *= 1.2f;
            return Math.Max(1, (int)Math.Ceiling(price * 1.1f));
        }
    }
}
