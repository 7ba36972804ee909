// Host-facing helpers for the game stand-in: build the game's managers, players and level objects the way the game would.
using System.Collections.Generic;
using Photon.Pun;
using Strobotnik.Klattersynth;
using UnityEngine;

public static class GameHost
{
    private static readonly Dictionary<string, Level> Levels = new Dictionary<string, Level>();
    private static readonly List<GameObject> LevelObjects = new List<GameObject>();
    // Scene objects' view ids count from 1 in creation order, restarting with each level, so both clients
    // that build the same level objects in the same order give them the same ids (as the game's scene views).
    private static int _sceneViewId;
    private static int _levelSerial;

    /// <summary>The root object holding every manager.</summary>
    public static GameObject Managers;

    /// <summary>Builds the managers, a few cosmetics, the level kinds and the local player; starts in a normal level.</summary>
    public static PlayerAvatar CreateWorld(string playerName = "Player")
    {
        Levels.Clear();
        LevelObjects.Clear();
        Managers = new GameObject("Game Managers");
        foreach (System.Type t in new[]
        {
            typeof(GameDirector), typeof(RunManager), typeof(RoundDirector), typeof(StatsManager), typeof(ChatManager),
            typeof(InputManager), typeof(CursorManager), typeof(GameplayManager), typeof(AssetManager), typeof(AudioManager),
            typeof(EnvironmentDirector), typeof(LocalizationManager), typeof(MetaManager), typeof(MenuManager),
            typeof(MenuCursor), typeof(CameraAim), typeof(Aim), typeof(EnemyDirector), typeof(LevelGenerator)
        })
        {
            Managers.AddComponent(t);
        }
        SetupLayerCollisions();
        RunManager rm = Managers.GetComponent<RunManager>();
        rm.levelMainMenu = MakeLevel("Level - Main Menu", "menu");
        rm.levelLobbyMenu = MakeLevel("Level - Lobby Menu", "lobbymenu");
        rm.levelLobby = MakeLevel("Level - Lobby", "lobby");
        rm.levelShop = MakeLevel("Level - Shop", "shop");
        rm.levelTutorial = MakeLevel("Level - Tutorial", "tutorial");
        rm.levelArena = MakeLevel("Level - Arena", "arena");
        SetupCosmetics(Managers.GetComponent<MetaManager>());
        var truck = new GameObject("Truck Safety Spawn Point");
        truck.transform.position = new Vector3(0f, 0f, -8f);
        truck.AddComponent<TruckSafetySpawnPoint>();
        var rig = new GameObject("Player Controller");
        rig.AddComponent<PlayerController>();
        PlayerAvatar local = CreatePlayer(playerName, true, Vector3.zero);
        rig.GetComponent<PlayerController>().playerAvatarScript = local;
        rig.transform.SetParent(local.transform, false);
        SetLevel("level");
        return local;
    }

    // The game's layer-collision matrix: player visuals and the volume layers collide with nothing, player-only
    // walls only with players, and the collision-check layer with everything but players.
    private static void SetupLayerCollisions()
    {
        int player = LayerMask.NameToLayer("Player");
        foreach (string n in new[] { "PlayerVisuals", "PlayerOnlyCollision", "NavmeshOnly", "RoomVolume", "LightVolume", "HideTriggers" })
        {
            int l = LayerMask.NameToLayer(n);
            for (int i = 0; i < 32; i++) Physics.IgnoreLayerCollision(l, i, !(n == "PlayerOnlyCollision" && i == player));
        }
        Physics.IgnoreLayerCollision(LayerMask.NameToLayer("CollisionCheck"), player, true);
    }

    private static Level MakeLevel(string name, string kind)
    {
        Level l = ScriptableObject.CreateInstance<Level>();
        l.name = name;
        l.NarrativeName = name.Replace("Level - ", "");
        Levels[kind] = l;
        return l;
    }

