// Stand-in for the game's content holder and services (Assembly-CSharp): Globals with its private
// dictionaries and the content routine that fills them with a small set of the game's own content,
// Texts, AudioManager, PlayerManager, Functions, HeroClassicModeManager. Plain bodies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cards;
using UnityEngine;
using UnityEngine.U2D.Animation;

public class Globals : MonoBehaviour
{
    public static Globals Instance;

    public string CurrentLang = "en";
    public Dictionary<string, string> CardsDescriptionNormalized { get; private set; } = new Dictionary<string, string>();

    private Dictionary<string, TraitData> _TraitsSource = new Dictionary<string, TraitData>();
    private Dictionary<string, TraitData> _Traits = new Dictionary<string, TraitData>();
    private Dictionary<string, SubClassData> _SubClassSource = new Dictionary<string, SubClassData>();
    private Dictionary<string, SubClassData> _SubClass = new Dictionary<string, SubClassData>();
    private Dictionary<string, AuraCurseData> _AurasCursesSource = new Dictionary<string, AuraCurseData>();
    private Dictionary<string, AuraCurseData> _AurasCurses = new Dictionary<string, AuraCurseData>();
    private Dictionary<string, NPCData> _NPCsSource = new Dictionary<string, NPCData>();
    private Dictionary<string, NPCData> _NPCs = new Dictionary<string, NPCData>();
    private Dictionary<string, CardDataNew> _CardsSource = new Dictionary<string, CardDataNew>();
    private Dictionary<string, CardRealtimeData> _Cards = new Dictionary<string, CardRealtimeData>();
    private Dictionary<string, PerkData> _PerksSource = new Dictionary<string, PerkData>();
    private Dictionary<string, PerkNodeData> _PerksNodesSource = new Dictionary<string, PerkNodeData>();
    private Dictionary<string, LootData> _LootDataSource = new Dictionary<string, LootData>();
    private Dictionary<string, ItemData> _ItemDataSource = new Dictionary<string, ItemData>();
    private Dictionary<string, CardbackData> _CardbackDataSource = new Dictionary<string, CardbackData>();
    private Dictionary<string, SkinData> _SkinDataSource = new Dictionary<string, SkinData>();
    private Dictionary<string, PackData> _PackDataSource = new Dictionary<string, PackData>();
    private Dictionary<string, EventData> _Events = new Dictionary<string, EventData>();
    private Dictionary<string, EventRequirementData> _Requirements = new Dictionary<string, EventRequirementData>();
    private Dictionary<string, CombatData> _CombatDataSource = new Dictionary<string, CombatData>();
    private Dictionary<string, ZoneData> _ZoneDataSource = new Dictionary<string, ZoneData>();
    private Dictionary<string, ChallengeTrait> _ChallengeTraitsSource = new Dictionary<string, ChallengeTrait>();
    private Dictionary<string, ChallengeData> _WeeklyDataSource = new Dictionary<string, ChallengeData>();
    private Dictionary<string, CorruptionPackData> _CorruptionPackDataSource = new Dictionary<string, CorruptionPackData>();
    private Dictionary<string, CardPlayerPackData> _CardPlayerPackDataSource = new Dictionary<string, CardPlayerPackData>();
    private Dictionary<string, CardPlayerPairsPackData> _CardPlayerPairsPackDataSource = new Dictionary<string, CardPlayerPairsPackData>();
    private Dictionary<string, CinematicData> _Cinematics = new Dictionary<string, CinematicData>();
    private Dictionary<string, KeyNotesData> _KeyNotes = new Dictionary<string, KeyNotesData>();
    private Dictionary<Enums.CardClass, List<string>> _CardListByClass = new Dictionary<Enums.CardClass, List<string>>();
    private Dictionary<Enums.CardType, List<string>> _CardListByType = new Dictionary<Enums.CardType, List<string>>();
    private Dictionary<Enums.CardClass, List<string>> _CardListNotUpgradedByClass = new Dictionary<Enums.CardClass, List<string>>();
    private Dictionary<string, List<string>> _CardListByClassType = new Dictionary<string, List<string>>();
    private Dictionary<string, int> _CardEnergyCost = new Dictionary<string, int>();
    private List<string> _CardListNotUpgraded = new List<string>();

    private void Awake() { Instance = this; }

    public Coroutine CreateGameContent() { return StartCoroutine(CreateGameContentRoutine()); }

