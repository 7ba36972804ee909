// Stand-in for the game's menus and view controls (MenuManager, MenuPage*, MenuButton, MenuCursor, CameraAim, Aim).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum MenuPageIndex
{
    Main,
    Lobby,
    Escape,
    Settings,
    Cosmetics,
    Popup
}

/// <summary>Base of every menu page.</summary>
public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    public bool addedPageOnTop;

    /// <summary>Builds a menu button (RectTransform, MenuButton, Button, label) under this page.</summary>
    protected MenuButton MakeButton(string label, Vector3 localPosition, UnityEngine.Events.UnityAction onClick)
    {
        var go = new GameObject("Menu Button - " + label);
        go.transform.SetParent(transform, false);
        RectTransform rt = go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
        rt.localPosition = localPosition;
        rt.sizeDelta = new Vector2(120f, 30f);
        var button = go.AddComponent<Button>();
        if (onClick != null)
        {
            button.onClick.AddListener(onClick);
        }
        var textGo = new GameObject("ButtonText");
        textGo.transform.SetParent(go.transform, false);
        var text = textGo.AddComponent<TextMeshProUGUI>();
        var mb = go.AddComponent<MenuButton>();
        mb.rectTransform = rt;
        mb.buttonText = text;
        mb.buttonTextString = label;
        mb.originalButtonPosition = localPosition;
        text.text = label;
        mb.ResizeToText();
        return mb;
    }
}

/// <summary>A page with a CUSTOMIZE button that opens the cosmetics page.</summary>
public abstract class MenuPageWithCustomize : MenuPage
{
    public MenuButton customizeButton;
    public List<MenuButton> buttons = new List<MenuButton>();

    protected void BuildButtons(string first, bool swap)
    {
        buttons.Add(MakeButton(first, new Vector3(0f, 60f, 0f), null));
        customizeButton = MakeButton("CUSTOMIZE", new Vector3(0f, 20f, 0f), () =>
        {
            if (MenuManager.instance == null) return;
            if (swap) MenuManager.instance.PageSwap(MenuPageIndex.Cosmetics);
            else MenuManager.instance.PageOpenOnTop(MenuPageIndex.Cosmetics);
        });
        var marker = new GameObject("Cosmetic Highlight");
        marker.transform.SetParent(customizeButton.transform, false);
        marker.AddComponent<MenuElementCosmeticHighlight>();
        buttons.Add(customizeButton);
        buttons.Add(MakeButton("SETTINGS", new Vector3(0f, -20f, 0f), null));
    }

    protected void Setup()
    {
        foreach (MenuButton b in buttons)
        {
            if (b != null && b.buttonText != null)
            {
                b.buttonText.text = b.buttonTextString;
            }
        }
    }
}

public class MenuPageMain : MenuPageWithCustomize
{
    private void Awake()
    {
        menuPageIndex = MenuPageIndex.Main;
        BuildButtons("PLAY", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Setup();
    }
}

public class MenuPageLobby : MenuPageWithCustomize
{
    private void Awake()
    {
        menuPageIndex = MenuPageIndex.Lobby;
        BuildButtons("START GAME", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Setup();
    }
}

public class MenuPageEsc : MenuPageWithCustomize
{
    private void Awake()
    {
        menuPageIndex = MenuPageIndex.Escape;
        BuildButtons("CONTINUE", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Setup();
    }
}

public class MenuPageSettings : MenuPage
{
    private void Awake()
    {
        menuPageIndex = MenuPageIndex.Settings;
    }
}

/// <summary>The customize page: previews the equipped cosmetics on the avatar and saves them when it closes.</summary>
public class MenuPageCosmetics : MenuPage
{
    private void Awake()
    {
        menuPageIndex = MenuPageIndex.Cosmetics;
    }

    private void Start()
    {
        if (MetaManager.instance != null)
        {
            MetaManager.instance.CosmeticPlayerUpdateLocal(false, false);
        }
    }

    /// <summary>Equips or removes one cosmetic, the way the page's buttons do.</summary>
    public void ToggleCosmetic(int id)
    {
        MetaManager mm = MetaManager.instance;
        if (mm == null || id < 0 || id >= mm.cosmeticAssets.Count)
        {
            return;
        }
        if (!mm.cosmeticEquipped.Remove(id))
        {
            foreach (CosmeticAsset gone in mm.GetCosmeticsToUnequip(mm.cosmeticEquipped, mm.cosmeticAssets[id]))
            {
                mm.cosmeticEquipped.Remove(mm.cosmeticAssets.IndexOf(gone));
            }
            mm.cosmeticEquipped.Add(id);
        }
        mm.CosmeticPlayerUpdateLocal(false, false);
    }

