// Stand-in for the game's card model (Assembly-CSharp): the card asset CardDataNew with its
// nested data blocks, the runtime card, and the description builder. Plain bodies.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public class CardDataNew : ScriptableObject
{
    public string id;
    public string cardName;
    public Enums.CardClass cardClass;
    public Enums.CardType[] cardTypes;
    public int energyCost;
    public ItemData item;
    public ItemData itemEnchantment;
    // Unity's serializer gives a new asset its nested blocks.
    public Cards.Data.UpgradeData upgrade = new Cards.Data.UpgradeData();
    public Cards.Data.DescriptionData description = new Cards.Data.DescriptionData();
    public Cards.Data.CardManagementData cardManagement = new Cards.Data.CardManagementData();
    public Cards.Data.SoundData sounds = new Cards.Data.SoundData();
}

namespace Cards
{
    public class SpecialValueData
    {
        public Enums.SpecialValueModifierName name;
        public float multiplier;
    }

    public class CardRealtimeData
    {
        public CardDataNew Data;
        public string Id;
        public string CardName;
        public string Fluff;
        public string DescriptionNormalized;
        public string UpgradedFrom;
        public Enums.CardUpgraded CardUpgraded;
        public Enums.CardClass CardClass;
        public int EnergyCost;
        public ItemData Item;
        public ItemData ItemEnchantment;

        public CardRealtimeData(CardDataNew data, string id)
        {
            Data = data;
            Id = id;
            CardName = data.cardName;
            CardClass = data.cardClass;
            EnergyCost = data.energyCost;
            Item = data.item;
            ItemEnchantment = data.itemEnchantment;
            if (data.upgrade != null)
            {
                UpgradedFrom = data.upgrade.upgradedFrom;
                CardUpgraded = data.upgrade.cardUpgraded;
            }
        }

        // Finishes the card once every card is loaded.
        public void PostInit()
        {
            if (string.IsNullOrEmpty(CardName)) CardName = Id;
        }

        public List<Enums.CardType> GetCardTypes() { return Data.cardTypes == null ? new List<Enums.CardType>() : Data.cardTypes.ToList(); }
    }
}

namespace Cards.Data
{
    public class UpgradeData
    {
        public string upgradedFrom;
        public Enums.CardUpgraded cardUpgraded;
        public CardDataNew upgradesToRare;
    }

    public class DescriptionData
    {
        public string descriptionId;
        public string[] preDescriptionArgs;
        public string[] descriptionArgs;
        public string[] postDescriptionArgs;
        public Sprite Sprite;
    }

    public class CardManagementData
    {
        public CardDataNew[] addCardList;
    }

    public class SoundData
    {
        public AudioClip soundHit;
        public AudioClip soundRelease;
        public AudioClip soundReleaseFemale;

        public AudioClip GetSoundHit() { return soundHit; }

        // A female hero or NPC gets the female release when there is one.
        public AudioClip GetSoundRelease(Hero hero, NPC npc)
        {
            bool female = hero != null ? hero.HeroData?.HeroSubClass != null && hero.HeroData.HeroSubClass.Female : npc?.NpcData != null && npc.NpcData.Female;
            return female && soundReleaseFemale != null ? soundReleaseFemale : soundRelease;
        }
    }
}

namespace Cards.Utility
{
    public static class CardDescriptionUtility
    {
        // Builds the card's text from its description data and, for an item that sets an aura's
        // charges, the "your X" line; the result is cached by card id.
        public static void SetDescriptionNew(CardRealtimeData card, bool forceDescription, Character character, bool includeInSearch)
        {
            Dictionary<string, string> cache = Globals.Instance.CardsDescriptionNormalized;
            string cached;
            if (!forceDescription && cache.TryGetValue(card.Id, out cached)) { card.DescriptionNormalized = cached; return; }
            StringBuilder sb = new StringBuilder();
            Data.DescriptionData d = card.Data.description;
            if (d != null)
            {
                if (d.preDescriptionArgs != null && d.preDescriptionArgs.Length > 0) sb.Append(string.Join(" ", d.preDescriptionArgs)).Append(' ');
                if (!string.IsNullOrEmpty(d.descriptionId))
                    sb.Append(string.Format(Texts.Instance.GetText(d.descriptionId, "cards"), (d.descriptionArgs ?? new string[0]).Cast<object>().ToArray()));
                if (d.postDescriptionArgs != null && d.postDescriptionArgs.Length > 0) sb.Append(' ').Append(string.Join(" ", d.postDescriptionArgs));
            }
            ItemData it = card.ItemEnchantment ?? card.Item;
            if (it != null && it.AuraCurseSetted != null)
                sb.Append(' ').Append(string.Format(Texts.Instance.GetText("cardsXEqualsYour", ""), "<sprite name=" + it.AuraCurseSetted.ACName + ">"));
            card.DescriptionNormalized = sb.ToString().Trim();
            cache[card.Id] = card.DescriptionNormalized;
        }
    }
}
