// Stand-in for the game's battle classes (Assembly-CSharp): characters, the match manager and its
// coroutines, traits and items, with only the members the plug-in names and plain bodies.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cards;
using UnityEngine;

public static class BattleMatch
{
    public enum DeckType { Deck, Hand }
    public class Team : List<Character> { }
}

public class BattleCards
{
    private readonly Dictionary<BattleMatch.DeckType, List<string>> piles = new Dictionary<BattleMatch.DeckType, List<string>>
    {
        { BattleMatch.DeckType.Deck, new List<string>() }, { BattleMatch.DeckType.Hand, new List<string>() },
    };

    public List<string> GetPile(BattleMatch.DeckType type) { return piles[type]; }
}

public class HeroData
{
    public SubClassData HeroSubClass;
}

public class Character
{
    public string Id;
    public string[] Traits = new string[0];
    public List<string> Cards = new List<string>();
    public BattleCards BattleCards = new BattleCards();
    public CharacterItem HeroItem;
    private readonly Dictionary<string, int> auraCharges = new Dictionary<string, int>();
    private readonly Trait trait = new Trait();

    public string SourceName { get { return Id; } }

    public int GetDrawCardsTurn() { return 5; }
    public bool HasEffectSkipsTurn() { return false; }
    public int GetAuraCharges(string id) { int n; return id != null && auraCharges.TryGetValue(id, out n) ? n : 0; }
    public int EffectCharges(string effect) { return GetAuraCharges(effect); }

    public void SetAuraTrait(Character theCaster, string auracurse, int charges, bool fromTrait)
    {
        if (auracurse != null) auraCharges[auracurse] = GetAuraCharges(auracurse) + charges;
    }

    public virtual void BeginTurn() { BeginTurnPerks(); }
    public virtual void BeginTurnPerks() { }

    // Fires the character's traits that activate on the event.
    public bool ActivateTrait(Enums.EventActivation theEvent, Character target, int auxInt, string auxString)
    {
        bool any = false;
        foreach (string id in Traits)
        {
            TraitData td = Globals.Instance.GetTraitData(id, this);
            if (td == null || !td.ActivatesOn(theEvent)) continue;
            trait.DoTrait(id, theEvent, this, target, auxInt, auxString, null);
            any = true;
        }
        return any;
    }

    public void ActivateItem(Enums.EventActivation theEvent, Character target, int auxInt, string auxString) { }
    public void FinishSetEvent(Enums.EventActivation theEvent) { }

    public void SetEvent(Enums.EventActivation theEvent, Character target = null, int auxInt = 0, string auxString = "")
    {
        ActivateTrait(theEvent, target, auxInt, auxString);
        ActivateItem(theEvent, target, auxInt, auxString);
        FinishSetEvent(theEvent);
    }
}

public class Hero : Character
{
    public HeroData HeroData;
    public string SubclassName;

    // Writes the trait into its level's slot when that slot is free.
    public void AssignTrait(string traitName)
    {
        int level = HeroData.HeroSubClass.GetTraitLevel(traitName);
        if (level < 0 || level >= Traits.Length) return;
        if (string.IsNullOrEmpty(Traits[level])) Traits[level] = traitName;
    }

    public override void BeginTurn() { base.BeginTurn(); }
    public override void BeginTurnPerks() { }
}

public class NPC : Character
{
    public NPCData NpcData;
    public override void BeginTurnPerks() { }
}

public class CharacterItem : MonoBehaviour
{
    public bool IsDying;
    public Transform CharImageT;
    public void ScrollCombatText(string text, Enums.CombatScrollEffectType type) { }
}

public class EffectsManager
{
    public static EffectsManager Instance = new EffectsManager();
    public void PlayEffectAC(string effect, bool isHero, Transform target, bool flip, float delay, bool sound) { }
}

public class NewTurn
{
    public void CantDraw(string name) { }
    public void PassTurn(string name) { }
}

public class Trait
{
    // Traits that fire once between two card casts.
    private List<string> restrictedTraits = new List<string> { "warmaiden" };

    // The game's dispatch: the Trait method named by the canonical id, by reflection.
    public void DoTrait(string _trait, Enums.EventActivation _theEvent, Character _character, Character _target, int _auxInt, string _auxString, CardRealtimeData _castedCard)
    {
        string id = Globals.Instance.GetCanonicalTraitId(_trait, _character);
        if (_character != null && restrictedTraits.Contains(id) && MatchManager.Instance.ItemTraitsActivatedSinceLastCardCast.Contains(id + _character.SourceName)) return;
        // A failing trait is swallowed.
        try { GetType().GetMethod(id)?.Invoke(this, new object[] { _theEvent, _character, _target, _auxInt, _auxString, _castedCard, id }); }
        catch { }
    }

    public void warmaiden(Enums.EventActivation theEvent, Character character, Character target, int auxInt, string auxString, CardRealtimeData castedCard, string trait)
    {
        if (character == null) return;
        character.SetAuraTrait(character, "powerful", 1, true);
        MatchManager.Instance?.ItemTraitsActivatedSinceLastCardCast.Add(trait + character.SourceName);
    }
}

