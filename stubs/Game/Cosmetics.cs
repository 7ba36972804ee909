// Stand-in for the game's cosmetics (MetaManager save data, CosmeticAsset, PlayerCosmetics, Cosmetic, CosmeticWorldObject).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerColorAsset : ScriptableObject
{
    public Color color = Color.white;
}

public class CosmeticAsset : ScriptableObject
{
    public enum Rarity
    {
        Common,
        Rare,
        Epic,
        Legendary
    }

    public SemiFunc.CosmeticType type;
    public Rarity rarity;
    public PlayerColorAsset defaultColor;
}

public class CosmeticTypeAsset : ScriptableObject
{
    public SemiFunc.CosmeticType type;
    public bool canEquipMultiple;
}

/// <summary>The save data for cosmetics: assets, unlocks, what is equipped, colours and presets.</summary>
public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;

    public bool saveReady;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    public List<CosmeticTypeAsset> cosmeticTypeAssets = new List<CosmeticTypeAsset>();
    public List<PlayerColorAsset> colors = new List<PlayerColorAsset>();
    public List<int> cosmeticUnlocks = new List<int>();
    public List<int> cosmeticEquipped = new List<int>();
    public int[] colorsEquipped;
    public List<List<int>> cosmeticPresets = new List<List<int>>();
    public List<List<int>> colorPresets = new List<List<int>>();
    public string presetCacheFolder = "CosmeticsPresets";

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The equipped cosmetics a new one replaces: those of its type, unless the type takes several.</summary>
    public IEnumerable<CosmeticAsset> GetCosmeticsToUnequip(List<int> _equipped, CosmeticAsset _newCosmetic)
    {
        var result = new List<CosmeticAsset>();
        if (_equipped == null || _newCosmetic == null)
        {
            return result;
        }
        int t = (int)_newCosmetic.type;
        CosmeticTypeAsset ta = t < cosmeticTypeAssets.Count ? cosmeticTypeAssets[t] : null;
        if (ta != null && ta.canEquipMultiple)
        {
            return result;
        }
        foreach (int id in _equipped)
        {
            if (id >= 0 && id < cosmeticAssets.Count && cosmeticAssets[id] != null
                && cosmeticAssets[id] != _newCosmetic && cosmeticAssets[id].type == _newCosmetic.type)
            {
                result.Add(cosmeticAssets[id]);
            }
        }
        return result;
    }

    /// <summary>Puts the equipped cosmetics and colours on the local player's avatar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CosmeticPlayerUpdateLocal(bool _synced, bool _forced)
    {
        PlayerAvatar local = PlayerAvatar.instance != null ? PlayerAvatar.instance : SemiFunc.PlayerAvatarLocal();
        PlayerCosmetics pc = local != null ? local.playerCosmetics : null;
        if (pc == null)
        {
            return;
        }
        pc.SetupCosmeticsLogic(cosmeticEquipped.ToArray(), _forced);
        if (colorsEquipped != null)
        {
            pc.SetupColorsLogic(colorsEquipped);
        }
    }

    /// <summary>Saves the cosmetics state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
    }
}

/// <summary>The cosmetics worn by one avatar, spawned under the parents of their type.</summary>
public class PlayerCosmetics : MonoBehaviour
{
    public class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public bool resetTransform;
        public Transform parent;
        public List<Transform> baseMeshParents = new List<Transform>();
        public List<Transform> baseMeshes = new List<Transform>();
        public PlayerSpringImpulse springImpulse;
    }

    public PlayerAvatarVisuals playerAvatarVisuals;
    public List<CosmeticParent> cosmeticParents = new List<CosmeticParent>();
    public bool previewColors;
    public bool previewCosmetics;
    public bool firstSetup = true;
    public bool firstSetupCoroutine;
    public int[] cosmeticEquippedRaw = new int[0];
    public int[] colorsEquipped = new int[0];
    public List<Material> playerMaterials = new List<Material>();
    public List<Cosmetic> spawned = new List<Cosmetic>();

    /// <summary>Replaces the worn cosmetics: one child object with a Cosmetic per id, under its type's parent.</summary>
    public void SetupCosmeticsLogic(int[] _cosmetics, bool _forced)
    {
        int[] next = _cosmetics != null ? _cosmetics.ToArray() : new int[0];
        if (!_forced && !firstSetup && next.SequenceEqual(cosmeticEquippedRaw))
        {
            return;
        }
        firstSetup = false;
        cosmeticEquippedRaw = next;
        foreach (Cosmetic c in spawned)
        {
            if (c != null)
            {
                Destroy(c.gameObject);
            }
        }
        spawned.Clear();
        MetaManager mm = MetaManager.instance;
        foreach (int id in next)
        {
            CosmeticAsset a = mm != null && id >= 0 && id < mm.cosmeticAssets.Count ? mm.cosmeticAssets[id] : null;
            if (a == null)
            {
                continue;
            }
            CosmeticParent cp = cosmeticParents.FirstOrDefault(p => p != null && p.cosmeticType == a.type);
            Transform parent = cp != null && cp.parent != null ? cp.parent : transform;
            var go = new GameObject("Cosmetic " + a.name);
            go.transform.SetParent(parent, false);
            Cosmetic c = go.AddComponent<Cosmetic>();
            c.asset = a;
            spawned.Add(c);
        }
    }

    /// <summary>Records one colour index per cosmetic type and tints the player's materials with the body colour.</summary>
    public void SetupColorsLogic(int[] _colors)
    {
        colorsEquipped = _colors != null ? _colors.ToArray() : new int[0];
        MetaManager mm = MetaManager.instance;
        if (mm == null || colorsEquipped.Length == 0)
        {
            return;
        }
        int ci = colorsEquipped[0];
        if (ci >= 0 && ci < mm.colors.Count && mm.colors[ci] != null)
        {
            foreach (Material m in playerMaterials)
            {
                if (m != null)
                {
                    m.color = mm.colors[ci].color;
                }
            }
        }
    }

    public void CosmeticSpringLand()
    {
    }
}

public class Cosmetic : MonoBehaviour
{
    public CosmeticAsset asset;
    public List<GameObject> meshParents = new List<GameObject>();
}

/// <summary>A cosmetic prize lying in a level.</summary>
public class CosmeticWorldObject : MonoBehaviour
{
    public CosmeticAsset.Rarity rarity;
    public bool inExtraction;
}