    /// <summary>Switches the level kind: menu, lobbymenu, lobby, shop, level, tutorial or arena. Leaving a normal level counts it as completed; the old level's objects go.</summary>
    public static void SetLevel(string kind)
    {
        RunManager rm = RunManager.instance;
        kind = (kind ?? "level").ToLowerInvariant();
        if (SemiFunc.RunIsLevel() && kind != "level" && kind != "menu" && kind != "lobbymenu")
        {
            rm.levelsCompleted++;
        }
        ClearLevel();
        Level next;
        if (kind == "level" || !Levels.TryGetValue(kind, out next))
        {
            next = MakeLevel("Level - Facility " + (++_levelSerial), "level");
        }
        rm.levelCurrent = next;
        if (kind == "shop")
        {
            Track(new GameObject("Shop Manager")).AddComponent<ShopManager>();
        }
        RoundDirector.instance.haulGoal = kind == "level" ? 4000 + 2000 * rm.levelsCompleted : 0;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (p != null && p.deadSet) p.Revive(true);
        }
    }

    /// <summary>Destroys the objects made for the current level (enemies, loot, items, carts, extraction points, hazards).</summary>
    public static void ClearLevel()
    {
        foreach (GameObject go in LevelObjects)
        {
            if (go != null) Object.Destroy(go);
        }
        LevelObjects.Clear();
        _sceneViewId = 0;
        EnemyDirector.instance.enemiesSpawned.Clear();
        RoundDirector.instance.extractionPointList.Clear();
        RoundDirector.instance.Recount();
        LevelGenerator.Instance.LevelPathPoints = new List<LevelPoint>();
    }

    private static GameObject Track(GameObject go)
    {
        LevelObjects.Add(go);
        return go;
    }

    private static PhotonView View(GameObject go, int owner = 0)
    {
        PhotonView v = go.AddComponent<PhotonView>();
        v.OwnerActorNr = owner;
        v.ViewID = owner != 0 ? owner * 1000 + 1 : ++_sceneViewId;   // a player's view: actor * 1000 + 1
        return v;
    }

    /// <summary>A player avatar with health, grabber, tumble, death head, voice, flashlight and a visual rig; added to GameDirector.PlayerList.</summary>
    public static PlayerAvatar CreatePlayer(string name, bool local, Vector3 pos, int actorNumber = 0)
    {
        var go = new GameObject("Player - " + name);
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = pos;
        var cap = go.AddComponent<CapsuleCollider>();
        cap.center = new Vector3(0f, 0.9f, 0f);
        cap.height = 1.8f;
        cap.radius = 0.35f;
        int actor = local && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : actorNumber;
        View(go, actor);
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PhysGrabber>();
        go.AddComponent<PlayerTumble>();
        BuildVisuals(go.transform);
        BuildVoice(go.transform);
        PlayerAvatar a = go.AddComponent<PlayerAvatar>();
        a.isLocal = local;
        a.playerName = name;
        a.steamID = "7656" + Mathf.Abs(name.GetHashCode()).ToString();
        a.Wire();
        var head = new GameObject("Death Head - " + name);
        head.AddComponent<SphereCollider>().radius = 0.25f;
        a.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        a.playerDeathHead.playerAvatar = a;
        head.SetActive(false);
        GameDirector.instance.PlayerList.Add(a);
        StatsManager.instance.playerHealth[a.steamID] = a.playerHealth.health;
        return a;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go.transform;
    }

    private static void BuildVisuals(Transform player)
    {
        Transform root = Child(player, "Player Visuals", Vector3.zero);
        root.gameObject.layer = LayerMask.NameToLayer("PlayerVisuals");
        var anim = root.gameObject.AddComponent<Animator>();
        var ctrl = new RuntimeAnimatorController("Player Avatar Controller");
        foreach (string b in new[] { "Moving", "Turning", "Sprinting", "Crouching", "Crawling", "Jumping", "Falling", "Sliding", "Grabbing", "Tumbling", "TumblingMove" })
        {
            ctrl.AddParameter(b, AnimatorControllerParameterType.Bool);
        }
        foreach (string t in new[] { "SprintingImpulse", "JumpingImpulse", "FallingImpulse", "TumblingImpulse" })
        {
            ctrl.AddParameter(t, AnimatorControllerParameterType.Trigger);
        }
        ctrl.AddState("Sprint", 0.6f, "Sprinting");
        ctrl.AddState("Walk", 0.8f, "Moving");
        ctrl.AddState("Idle", 2f);
        anim.runtimeAnimatorController = ctrl;
        var v = root.gameObject.AddComponent<PlayerAvatarVisuals>();
        v.animator = anim;
        v.animBotRoot = Child(root, "ANIM BOT", Vector3.zero).gameObject;
        v.legTwistTransform = Child(v.animBotRoot.transform, "Leg Twist", new Vector3(0f, 0.5f, 0f));
        v.meshParent = Child(v.legTwistTransform, "Mesh", Vector3.zero).gameObject;
        v.leanTransform = Child(v.animBotRoot.transform, "Lean", new Vector3(0f, 0.6f, 0f));
        v.tiltTransform = Child(v.leanTransform, "Tilt", Vector3.zero);
        v.bodyTopUpTransform = Child(v.tiltTransform, "Body Top Up", new Vector3(0f, 0.3f, 0f));
        v.bodyTopSideTransform = Child(v.bodyTopUpTransform, "Body Top Side", Vector3.zero);
        v.headUpTransform = Child(v.bodyTopSideTransform, "Head Up", new Vector3(0f, 0.45f, 0f));
        v.headSideTransform = Child(v.headUpTransform, "Head Side", Vector3.zero);
        v.headLookAtTransform = Child(v.headSideTransform, "Head Look At", new Vector3(0f, 0.1f, 0.2f));
        Transform armR = Child(v.bodyTopSideTransform, "Arm Right", new Vector3(0.3f, 0.2f, 0f));
        v.playerAvatarRightArm = armR.gameObject.AddComponent<PlayerAvatarRightArm>();
        v.playerAvatarRightArm.rightArmParentTransform = armR;
        v.playerAvatarRightArm.rightArmTransform = Child(armR, "Arm Right Mesh", Vector3.zero);
        Transform armL = Child(v.bodyTopSideTransform, "Arm Left", new Vector3(-0.3f, 0.2f, 0f));
        armL.gameObject.AddComponent<PlayerAvatarLeftArm>().leftArmTransform = Child(armL, "Arm Left Mesh", Vector3.zero);
        var talk = v.headSideTransform.gameObject.AddComponent<PlayerAvatarTalkAnimation>();
        talk.objectToRotate = Child(v.headSideTransform, "Jaw", new Vector3(0f, -0.1f, 0.05f)).gameObject;
        BuildFace(v.headSideTransform);
        var cos = root.gameObject.AddComponent<PlayerCosmetics>();
        cos.playerAvatarVisuals = v;
        v.playerCosmetics = cos;
        var parents = new Dictionary<SemiFunc.CosmeticType, Transform>
        {
            { SemiFunc.CosmeticType.Hat, v.headSideTransform }, { SemiFunc.CosmeticType.Face, v.headSideTransform },
            { SemiFunc.CosmeticType.Eyes, v.headSideTransform }, { SemiFunc.CosmeticType.Neck, v.bodyTopSideTransform },
            { SemiFunc.CosmeticType.Body, v.bodyTopSideTransform }, { SemiFunc.CosmeticType.ArmLeft, armL },
            { SemiFunc.CosmeticType.ArmRight, armR }, { SemiFunc.CosmeticType.Legs, v.legTwistTransform },
            { SemiFunc.CosmeticType.Back, v.bodyTopSideTransform },
        };
        foreach (KeyValuePair<SemiFunc.CosmeticType, Transform> kv in parents)
        {
            Transform p = Child(kv.Value, "Cosmetic Parent " + kv.Key, Vector3.zero);
            Transform mesh = Child(p, "Base Mesh " + kv.Key, Vector3.zero);
            cos.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent
            {
                cosmeticType = kv.Key, parent = p,
                baseMeshParents = new List<Transform> { p }, baseMeshes = new List<Transform> { mesh },
                springImpulse = p.gameObject.AddComponent<PlayerSpringImpulse>(),
            });
        }
        Transform flashAnchor = Child(v.headSideTransform, "Flashlight Target", new Vector3(0.2f, 0f, 0.2f));
        var fl = Child(player, "Flashlight", new Vector3(0.2f, 1.4f, 0.2f)).gameObject.AddComponent<FlashlightController>();
        fl.FollowTransformClient = flashAnchor;
        fl.hideTransform = Child(fl.transform, "Hide", Vector3.zero);
        fl.clickTransform = Child(fl.hideTransform, "Click", Vector3.zero);
        fl.mesh = Child(fl.clickTransform, "Mesh", Vector3.zero).gameObject.AddComponent<MeshRenderer>();
        fl.spotlight = Child(fl.clickTransform, "Spot Light", new Vector3(0f, 0f, 0.1f)).gameObject.AddComponent<Light>();
        fl.spotlight.type = LightType.Spot;
    }

    private static void BuildFace(Transform head)
    {
        var e = head.gameObject.AddComponent<PlayerExpression>();
        e.eyelidLeft = Child(head, "Eyelid Left", new Vector3(-0.08f, 0.05f, 0.15f)).gameObject;
        e.eyelidRight = Child(head, "Eyelid Right", new Vector3(0.08f, 0.05f, 0.15f)).gameObject;
        e.pupilLeftScale = Child(head, "Pupil Left", new Vector3(-0.08f, 0.05f, 0.16f));
        e.pupilRightScale = Child(head, "Pupil Right", new Vector3(0.08f, 0.05f, 0.16f));
        e.leftUpperEyelidRotationX = Child(e.eyelidLeft.transform, "Upper X", Vector3.zero);
        e.leftUpperEyeLidRotationZ = Child(e.leftUpperEyelidRotationX, "Upper Z", Vector3.zero);
        e.leftLowerEyelidRotationX = Child(e.eyelidLeft.transform, "Lower X", Vector3.zero);
        e.leftLowerEyelidRotationZ = Child(e.leftLowerEyelidRotationX, "Lower Z", Vector3.zero);
        e.rightUpperEyelidRotationX = Child(e.eyelidRight.transform, "Upper X", Vector3.zero);
        e.rightUpperEyelidRotationZ = Child(e.rightUpperEyelidRotationX, "Upper Z", Vector3.zero);
        e.rightLowerEyelidRotationX = Child(e.eyelidRight.transform, "Lower X", Vector3.zero);
        e.rightLowerEyelidRotationZ = Child(e.rightLowerEyelidRotationX, "Lower Z", Vector3.zero);
        string[] names = { "Neutral", "Happy", "Sad", "Angry", "Scared", "Surprised" };
        float[] lids = { 0f, 20f, 40f, 30f, 0f, 0f };
        float[] pupils = { 1f, 1f, 0.9f, 0.8f, 0.6f, 1.3f };
        for (int i = 0; i < names.Length; i++)
        {
            var eye = new EyeSettings { upperLidClosedPercent = lids[i], pupilSize = pupils[i], upperLidAngle = i == 3 ? -15f : 0f };
            var eye2 = new EyeSettings { upperLidClosedPercent = lids[i], pupilSize = pupils[i], upperLidAngle = i == 3 ? 15f : 0f };
            e.expressions.Add(new ExpressionSettings { expressionName = names[i], weight = i == 0 ? 100f : 0f, leftEye = eye, rightEye = eye2 });
        }
    }

    private static void BuildVoice(Transform player)
    {
        Transform t = Child(player, "TTS Voice", new Vector3(0f, 1.6f, 0f));
        t.gameObject.SetActive(false);
        t.gameObject.AddComponent<AudioSource>();
        var voices = new Speech[2];
        for (int i = 0; i < 2; i++)
        {
            voices[i] = Child(t, "Speech " + i, Vector3.zero).gameObject.AddComponent<Speech>();
            voices[i].voicingSource = i == 1;
        }
        t.gameObject.AddComponent<TTSVoice>().voices = voices;
        t.gameObject.SetActive(true);
    }

    private static void SetupCosmetics(MetaManager mm)
    {
        string[] colorNames = { "White", "Red", "Green", "Blue", "Yellow", "Black" };
        Color[] colorValues = { Color.white, Color.red, Color.green, Color.blue, Color.yellow, Color.black };
        for (int i = 0; i < colorNames.Length; i++)
        {
            PlayerColorAsset c = ScriptableObject.CreateInstance<PlayerColorAsset>();
            c.name = colorNames[i];
            c.color = colorValues[i];
            mm.colors.Add(c);
        }
        int types = System.Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length;
        for (int t = 0; t < types; t++)
        {
            CosmeticTypeAsset ta = ScriptableObject.CreateInstance<CosmeticTypeAsset>();
            ta.name = ((SemiFunc.CosmeticType)t).ToString();
            ta.type = (SemiFunc.CosmeticType)t;
            ta.canEquipMultiple = (SemiFunc.CosmeticType)t == SemiFunc.CosmeticType.Neck;
            mm.cosmeticTypeAssets.Add(ta);
        }
        string[] assets = { "Cap:Hat", "Top Hat:Hat", "Glasses:Eyes", "Scarf:Neck", "Bow Tie:Neck", "Vest:Body", "Boots:Legs", "Backpack:Back" };
        for (int i = 0; i < assets.Length; i++)
        {
            string[] p = assets[i].Split(':');
            CosmeticAsset a = ScriptableObject.CreateInstance<CosmeticAsset>();
            a.name = p[0];
            a.type = (SemiFunc.CosmeticType)System.Enum.Parse(typeof(SemiFunc.CosmeticType), p[1]);
            a.rarity = (CosmeticAsset.Rarity)(i % 4);
            a.defaultColor = mm.colors[i % mm.colors.Count];
            mm.cosmeticAssets.Add(a);
            mm.cosmeticUnlocks.Add(i);
        }
        mm.cosmeticEquipped = new List<int> { 0 };
        mm.colorsEquipped = new int[types];
        for (int i = 0; i < 3; i++)
        {
            mm.cosmeticPresets.Add(new List<int>());
            mm.colorPresets.Add(new List<int>());
        }
        mm.saveReady = true;
    }

    // --- level objects ---

    /// <summary>An enemy that is spawned in the level (EnemyDirector.enemiesSpawned), targeting the local player.</summary>
    public static EnemyParent CreateEnemy(string name, Vector3 pos)
    {
        GameObject root = Track(new GameObject("Enemy - " + name));
        root.transform.position = pos;
        var body = new GameObject("Enemy");
        body.layer = LayerMask.NameToLayer("Enemy");
        body.transform.SetParent(root.transform, false);
        body.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        View(body);
        body.AddComponent<EnemyHealth>();
        Enemy e = body.AddComponent<Enemy>();
        e.CenterTransform = Child(body.transform, "Center", new Vector3(0f, 1f, 0f));
        e.TargetPlayerAvatar = SemiFunc.PlayerAvatarLocal();
        EnemyParent ep = root.AddComponent<EnemyParent>();
        ep.enemyName = name;
        ep.Enemy = e;
        e.EnemyParent = ep;
        EnemyDirector.instance.enemiesSpawned.Add(ep);
        return ep;
    }

    private static GameObject Grabbable(string name, Vector3 pos, Vector3 size, float mass)
    {
        GameObject go = Track(new GameObject(name));
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.transform.position = pos + Vector3.up * (size.y * 0.5f);
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<Rigidbody>().mass = mass;
        View(go);
        go.AddComponent<PhysGrabObject>();
        return go;
    }

    /// <summary>A valuable worth value dollars, with the impact detector that breaks it.</summary>
    public static ValuableObject CreateValuable(string name, float value, Vector3 pos)
    {
        GameObject go = Grabbable("Valuable " + name, pos, new Vector3(0.4f, 0.4f, 0.4f), 2f);
        ValuableObject v = go.AddComponent<ValuableObject>();
        v.DollarValueSetLogic(value);
        go.AddComponent<PhysGrabObjectImpactDetector>();
        return v;
    }

    /// <summary>An item (on sale in the shop when shopItem).</summary>
    public static ItemAttributes CreateItem(string name, SemiFunc.itemType type, int value, Vector3 pos, bool shopItem)
    {
        GameObject go = Grabbable("Item " + name, pos, new Vector3(0.3f, 0.3f, 0.3f), 1f);
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item " + name;
        item.itemName = name;
        item.itemType = type;
        item.value = value;
        ItemAttributes ia = go.AddComponent<ItemAttributes>();
        ia.item = item;
        ia.itemName = name;
        ia.value = value;
        ia.shopItem = shopItem;
        return ia;
    }

    /// <summary>A cart: a floor with sides a little above the rim of its box (inCart).</summary>
    public static PhysGrabCart CreateCart(Vector3 pos, bool small = false)
    {
        float s = small ? 0.5f : 1f;
        GameObject go = Grabbable(small ? "Pocket Cart" : "Cart", pos, new Vector3(1.2f * s, 0.3f, 1.8f * s), 20f);
        go.layer = LayerMask.NameToLayer("PhysGrabObjectCart");
        // The sides stand on the floor's edges, on the cart's own object and layer, so what is let go in the cart stays in it.
        for (int i = 0; i < 4; i++)
        {
            float sign = i % 2 == 0 ? 1f : -1f;
            BoxCollider side = go.AddComponent<BoxCollider>();
            side.center = i < 2 ? new Vector3(sign * (0.6f * s - 0.05f), 0.55f, 0f) : new Vector3(0f, 0.55f, sign * (0.9f * s - 0.05f));
            side.size = i < 2 ? new Vector3(0.1f, 0.8f, 1.8f * s) : new Vector3(1.2f * s, 0.8f, 0.1f);
        }
        PhysGrabCart c = go.AddComponent<PhysGrabCart>();
        c.isSmallCart = small;
        c.inCart = Child(go.transform, "In Cart", new Vector3(0f, 0.5f, 0f));
        c.inCart.localScale = new Vector3(1.1f * s, 0.7f, 1.7f * s);
        return c;
    }

    /// <summary>An extraction point (idle) listed by the RoundDirector.</summary>
    public static ExtractionPoint CreateExtractionPoint(Vector3 pos, int haulGoal)
    {
        GameObject go = Track(new GameObject("Extraction Point"));
        go.transform.position = pos;
        ExtractionPoint p = go.AddComponent<ExtractionPoint>();
        p.extractionArea = Child(go.transform, "Extraction Area", Vector3.zero).gameObject;
        p.haulGoal = haulGoal;
        RoundDirector.instance.extractionPointList.Add(go);
        RoundDirector.instance.Recount();
        return p;
    }

    /// <summary>A hazard volume that hurts players (damage per hit), or a death pit when pit is true. The flat ground has
    /// no hole, so a pit's volume stands from 1.1 m below to 1.1 m above it: whatever enters its area has fallen in.</summary>
    public static HurtCollider CreateHazard(Vector3 pos, int damage, bool pit = false)
    {
        GameObject go = Track(new GameObject(pit ? "Death Pit" : "Hazard"));
        go.transform.position = pos + Vector3.up * (pit ? 0f : 0.5f);
        BoxCollider b = go.AddComponent<BoxCollider>();
        b.isTrigger = true;
        b.size = pit ? new Vector3(3f, 2.2f, 3f) : new Vector3(1f, 1f, 1f);
        HurtCollider h = go.AddComponent<HurtCollider>();
        h.deathPit = pit;
        h.playerKill = pit;
        h.playerDamage = pit ? 0 : damage;
        h.playerDamageCooldown = 1f;
        return h;
    }

    /// <summary>A level path point (the level generator's walk graph).</summary>
    public static LevelPoint CreateLevelPoint(Vector3 pos)
    {
        GameObject go = Track(new GameObject("Level Point"));
        go.transform.position = pos;
        LevelPoint lp = go.AddComponent<LevelPoint>();
        LevelGenerator.Instance.LevelPathPoints.Add(lp);
        return lp;
    }

    /// <summary>Buys one upgrade tier (speed, jump, stamina, health, strength, range, throw) for a player; returns the new tier.</summary>
    public static int Upgrade(PlayerAvatar player, string kind)
    {
        return StatsManager.instance.PlayerUpgrade(kind, player.steamID);
    }

    /// <summary>Opens a menu page: main, lobby, esc, settings or cosmetics (closing the others).</summary>
    public static MenuPage OpenMenu(string kind)
    {
        switch ((kind ?? "").ToLowerInvariant())
        {
            case "lobby": return MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
            case "esc": return MenuManager.instance.PageOpen(MenuPageIndex.Escape);
            case "settings": return MenuManager.instance.PageOpen(MenuPageIndex.Settings);
            case "cosmetics": return MenuManager.instance.PageOpen(MenuPageIndex.Cosmetics);
            default: return MenuManager.instance.PageOpen(MenuPageIndex.Main);
        }
    }
}
