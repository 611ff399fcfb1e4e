/*
 * Builds a new clan, hero and lord party for a joining player in the running campaign, taking
 * name, culture, banner, body and gender from the client's CharacterData. Where a field is missing
 * or will not parse, it uses the player's connection name, a derived name or a random value
 * instead. CreatePlayerParty works in a fixed order: pick the culture, pick a town as home, create
 * and name the clan, create the hero from a lord template, make the hero clan leader, then spawn
 * the party at a checked map position. An unloaded campaign, a missing culture, template or party,
 * or any uncaught exception ends the method with null, so callers must test the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Localization;
using CampaignTime = TaleWorlds.CampaignSystem.CampaignTime;
using HeadlessCampaignServer.Coop;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Coop
{
    /// <summary>
    /// Creates real player party slots on the dedicated server using Bannerlord's native party system.
    /// Each connecting player gets their own full clan/hero/party.
    /// </summary>
    public static class PlayerPartyFactory
    {
        /// <summary>
        /// Character data received from connecting player.
        /// </summary>
        public class CharacterData
        {
            /// <summary>
            /// Every string here is optional. CreatePlayerParty treats null or empty as absent and
            /// falls back for that field alone, so one bad field does not discard the others.
            /// IsFemale false leaves the template's gender unchanged.
            /// </summary>
            public string HeroName { get; set; }
            public string ClanName { get; set; }
            public string ClanShortName { get; set; }
            public string BannerCode { get; set; }
            public string CultureId { get; set; }
            public string BodyProperties { get; set; }
            public bool IsFemale { get; set; }
        }

        /// <summary>
        /// Result of player party creation.
        /// </summary>
        public class PlayerPartyResult
        {
            /// <summary>
            /// All three members are set together on success. The method returns null rather than a
            /// result with some members missing.
            /// </summary>
            public Hero Hero { get; set; }
            public Clan Clan { get; set; }
            public MobileParty Party { get; set; }
        }

        /// <summary>
        /// Create a full player party using the player's character data.
        /// Uses the player's chosen name, culture, banner, and body.
        /// Falls back to random if data is null or invalid.
        /// </summary>
        public static PlayerPartyResult CreatePlayerParty(
            CharacterData data,
            string playerName,
            float spawnX,
            float spawnY)
        {
            // The whole body sits inside one try, so an unexpected exception from any engine call
            // is logged with its stack trace and becomes a null return rather than escaping to the
            // caller.
            try
            {
                if (Campaign.Current == null)
                {
                    Debug.Print("[PlayerPartyFactory] Campaign not loaded!", 0, Debug.DebugColor.Red);
                    return null;
                }

                // --- Step 0: Determine culture from player data or fallback ---
                bool hasPlayerData = data != null;

                // The culture is looked up by string id. An unknown id leaves culture null, which
                // sends the code to the random pick below.
                CultureObject culture = null;
                if (hasPlayerData && !string.IsNullOrEmpty(data.CultureId))
                {
                    culture = MBObjectManager.Instance.GetObject<CultureObject>(data.CultureId);
                    if (culture != null)
                    {
                        Debug.Print($"[PlayerPartyFactory] Using player's culture: {data.CultureId}", 0, Debug.DebugColor.Red);
                    }
                }

                if (culture == null)
                {
                    // Only cultures that can field a lord party are candidates: each needs a basic
                    // troop and a default party template and must not be a bandit culture.
                    // MBRandom.RandomInt(count) then picks an index from 0 to count - 1.
                    var validCultures = MBObjectManager.Instance.GetObjectTypeList<CultureObject>()
                        .Where(c => c.BasicTroop != null
                                 && c.DefaultPartyTemplate != null
                                 && !c.IsBandit)
                        .ToList();

                    if (validCultures.Count == 0)
                    {
                        Debug.Print("[PlayerPartyFactory] No valid cultures found!", 0, Debug.DebugColor.Red);
                        return null;
                    }

                    culture = validCultures[MBRandom.RandomInt(validCultures.Count)];
                    Debug.Print($"[PlayerPartyFactory] Fallback culture: {culture.StringId}", 0, Debug.DebugColor.Red);
                }

                // The home is the first town of the chosen culture, otherwise the first town of
                // any culture. If the map has no towns at all, First throws and the outer catch
                // returns null.
                var settlement = Settlement.All.FirstOrDefault(s => s.IsTown && s.Culture == culture)
                              ?? Settlement.All.First(s => s.IsTown);

                // --- Step 1: Create clan ---
                string heroName = (hasPlayerData && !string.IsNullOrEmpty(data.HeroName))
                    ? data.HeroName : playerName;

                // safeName lowercases the name and turns spaces into underscores, so "Ser Aldric"
                // becomes "ser_aldric". The clan id then adds a random number from 0 to 999, for
                // example "player_clan_ser_aldric_42".
                string safeName = heroName.ToLower().Replace(" ", "_");
                string stringId = "player_clan_" + safeName + "_" + MBRandom.RandomInt(1000);

                Clan clan = Clan.CreateClan(stringId);

                // Defaults: the clan is called "<hero>'s Warband", and its short name is the
                // hero's name itself.
                string clanName = (hasPlayerData && !string.IsNullOrEmpty(data.ClanName))
                    ? data.ClanName : heroName + "'s Warband";
                string clanShort = (hasPlayerData && !string.IsNullOrEmpty(data.ClanShortName))
                    ? data.ClanShortName : heroName;

                clan.ChangeClanName(new TextObject(clanName, null), new TextObject(clanShort, null));
                clan.Culture = culture;

                // Apply player banner
                if (hasPlayerData && !string.IsNullOrEmpty(data.BannerCode))
                {
                    try
                    {
                        // The Banner constructor parses the code. If it throws, a random banner is
                        // used instead, so every branch leaves the clan with a banner.
                        clan.Banner = new Banner(data.BannerCode);
                        Debug.Print($"[PlayerPartyFactory] Applied player banner ({data.BannerCode.Length} chars)", 0, Debug.DebugColor.Red);
                    }
                    catch (Exception ex)
                    {
                        Debug.Print($"[PlayerPartyFactory] Banner parse error: {ex.Message}, using random", 0, Debug.DebugColor.Red);
                        clan.Banner = Banner.CreateRandomClanBanner();
                    }
                }
                else
                {
                    clan.Banner = Banner.CreateRandomClanBanner();
                }

                Debug.Print($"[PlayerPartyFactory] Clan: '{clanName}' ({stringId}), culture={culture.StringId}", 0, Debug.DebugColor.Red);

                // --- Step 2: Create hero ---
                var lordTemplate = culture.LordTemplates
                    .FirstOrDefault(t => t.Occupation == Occupation.Lord) ?? culture.BasicTroop;

                // lordTemplate is the culture's first template with the Lord occupation, otherwise
                // its basic troop. It is null only when the culture has neither.
                if (lordTemplate == null)
                {
                    Debug.Print("[PlayerPartyFactory] No lord template found!", 0, Debug.DebugColor.Red);
                    return null;
                }

                // The hero is created from the template in the home settlement and is placed in
                // the new clan, with an age from MBRandom.RandomInt(25, 35).
                Hero hero = HeroCreator.CreateSpecialHero(
                    lordTemplate,
                    settlement,
                    clan,
                    null,
                    MBRandom.RandomInt(25, 35)
                );

                // Both names are overwritten with heroName, replacing whatever name the template
                // produced. The hero developer is then initialized, the hero is made active and
                // given 5000 gold to start.
                hero.SetName(new TextObject(heroName, null), new TextObject(heroName, null));
                hero.HeroDeveloper.InitializeHeroDeveloper();
                hero.ChangeState(Hero.CharacterStates.Active);
                hero.ChangeHeroGold(5000);

                // Apply body properties from player
                if (hasPlayerData && !string.IsNullOrEmpty(data.BodyProperties))
                {
                    try
                    {
                        BodyProperties bp;
                        // FromString returns false on malformed text, which keeps the template
                        // body. Only the static part of the parsed properties is copied onto the
                        // hero.
                        if (BodyProperties.FromString(data.BodyProperties, out bp))
                        {
                            hero.StaticBodyProperties = bp.StaticProperties;
                            Debug.Print("[PlayerPartyFactory] Applied player body properties", 0, Debug.DebugColor.Red);
                        }
                        else
                        {
                            Debug.Print("[PlayerPartyFactory] Could not parse body properties, using template defaults", 0, Debug.DebugColor.Red);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.Print($"[PlayerPartyFactory] BodyProperties error: {ex.Message}", 0, Debug.DebugColor.Red);
                    }
                }

                // Set gender if female
                if (hasPlayerData && data.IsFemale)
                {
                    try
                    {
                        // Gender is set through reflection. The code tries a writable
                        // Hero.IsFemale first and, if there is none, a writable
                        // CharacterObject.IsFemale. Any exception is logged and creation goes on.
                        var isFemaleProp = typeof(Hero).GetProperty("IsFemale");
                        if (isFemaleProp != null && isFemaleProp.CanWrite)
                            isFemaleProp.SetValue(hero, true);
                        else
                        {
                            var charIsFemaleProp = typeof(CharacterObject).GetProperty("IsFemale");
                            if (charIsFemaleProp != null && charIsFemaleProp.CanWrite)
                                charIsFemaleProp.SetValue(hero.CharacterObject, true);
                        }
                        Debug.Print("[PlayerPartyFactory] Set hero gender: Female", 0, Debug.DebugColor.Red);
                    }
                    catch (Exception ex)
                    {
                        Debug.Print($"[PlayerPartyFactory] Gender set error (non-critical): {ex.Message}", 0, Debug.DebugColor.Red);
                    }
                }

                Debug.Print($"[PlayerPartyFactory] Hero: '{hero.Name}', age={hero.Age}", 0, Debug.DebugColor.Red);

                // --- Step 3: Create LordPartyComponent party ---
                clan.SetLeader(hero);

                // Set home settlement on clan (if writable)
                try
                {
                    // HomeSettlement is written only when the property has a setter. Any failure
                    // is swallowed, so the clan keeps whatever home the engine gave it.
                    var homeProp = typeof(Clan).GetProperty("HomeSettlement");
                    if (homeProp != null && homeProp.CanWrite)
                        homeProp.SetValue(clan, settlement);
                }
                catch { }

                // Validate spawn position
                var spawnPoint = new Vec2(spawnX, spawnY);
                // A spawn point is used only when both coordinates lie in (0, 1200]. For example
                // (0, 500) or (1300, 40) is replaced by the home settlement's position.
                if (spawnX <= 0 || spawnY <= 0 || spawnX > 1200 || spawnY > 1200)
                {
                    spawnPoint = settlement.GetPosition2D;
                    Debug.Print($"[PlayerPartyFactory] Invalid spawn, using settlement: ({spawnPoint.x:F1}, {spawnPoint.y:F1})", 0, Debug.DebugColor.Red);
                }

                var position = new CampaignVec2(spawnPoint, true);

                // The party id ends in the hero's object id, so two players with the same name
                // still get different party ids.
                MobileParty party = LordPartyComponent.CreateLordParty(
                    "player_" + safeName + "_" + hero.Id.InternalValue,
                    hero,
                    position,
                    0f,
                    null,
                    hero
                );

                // A null party ends creation. The clan and hero made earlier are left as they are.
                if (party == null)
                {
                    Debug.Print("[PlayerPartyFactory] CreateLordParty returned null!", 0, Debug.DebugColor.Red);
                    return null;
                }

                // MemberRoster is read with ?. and ?? 0, so the log shows 0 troops when the roster
                // is null.
                Debug.Print($"[PlayerPartyFactory] Party: '{party.Name}', " +
                           $"troops={party.MemberRoster?.TotalManCount ?? 0}, " +
                           $"pos=({party.GetPosition2D.x:F1}, {party.GetPosition2D.y:F1})", 0, Debug.DebugColor.Red);

                // --- Success ---
                var result = new PlayerPartyResult
                {
                    Hero = hero,
                    Clan = clan,
                    Party = party
                };

                Debug.Print("[PlayerPartyFactory] SUCCESS: '" + heroName + "' → Clan '" + clanName +
                            "' (" + culture.StringId + "), Party '" + party.Name +
                            "' (" + (party.MemberRoster?.TotalManCount ?? 0) + " troops), " +
                            "Banner: " + (hasPlayerData && !string.IsNullOrEmpty(data.BannerCode) ? "player's" : "random"),
                            0, Debug.DebugColor.Red);

                return result;
            }
            catch (Exception ex)
            {
                // This is the catch-all for the try at the top. It logs the message and the stack
                // trace, then returns null.
                Debug.Print($"[PlayerPartyFactory] FATAL ERROR: {ex.Message}", 0, Debug.DebugColor.Red);
                Debug.Print($"[PlayerPartyFactory] Stack: {ex.StackTrace}", 0, Debug.DebugColor.Red);
                return null;
            }
        }
    }
}