    private IEnumerator CreateGameContentRoutine()
    {
        AuraCurseData flame = Make<AuraCurseData>("darkflame", a => a.ACName = "Dark Flame");
        _AurasCursesSource[flame.Id] = flame;
        TraitData keen = MakeTrait("keeneye", "Keen Eye", Enums.EventActivation.BeginCombat);
        TraitData quick = MakeTrait("quickshot", "Quick Shot", Enums.EventActivation.CastCard);
        TraitData maiden = MakeTrait("warmaiden", "War Maiden", Enums.EventActivation.BeginTurn);
        yield return null;

        Sprite icon = MakeSprite("bowicon", 32, 32, 0.5f, 0.5f, 100f);
        CardDataNew shot = MakeCard("arrowshot", "Arrow Shot", Enums.CardType.Ranged_Attack, 1, icon);
        CardDataNew volley = MakeCard("volley", "Volley", Enums.CardType.Attack, 2, null);
        CardDataNew focus = MakeCard("focus", "Focus", Enums.CardType.Skill, 0, null);
        ItemData bow = Make<ItemData>("rangerbow", i => i.Activation = Enums.EventActivation.BeginCombat);
        _ItemDataSource[bow.Id] = bow;

        GameObject figure = new GameObject("rangerfigure");
        GameObject body = new GameObject("body");
        body.transform.parent = figure.transform;
        body.AddComponent<SpriteRenderer>().sprite = MakeSprite("rangerbody", 64, 128, 0.5f, 0f, 100f);
        body.AddComponent<SpriteSkin>();
        GameObject shadow = new GameObject("shadow");
        shadow.transform.parent = figure.transform;
        shadow.AddComponent<SpriteRenderer>().sprite = MakeSprite("rangershadow", 64, 16, 0.5f, 0.5f, 100f);

        SubClassData ranger = Make<SubClassData>("ranger", s =>
        {
            s.SubClassName = "Ranger";
            s.CharacterName = "Ranger";
            s.HeroClass = Enums.HeroClass.Scout;
            s.MainCharacter = true;
            s.Item = bow;
            s.Trait0 = keen;
            s.Trait1A = quick;
            s.Trait1B = maiden;
            s.Cards = new[] { new HeroCards { Card = shot, UnitsInDeck = 3 }, new HeroCards { Card = volley, UnitsInDeck = 1 } };
            s.CardsSingularity = Enumerable.Range(0, 15).Select(i => new HeroCards { Card = i % 2 == 0 ? focus : shot, UnitsInDeck = 1 }).ToArray();
            s.SpritePortrait = MakeSprite("rangerportrait", 110, 172, 0.5f, 0.5f, 100f);
            s.SpritePortraitGrande = MakeSprite("rangerportraitgrande", 140, 219, 0.5f, 0.5f, 100f);
            s.SpriteSilueta = MakeSprite("rangersilueta", 172, 112, 0.5f, 0f, 100f);
            s.SpriteBorder = MakeSprite("rangerborder", 172, 112, 0.5f, 0f, 100f);
            s.SpriteBorderLocked = MakeSprite("rangerborderlocked", 172, 112, 0.5f, 0f, 100f);
            s.GameObjectAnimated = figure;
        });
        _SubClassSource[ranger.Id] = ranger;
        SkinData skin = Make<SkinData>("rangerdefault", s => { s.SkinSubclass = ranger; s.SpritePortrait = ranger.SpritePortrait; s.SkinGo = figure; });
        _SkinDataSource["rangerdefault"] = skin;
        NPCData wolf = Make<NPCData>("wolf", n => { n.NPCName = "Wolf"; n.Female = true; n.GameObjectAnimated = new GameObject("wolffigure"); });
        _NPCsSource[wolf.Id] = wolf;
        AudioManager.Instance.audioLibrary["bowhit"] = new AudioClip { name = "bowhit" };
        AudioManager.Instance.audioArrayNew = new[] { new AudioClip { name = "Arrow_Release" } };
        Resources.Add("Audio/wolfhowl", new AudioClip { name = "wolfhowl" });
        yield return null;

        foreach (KeyValuePair<string, SubClassData> kv in _SubClassSource) _SubClass[kv.Key] = Instantiate(kv.Value);
        foreach (KeyValuePair<string, AuraCurseData> kv in _AurasCursesSource) _AurasCurses[kv.Key] = kv.Value;
        foreach (KeyValuePair<string, NPCData> kv in _NPCsSource) _NPCs[kv.Key] = kv.Value;
        CreateTraitClones();
        foreach (KeyValuePair<string, CardDataNew> kv in _CardsSource)
        {
            CardRealtimeData crd = new CardRealtimeData(kv.Value, kv.Key);
            _Cards[kv.Key] = crd;
            if (!_CardListByClass.ContainsKey(crd.CardClass)) _CardListByClass[crd.CardClass] = new List<string>();
            _CardListByClass[crd.CardClass].Add(kv.Key);
        }
    }

    private static T Make<T>(string id, Action<T> fill) where T : ScriptableObject
    {
        T o = ScriptableObject.CreateInstance<T>();
        o.name = id;
        typeof(T).GetField("Id")?.SetValue(o, id);
        fill(o);
        return o;
    }

    private TraitData MakeTrait(string id, string name, Enums.EventActivation on)
    {
        TraitData t = Make<TraitData>(id, x => { x.TraitName = name; x.Description = name + " (game text)"; x.Activations = new List<Enums.EventActivation> { on }; });
        _TraitsSource[id] = t;
        return t;
    }

