// Stand-in for the game's data classes (Assembly-CSharp): the ScriptableObjects that the
// content plug-in imports into, with only the members it names. Plain bodies.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Enums
{
    public enum EventActivation { None, BeginTurn, EndTurn, BeginCombat, CastCard, Hit, Damaged, Killed }
    public enum CombatScrollEffectType { Damage, Heal, Aura, Curse, Block, Energy, Trait, Item }
    public enum SpecialValueModifierName { None, AuracurseSetCharges, AuracurseCharges, RuneCharges }
    public enum CardUpgraded { No, A, B, Rare }
    public enum CardType { None, Attack, Skill, Spell, Defense, Healing, Ranged_Attack, Enchantment }
    public enum CardClass { Warrior, Mage, Healer, Scout, Item, Special, Monster, None }
    public enum HeroClass { Warrior, Mage, Healer, Scout, None }
}

public struct SpecialValues
{
    public bool Use;
    public Enums.SpecialValueModifierName Name;
    public float Multiplier;
}

public class AuraCurseData : ScriptableObject
{
    public string Id;
    public string ACName;
}

public class KeyNotesData : ScriptableObject
{
    public string Id;
}

public class TraitData : ScriptableObject
{
    public string Id;
    public string TraitName;
    public string Description;
    public CardDataNew TraitCard;
    public List<KeyNotesData> KeyNotes;
    public List<Enums.EventActivation> Activations;

    // The game's own name and description texts.
    public void SetNameAndDescription()
    {
        string n = Texts.Instance.GetText(Id, "");
        if (!string.IsNullOrEmpty(n)) TraitName = n;
        string d = Texts.Instance.GetText(Id + "_description", "");
        if (!string.IsNullOrEmpty(d)) Description = d;
    }

    public bool ActivatesOn(Enums.EventActivation theEvent) { return Activations != null && Activations.Contains(theEvent); }
}

public class HeroCards
{
    public CardDataNew Card;
    public int UnitsInDeck;
}

public class SubClassData : ScriptableObject
{
    public string Id;
    public string SubClassName;
    public string CharacterName;
    public string SourceCharacterName;
    public Enums.HeroClass HeroClass;
    public Enums.HeroClass HeroClassSecondary = Enums.HeroClass.None;
    public Enums.HeroClass HeroClassThird = Enums.HeroClass.None;
    public bool Blocked;
    public bool MainCharacter;
    public bool InitialUnlock;
    public bool Female;
    public ItemData Item;
    public TraitData Trait0, Trait1A, Trait1B, Trait2A, Trait2B, Trait3A, Trait3B, Trait4A, Trait4B;
    public HeroCards[] Cards;
    public HeroCards[] CardsSingularity;
    public Sprite SpritePortrait, SpritePortraitGrande, SpriteSilueta, SpriteSiluetaGrande, SpriteBorder, SpriteBorderLocked;
    public GameObject GameObjectAnimated;

    // 0 for the starting trait, 1 to 4 for the level traits, -1 for a trait the subclass lacks.
    public int GetTraitLevel(string traitName)
    {
        TraitData[] byLevel = { Trait0, Trait1A, Trait1B, Trait2A, Trait2B, Trait3A, Trait3B, Trait4A, Trait4B };
        for (int i = 0; i < byLevel.Length; i++)
            if (byLevel[i] != null && string.Equals(byLevel[i].Id, traitName, StringComparison.OrdinalIgnoreCase)) return (i + 1) / 2;
        return -1;
    }
}

public class ItemData : ScriptableObject
{
    public string Id;
    public Enums.EventActivation Activation;
    public AuraCurseData AuraCurseSetted;
    public AuraCurseData AuracurseGain1;
    public int AuracurseGainValue1;
    public SpecialValues AuracurseGain1SpecialValue, AuracurseGain2SpecialValue, AuracurseGain3SpecialValue;
    public SpecialValues DttSpecialValues1, DttSpecialValues2, HealQuantitySpecialValue;
    public CardDataNew CardToGain;
    public List<CardDataNew> CardToGainList;
    public AudioClip ItemSound;
    public Sprite SpriteBossDrop;

    // The game's value before any modifier.
    public int GetModifiedValue(int value, SpecialValues specialValues, ItemData itemData, Character target) { return value; }
}

public class NPCData : ScriptableObject
{
    public string Id;
    public string NPCName;
    public bool Female;
    public GameObject GameObjectAnimated;
}

public class SkinData : ScriptableObject
{
    public string SkinId;
    public SubClassData SkinSubclass;
    public Sprite SpritePortrait;
    public GameObject SkinGo;
}

public class PerkData : ScriptableObject { }
public class PerkNodeData : ScriptableObject { }
public class LootData : ScriptableObject { }
public class CardbackData : ScriptableObject { }
public class PackData : ScriptableObject { }
public class EventData : ScriptableObject { }
public class EventRequirementData : ScriptableObject { }
public class CombatData : ScriptableObject { }
public class ZoneData : ScriptableObject { }
public class ChallengeTrait : ScriptableObject { }
public class ChallengeData : ScriptableObject { }
public class CorruptionPackData : ScriptableObject { }
public class CardPlayerPackData : ScriptableObject { }
public class CardPlayerPairsPackData : ScriptableObject { }
public class CinematicData : ScriptableObject { }
