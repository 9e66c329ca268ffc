// Stand-in for the game's hero-selection and trait UI (Assembly-CSharp): the members the plug-in
// patches or reads, putting sprites and texts where the game would show them. Nothing is drawn.
using UnityEngine;

public class TraitRollOver : MonoBehaviour
{
    private TraitData traitData;

    public void SetTrait(TraitData trait, int position) { traitData = trait; }
    public void SetTrait(string traitId, int position) { traitData = Globals.Instance.GetTraitData(traitId, null); }

    // Hovering shows the trait's popup.
    private void OnMouseEnter() { PopupManager.Instance.SetTrait(traitData, true); }
}

public class PopupManager
{
    public static PopupManager Instance = new PopupManager();
    public string Shown;

    public void SetTrait(TraitData trait, bool fromTraitRollOver)
    {
        Shown = trait.TraitName + ": " + trait.Description + " [" + trait.KeyNotes.Count + " notes, " + trait.Activations.Count + " activations]";
    }
}

public class HeroSelection : MonoBehaviour
{
    private SubClassData subClassData;
    private SpriteRenderer spriteSR;
    private SpriteRenderer borderSR;
    private SpriteRenderer borderLockedSR;
    private SpriteRenderer siluetaSR;

    private void Awake()
    {
        spriteSR = NewRenderer("portrait");
        borderSR = NewRenderer("border");
        borderLockedSR = NewRenderer("borderlocked");
        siluetaSR = NewRenderer("silueta");
        GameObject mask = new GameObject("mask");
        mask.transform.parent = transform;
        mask.AddComponent<SpriteMask>();
    }

    private SpriteRenderer NewRenderer(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = transform;
        return go.AddComponent<SpriteRenderer>();
    }

    // Shows the subclass as the game's hero selection does.
    public void Init(SubClassData subclass, string skinId)
    {
        subClassData = subclass;
        SetSprite(subclass.SpritePortrait, subclass.SpriteBorder, subclass.SpriteBorderLocked);
        SetSpriteSilueta(subclass.SpriteSilueta);
        SetSkin(skinId);
    }

    public void SetSprite(Sprite portrait, Sprite border, Sprite borderLocked)
    {
        spriteSR.sprite = portrait;
        borderSR.sprite = border;
        borderLockedSR.sprite = borderLocked;
    }

    public void SetSpriteSilueta(Sprite silueta) { siluetaSR.sprite = silueta; }

    public void SetSkin(string skinId)
    {
        SkinData skin = Globals.Instance.GetSkin(skinId);
        if (skin != null && skin.SpritePortrait != null) spriteSR.sprite = skin.SpritePortrait;
    }
}

public class CharPopupMini : MonoBehaviour
{
    private SpriteRenderer portrait;
    private SpriteRenderer bgGradient;

    private void Awake()
    {
        portrait = new GameObject("portrait").AddComponent<SpriteRenderer>();
        portrait.transform.parent = transform;
        bgGradient = new GameObject("bgGradient").AddComponent<SpriteRenderer>();
        bgGradient.transform.parent = transform;
    }

    public void SetPortrait(SubClassData subclass) { portrait.sprite = subclass.SpritePortrait; }
}