    private CardDataNew MakeCard(string id, string name, Enums.CardType type, int cost, Sprite sprite)
    {
        CardDataNew c = Make<CardDataNew>(id, x =>
        {
            x.id = id;
            x.cardName = name;
            x.cardClass = Enums.CardClass.Scout;
            x.cardTypes = new[] { type };
            x.energyCost = cost;
            x.description.descriptionId = "c_" + id + "_desc";
            x.description.Sprite = sprite;
            x.cardManagement.addCardList = new CardDataNew[0];
        });
        _CardsSource[id] = c;
        return c;
    }

    private static Sprite MakeSprite(string name, int w, int h, float px, float py, float ppu)
    {
        Sprite s = Sprite.Create(new Texture2D(w, h, TextureFormat.RGBA32, false), new Rect(0f, 0f, w, h), new Vector2(px, py), ppu, 0, SpriteMeshType.FullRect);
        s.name = name;
        return s;
    }

    public void CreateTraitClones()
    {
        _Traits.Clear();
        foreach (KeyValuePair<string, TraitData> kv in _TraitsSource) _Traits[kv.Key] = Instantiate(kv.Value);
    }

    public AuraCurseData GetAuraCurseData(string id) { return Find(_AurasCurses, id); }
    public ItemData GetItemData(string id) { return Find(_ItemDataSource, id); }
    public SubClassData GetSubClassData(string id) { return Find(_SubClass, id); }
    internal SkinData GetSkin(string id) { return Find(_SkinDataSource, id); }
    public TraitData GetTraitData(string id, Character character) { return Find(_Traits, GetCanonicalTraitId(id, character)); }

    // The id a trait is stored and dispatched under.
    public string GetCanonicalTraitId(string id, Character character) { return HeroClassicModeManager.GetBaseTraitId(Functions.Sanitize(id, true)); }

    private static T Find<T>(Dictionary<string, T> dict, string id) where T : class
    {
        T v;
        return id != null && dict.TryGetValue(id.ToLowerInvariant(), out v) ? v : null;
    }
}

public class Texts
{
    public static Texts Instance = new Texts();
    private readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "cardsXEqualsYour", "X = your {0} charges" },
        { "cardsXEqualsTarget", "X = target's {0} charges" },
        { "cards_c_arrowshot_desc", "Deal 4 damage" },
        { "cards_c_burn_desc", "Apply {0} <sprite name={1}>" },
        { "keeneye", "Keen Eye" },
        { "keeneye_description", "Sees what others miss." },
        { "cards_c_volley_name", "Volley" },
        { "cards_c_volley_fluff", "Arrows darken the sky." },
        { "cards_c_volley_desc", "Deal 2 damage to all enemies" },
    };

    public void SetText(string key, string text) { texts[key] = text; }

    // "<type>_<key>" first, then the key alone; "" when neither is known.
    public string GetText(string key, string type)
    {
        string s;
        if (!string.IsNullOrEmpty(type) && texts.TryGetValue(type.ToLowerInvariant() + "_" + key, out s)) return s;
        return texts.TryGetValue(key, out s) ? s : "";
    }
}

public class AudioManager
{
    public static AudioManager Instance = new AudioManager();
    public Dictionary<string, AudioClip> audioLibrary = new Dictionary<string, AudioClip>();
    public Dictionary<string, AudioClip> audioLibraryNew = new Dictionary<string, AudioClip>();
    public AudioClip[] audioArray = new AudioClip[0];
    public AudioClip[] audioArrayNew = new AudioClip[0];
}

public class PlayerManager
{
    public static PlayerManager Instance = new PlayerManager();
    public List<string> UnlockedHeroes = new List<string>();

    public bool IsHeroUnlocked(string subclass) { return subclass != null && UnlockedHeroes.Contains(subclass.ToLowerInvariant()); }
}

public static class Functions
{
    // The game writes these lines only in its debug builds.
    public static void DebugLogGD(string str, string type = "") { }

    public static string Sanitize(string text, bool lowercase)
    {
        string s = (text ?? "").Replace(" ", "");
        return lowercase ? s.ToLowerInvariant() : s;
    }

    public static int FuncRoundToInt(float value) { return (int)Math.Round(value, MidpointRounding.AwayFromZero); }
}

public static class HeroClassicModeManager
{
    private static bool classicEnabled;
    private static Dictionary<string, string> classicTraits;

    public static string GetBaseTraitId(string traitId) { return traitId; }
    public static bool IsClassicCharacter(Character character) { return false; }
    public static bool IsSupported() { return true; }
    public static bool IsClassicEnabled() { return classicEnabled; }
    public static void EnsureClassicTraitsLoaded() { if (classicTraits == null) classicTraits = new Dictionary<string, string>(); }
}