public class Item
{
    // Applies the item's first aura gain to the target, through GetModifiedValue as the game calls it.
    public void DoItemData(Character target, string itemName, int auxInt, CardRealtimeData cardItem, string itemType,
        ItemData itemData, Character character, int order, CardRealtimeData castedCard, Enums.EventActivation theEvent)
    {
        int value = itemData.GetModifiedValue(itemData.AuracurseGainValue1, itemData.AuracurseGain1SpecialValue, null, null);
        if (target != null && itemData.AuracurseGain1 != null) target.SetAuraTrait(character, itemData.AuracurseGain1.Id, value, false);
    }
}

public class MatchManager : MonoBehaviour
{
    public static MatchManager Instance;
    public bool waitingDeathScreen;
    public bool waitingTutorial;
    public List<string> ItemTraitsActivatedSinceLastCardCast = new List<string>();
    private readonly BattleMatch.Team teamHero = new BattleMatch.Team();
    private readonly BattleMatch.Team teamNPC = new BattleMatch.Team();
    private Character theHero;
    private Character theNPC;
    private string gameStatus = "";
    private int currentRound;
    private int heroActive = -1;
    private bool waitExecution;
    private bool waitingKill;
    private List<string> eventList = new List<string>();
    private List<string> ctQueue = new List<string>();
    private int generatedCardTimes;
    private bool heroTurn;
    private int cardsWaitingForReset;
    private NewTurn newTurnScript = new NewTurn();

    private void Awake() { Instance = this; }

    public BattleMatch.Team GetTeamHero() { return teamHero; }
    public BattleMatch.Team GetTeamNPC() { return teamNPC; }

    // Sets the sides before the match starts.
    public void SetTeams(IEnumerable<Character> heroes, IEnumerable<Character> npcs)
    {
        teamHero.Clear();
        teamHero.AddRange(heroes);
        teamNPC.Clear();
        teamNPC.AddRange(npcs);
    }

    public IEnumerator Start()
    {
        NewGame();
        yield return null;
        IEnumerator begin = BeginMatch();
        while (begin.MoveNext()) yield return begin.Current;
    }

    private IEnumerator BeginMatch()
    {
        gameStatus = "BeginMatch";
        LoadTurnData();
        GenerateDecks();
        GenerateDecksNPCs();
        NET_ShareDecks(false);
        yield return null;
        FinishLoadTurnData();
        IEnumerator turn = NextTurnFunction();
        while (turn.MoveNext()) yield return turn.Current;
    }

    private IEnumerator NextTurnFunction()
    {
        currentRound++;
        ClearEventList();
        IEnumerator c = NextTurnContinue();
        while (c.MoveNext()) yield return c.Current;
    }

    private IEnumerator NextTurnContinue()
    {
        SetActiveCharacter(teamHero.FirstOrDefault());
        yield return null;
        IEnumerator c = NextTurnContinue2();
        while (c.MoveNext()) yield return c.Current;
    }

    private IEnumerator NextTurnContinue2()
    {
        theHero?.BeginTurn();
        yield return null;
        IEnumerator c = NextTurnContinue3();
        while (c.MoveNext()) yield return c.Current;
    }

    private IEnumerator NextTurnContinue3()
    {
        DealCards();
        heroTurn = true;
        SetEventCo(theHero, Enums.EventActivation.BeginTurn);
        yield return null;
        IEnumerator c = SetEventCoAction(theHero, Enums.EventActivation.BeginTurn);
        while (c.MoveNext()) yield return c.Current;
        NextTurnAfterClean();
    }

    private IEnumerator SetEventCoAction(Character theChar, Enums.EventActivation theEvent)
    {
        eventList.Add(theEvent.ToString());
        yield return null;
        theChar?.SetEvent(theEvent);
        eventList.Remove(theEvent.ToString());
    }

    public void NewGame() { gameStatus = "NewGame"; currentRound = 0; }
    public void LoadTurnData() { }
    public void FinishLoadTurnData() { }
    public void NextTurnAfterClean() { }
    public void SetEventCo(Character theChar, Enums.EventActivation theEvent) { }
    public void ClearEventList() { eventList.Clear(); }
    public void StopCoroutines() { }
    public void NET_ShareDecks(bool ContinueNewGame) { }

    public void SetActiveCharacter(Character character)
    {
        theHero = character;
        heroActive = teamHero.IndexOf(character);
        theNPC = teamNPC.FirstOrDefault();
    }

    public void GenerateDecks() { foreach (Character c in teamHero) FillDeck(c); }
    public void GenerateDecksNPCs() { foreach (Character c in teamNPC) FillDeck(c); }

    private static void FillDeck(Character c)
    {
        List<string> deck = c.BattleCards.GetPile(BattleMatch.DeckType.Deck);
        deck.Clear();
        deck.AddRange(c.Cards);
    }

    // Draws each hero's cards for the turn.
    public void DealCards()
    {
        foreach (Character c in teamHero)
        {
            List<string> deck = c.BattleCards.GetPile(BattleMatch.DeckType.Deck);
            for (int i = 0; i < c.GetDrawCardsTurn(); i++)
            {
                if (deck.Count == 0) { newTurnScript.CantDraw(c.SourceName); break; }
                c.BattleCards.GetPile(BattleMatch.DeckType.Hand).Add(deck[0]);
                deck.RemoveAt(0);
            }
        }
    }

    public void EndTurn(bool forceIt)
    {
        heroTurn = false;
        newTurnScript.PassTurn(theHero?.SourceName);
    }

    public void Update() { }
}