    /// <summary>Sets the colour of one cosmetic type.</summary>
    public void SetColor(int type, int colorIndex)
    {
        MetaManager mm = MetaManager.instance;
        if (mm == null || mm.colorsEquipped == null || type < 0 || type >= mm.colorsEquipped.Length)
        {
            return;
        }
        mm.colorsEquipped[type] = colorIndex;
        mm.CosmeticPlayerUpdateLocal(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        MetaManager mm = MetaManager.instance;
        if (mm != null)
        {
            mm.CosmeticPlayerUpdateLocal(true, true);
            mm.Save();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationQuit()
    {
        if (MetaManager.instance != null)
        {
            MetaManager.instance.Save();
        }
    }
}

/// <summary>Opens, stacks, swaps and closes menu pages; each page is a new object under the manager.</summary>
public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    public MenuPage currentMenuPage;
    public List<MenuPage> openPages = new List<MenuPage>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        openPages.RemoveAll(p => p == null);
        if (currentMenuPage == null && openPages.Count > 0)
        {
            currentMenuPage = openPages[openPages.Count - 1];
        }
    }

    public MenuPage PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop = false)
    {
        if (!addedPageOnTop)
        {
            PageCloseAll();
        }
        var go = new GameObject("Menu Page " + menuPageIndex);
        go.transform.SetParent(transform, false);
        if (go.GetComponent<RectTransform>() == null)
        {
            go.AddComponent<RectTransform>();
        }
        MenuPage page;
        switch (menuPageIndex)
        {
            case MenuPageIndex.Main: page = go.AddComponent<MenuPageMain>(); break;
            case MenuPageIndex.Lobby: page = go.AddComponent<MenuPageLobby>(); break;
            case MenuPageIndex.Escape: page = go.AddComponent<MenuPageEsc>(); break;
            case MenuPageIndex.Cosmetics: page = go.AddComponent<MenuPageCosmetics>(); break;
            case MenuPageIndex.Settings: page = go.AddComponent<MenuPageSettings>(); break;
            default: page = go.AddComponent<MenuPage>(); break;
        }
        page.menuPageIndex = menuPageIndex;
        page.addedPageOnTop = addedPageOnTop;
        openPages.Add(page);
        currentMenuPage = page;
        return page;
    }

    public MenuPage PageOpenOnTop(MenuPageIndex menuPageIndex)
    {
        return PageOpen(menuPageIndex, true);
    }

    /// <summary>Closes the current page and opens another in its place.</summary>
    public MenuPage PageSwap(MenuPageIndex menuPageIndex)
    {
        bool onTop = currentMenuPage != null && currentMenuPage.addedPageOnTop;
        PageClose(currentMenuPage);
        return PageOpen(menuPageIndex, onTop || openPages.Count > 0);
    }

    public void PageClose(MenuPage page)
    {
        if (page == null)
        {
            return;
        }
        openPages.Remove(page);
        Destroy(page.gameObject);
        if (currentMenuPage == page)
        {
            currentMenuPage = openPages.Count > 0 ? openPages[openPages.Count - 1] : null;
        }
    }

    /// <summary>Closes the page on top (the Back key).</summary>
    public void PageCloseTop()
    {
        PageClose(currentMenuPage);
    }

    public void PageCloseAll()
    {
        foreach (MenuPage p in openPages.ToArray())
        {
            if (p != null)
            {
                Destroy(p.gameObject);
            }
        }
        openPages.Clear();
        currentMenuPage = null;
    }
}

public class MenuButton : MonoBehaviour
{
    public bool customColors = true;
    public string buttonTextString = "";
    public TextMeshProUGUI buttonText;
    public RectTransform rectTransform;
    public Vector3 originalButtonPosition;

    private void Awake()
    {
        if (rectTransform == null) rectTransform = GetComponent<RectTransform>();
        if (buttonText == null) buttonText = GetComponentInChildren<TextMeshProUGUI>(true);
    }

    /// <summary>Sizes the button to its label: 14 units per character plus 20.</summary>
    public void ResizeToText()
    {
        if (rectTransform == null)
        {
            return;
        }
        string t = buttonText != null && !string.IsNullOrEmpty(buttonText.text) ? buttonText.text : buttonTextString ?? "";
        rectTransform.sizeDelta = new Vector2(t.Length * 14f + 20f, rectTransform.sizeDelta.y);
    }

    /// <summary>Presses the button.</summary>
    public void OnSelect()
    {
        Button b = GetComponent<Button>();
        if (b != null)
        {
            b.onClick.Invoke();
        }
    }
}

public class MenuElementCosmeticHighlight : MonoBehaviour
{
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    private void Awake()
    {
        instance = this;
    }

    public void OverrideHide(float time)
    {
    }

    public void OverrideHideReset()
    {
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    private void Awake()
    {
        Instance = this;
    }

    public void OverrideAimStop()
    {
    }
}

public class Aim : MonoBehaviour
{
    public enum State
    {
        Default,
        Grabbable,
        Grab,
        Rotate,
        Hidden
    }

    public static Aim instance;

    private void Awake()
    {
        instance = this;
    }

    public void SetState(State _state)
    {
    }
}
