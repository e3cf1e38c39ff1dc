// Stand-in: builds the small world the mod runs in outside the game (the game's singletons, 3×3 terrain
// zones, the prefabs, a few placed objects and the local player) and tears it down again. Modes: "single",
// "host", "guest" (the same world; the Host then listens or connects), "dedicated" (no local player) and
// "menu" (the main menu only: FejdStartup and CinematicsManager, no world).
//
// Prefab ids (ZNetScene; items also in ObjectDB.m_items, recipes in ObjectDB.m_recipes):
//   items      Wood Stone Resin Coins Amber Ruby Raspberry Carrot CarrotSeeds RawMeat LeatherScraps
//              AxeStone Club Torch ArmorLeatherChest
//   pieces     piece_workbench (CraftingStation) wood_floor woodwall piece_chest_wood (Container) Cart (Vagon)
//   creatures  Player Boar (MonsterAI, Tameable) Deer (AnimalAI) Greyling Skeleton (hostile)
//              Skeleton_Friendly (summon: follows its player, answers RPC_UnSummon)
//   plants     Beech1 FirTree (TreeBase, also ZoneSystem vegetation) Beech_Sapling FirTree_Sapling (Plant)
//              sapling_carrot (Plant, costs CarrotSeeds) Pickable_Carrot (crop) RaspberryBush (wild, regrows)
//   recipes    Recipe_AxeStone Recipe_Club Recipe_Torch Recipe_ArmorLeatherChest
// Placed: the workbench, two floors, a worn wall, a chest (Coins, Amber, Ruby, Wood), a worn cart, one of
// each creature (the summon follows the local player), two trees, a sapling, a carrot seedling, two ripe
// carrots, a raspberry bush and a drop of wood. The local player (not on a dedicated server) carries
// Wood, Stone, Resin, CarrotSeeds, Raspberry, a worn AxeStone, a Torch and a Club (quality 2, equipped;
// its "attach" model has a "glow" child), has eaten a raspberry and has Staff_shield (SE_Shield), Rested
// and Wet on.
// Tokens: $item_wood $item_stone $item_resin $item_coins $item_amber $item_ruby $item_raspberries
//   $item_carrot $item_carrotseeds $item_meat_raw $item_leatherscraps $item_axe_stone $item_club $item_torch
//   $item_chest_leather $piece_workbench $piece_woodfloor $piece_woodwall $piece_chest_wood $tool_cart
//   $enemy_boar $enemy_deer $enemy_greyling $enemy_skeleton $piece_sapling_beech $piece_sapling_fir
//   $piece_sapling_carrot $se_shield $se_rested $se_wet
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class StandInWorld
{
    static readonly List<GameObject> s_roots = new List<GameObject>();
    static Transform s_prefabs;

    // Gentle waves, so levelling and raising show in the heights.
    static float Ground(float x, float z) => 0.4f * Mathf.Sin(x * 0.08f) + 0.3f * Mathf.Cos(z * 0.11f);

    public static void Build(string mode)
    {
        Teardown();
        GameObject cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        s_roots.Add(cam);
        // The main menu, before any world: only the start screen and its intro film.
        if (mode == "menu") { Root<FejdStartup>("_FejdStartup"); Root<CinematicsManager>("_Cinematics"); return; }
        ZNet net = Root<ZNet>("_ZNet");
        net.m_isDedicated = mode == "dedicated";
        Root<ZNetScene>("_ZNetScene");
        Root<ZoneSystem>("_ZoneSystem");
        Root<ObjectDB>("_ObjectDB");
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++) s_roots.Add(Heightmap.StandInCreate(new Vector3(x * 64f, 0f, z * 64f), Ground).gameObject);
        Root<EnvMan>("_EnvMan"); Root<RandEventSystem>("_RandEventSystem"); Root<ClutterSystem>("_ClutterSystem");
        Root<Minimap>("_Minimap"); Root<Hud>("_Hud"); Root<Game>("_Game"); Root<Console>("_Console"); Root<InventoryGui>("_InventoryGui");
        Root<Menu>("_Menu");
        cam.AddComponent<GameCamera>();

        GameObject root = new GameObject("_Prefabs");
        root.SetActive(false);
        s_roots.Add(root);
        s_prefabs = root.transform;
        Prefabs();

        Player player = null;
        if (!net.m_isDedicated)
        {
            player = Place("Player", 0f, 0f).GetComponent<Player>();
            player.m_playerName = Game.instance.GetPlayerProfile().GetName();
            player.m_playerID = net.GetUID();
            player.SetLocalPlayer();
            Inventory inv = player.GetInventory();
            inv.AddItem(P("Wood"), 30); inv.AddItem(P("Stone"), 20); inv.AddItem(P("Resin"), 10);
            inv.AddItem(P("CarrotSeeds"), 10); inv.AddItem(P("Raspberry"), 5); inv.AddItem(P("Torch"), 1);
            inv.AddItem(P("AxeStone"), 1).m_durability = 40f;
            ItemDrop.ItemData club = inv.AddItem(P("Club"), 1);
            club.m_quality = 2;
            club.m_durability = club.GetMaxDurability();
            player.EquipItem(club);
            player.GetFoods().Add(new Player.Food { m_name = "Raspberry", m_item = P("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone(), m_time = 600f, m_health = 7f, m_stamina = 20f });
            Effect<SE_Shield>(player, "Staff_shield", "$se_shield", 120f);
            Effect<StatusEffect>(player, "Rested", "$se_rested", 480f);
            Effect<StatusEffect>(player, "Wet", "$se_wet", 60f);
        }

        Place("piece_workbench", 4f, 4f);
        Place("wood_floor", 8f, 0f); Place("wood_floor", 10f, 0f);
        Place("woodwall", 8f, -1f).GetComponent<WearNTear>().Damage(Hit(120f));
        Place("Cart", -6f, 4f).GetComponent<WearNTear>().Damage(Hit(100f));
        Container chest = Place("piece_chest_wood", 4f, -3f).GetComponent<Container>();
        chest.GetComponent<Piece>().SetCreator(net.GetUID());
        Inventory box = chest.GetInventory();
        box.AddItem(P("Coins"), 20); box.AddItem(P("Amber"), 2); box.AddItem(P("Ruby"), 1); box.AddItem(P("Wood"), 10);
        Place("Boar", 12f, 12f); Place("Deer", -12f, 14f); Place("Greyling", 25f, -25f); Place("Skeleton", -25f, -25f);
        if (player != null)
        {
            GameObject summon = Place("Skeleton_Friendly", -3f, -3f);
            summon.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
            summon.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
        }
        Place("Beech1", 16f, -6f); Place("FirTree", 18f, -10f); Place("Beech_Sapling", 14f, -9f);
        Place("sapling_carrot", 2f, 8f); Place("Pickable_Carrot", 3f, 8f); Place("Pickable_Carrot", 4f, 8f);
        Place("RaspberryBush", -5f, 8f);
        Place("Wood", 1f, 2f).GetComponent<ItemDrop>().SetStack(5);
    }

    // Networked objects go first, then the singletons (ZNet last of all closes its sockets).
    public static void Teardown()
    {
        foreach (ZNetView v in Object.FindObjectsOfType<ZNetView>()) Object.DestroyImmediate(v.gameObject);
        for (int i = s_roots.Count - 1; i >= 0; i--) if (s_roots[i] != null) Object.DestroyImmediate(s_roots[i]);
        s_roots.Clear();
    }

    static void Prefabs()
    {
        GameObject wood = Item("Wood", "$item_wood", ItemType.Material, 50), stone = Item("Stone", "$item_stone", ItemType.Material, 50);
        GameObject resin = Item("Resin", "$item_resin", ItemType.Material, 50), scraps = Item("LeatherScraps", "$item_leatherscraps", ItemType.Material, 50);
        Item("Coins", "$item_coins", ItemType.Material, 999); Item("Amber", "$item_amber", ItemType.Material, 20); Item("Ruby", "$item_ruby", ItemType.Material, 20);
        GameObject raspberry = Item("Raspberry", "$item_raspberries", ItemType.Consumable, 50, 7f), carrot = Item("Carrot", "$item_carrot", ItemType.Consumable, 50, 8f);
        GameObject seeds = Item("CarrotSeeds", "$item_carrotseeds", ItemType.Material, 100), meat = Item("RawMeat", "$item_meat_raw", ItemType.Material, 20);
        GameObject axe = Item("AxeStone", "$item_axe_stone", ItemType.OneHandedWeapon, 1, 0f, 100f), club = Item("Club", "$item_club", ItemType.OneHandedWeapon, 1, 0f, 100f);
        GameObject torch = Item("Torch", "$item_torch", ItemType.Torch, 1, 0f, 20f), armor = Item("ArmorLeatherChest", "$item_chest_leather", ItemType.Chest, 1, 0f, 400f);
        // The club's model carries a glow, as upgraded items do.
        GameObject attach = new GameObject("attach");
        attach.transform.SetParent(club.transform, false);
        new GameObject("glow").transform.SetParent(attach.transform, false);

        Piece benchPiece = Piece("piece_workbench", "$piece_workbench", new Vector3(1.5f, 1f, 0.8f), 400f, null, Req(wood, 10));
        benchPiece.m_category = global::Piece.PieceCategory.Crafting;
        CraftingStation bench = benchPiece.gameObject.AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        Piece("wood_floor", "$piece_woodfloor", new Vector3(2f, 0.25f, 2f), 200f, bench, Req(wood, 2)).m_category = global::Piece.PieceCategory.BuildingWorkbench;
        Piece("woodwall", "$piece_woodwall", new Vector3(2f, 2f, 0.25f), 200f, bench, Req(wood, 2)).m_category = global::Piece.PieceCategory.BuildingWorkbench;
        Piece chest = Piece("piece_chest_wood", "$piece_chest_wood", new Vector3(1f, 0.8f, 0.6f), 200f, bench, Req(wood, 10));
        chest.m_category = global::Piece.PieceCategory.Furniture;
        chest.gameObject.AddComponent<Container>().m_name = "$piece_chest_wood";
        Piece("Cart", "$tool_cart", new Vector3(1.5f, 1f, 2.5f), 300f, bench, Req(wood, 20)).gameObject.AddComponent<Vagon>();

        Recipe(axe, bench, Req(wood, 5), Req(stone, 4)); Recipe(club, bench, Req(wood, 6));
        Recipe(torch, null, Req(wood, 1), Req(resin, 1)); Recipe(armor, bench, Req(scraps, 6));

        Player player = Creature<Player>("Player", "Human", Character.Faction.Players, 25f, new Vector3(0.6f, 0.9f, 0.6f));
        player.m_biome = Heightmap.Biome.None;
        player.gameObject.AddComponent<VisEquipment>();
        Character boar = Creature<Character>("Boar", "$enemy_boar", Character.Faction.ForestMonsters, 10f, new Vector3(0.7f, 0.4f, 0.7f));
        Monster(boar, 8f, 3f).gameObject.AddComponent<Tameable>();
        Drops(boar, meat, 1, 2, 1f); Drops(boar, scraps, 1, 1, 0.5f);
        Character deer = Creature<Character>("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 10f, new Vector3(0.7f, 0.6f, 0.7f));
        deer.gameObject.AddComponent<AnimalAI>();
        Drops(deer, meat, 1, 2, 1f);
        Character greyling = Creature<Character>("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, 20f, new Vector3(0.6f, 0.5f, 0.6f));
        greyling.m_biome = Heightmap.Biome.BlackForest;
        Monster(greyling, 15f, 4f);
        Drops(greyling, resin, 1, 2, 1f);
        Character skeleton = Creature<Character>("Skeleton", "$enemy_skeleton", Character.Faction.Undead, 40f, new Vector3(0.6f, 0.9f, 0.6f));
        skeleton.m_biome = Heightmap.Biome.BlackForest;
        Monster(skeleton, 15f, 8f);
        Character summon = Creature<Character>("Skeleton_Friendly", "$enemy_skeleton", Character.Faction.Players, 40f, new Vector3(0.6f, 0.9f, 0.6f));
        Monster(summon, 15f, 8f).gameObject.AddComponent<Tameable>();

        GameObject beech = Tree("Beech1", 30f, wood), fir = Tree("FirTree", 40f, wood);
        Plant("Beech_Sapling", "$piece_sapling_beech", 120f, 2f, null, beech);
        Plant("FirTree_Sapling", "$piece_sapling_fir", 120f, 2f, null, fir);
        GameObject ripe = Pickable("Pickable_Carrot", carrot, 1, 0f);
        Plant("sapling_carrot", "$piece_sapling_carrot", 60f, 0.5f, Req(seeds, 1), ripe);
        Pickable("RaspberryBush", raspberry, 1, 5f);
    }

    static T Root<T>(string name) where T : Component
    {
        GameObject go = new GameObject(name);
        s_roots.Add(go);
        return go.AddComponent<T>();
    }

    static GameObject P(string id) => ZNetScene.instance.GetPrefab(id);

    static GameObject Place(string id, float x, float z) => Object.Instantiate(P(id), new Vector3(x, Ground(x, z), z), Quaternion.identity);

    static HitData Hit(float damage)
    {
        HitData hit = new HitData();
        hit.m_damage.m_blunt = damage;
        return hit;
    }

    // A shape under the inactive prefab root (so it never wakes), networked, registered by its id.
    static GameObject Prefab(string id, PrimitiveType shape, Vector3 size, string layer)
    {
        GameObject go = GameObject.CreatePrimitive(shape);
        go.name = id;
        go.transform.SetParent(s_prefabs, false);
        go.transform.localScale = size;
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.StandInAddPrefab(go);
        return go;
    }

    static GameObject Item(string id, string token, ItemType type, int maxStack, float food = 0f, float durability = 0f)
    {
        GameObject go = Prefab(id, PrimitiveType.Cube, Vector3.one * 0.3f, "item");
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = token;
        data.m_shared.m_itemType = type;
        data.m_shared.m_maxStackSize = maxStack;
        data.m_shared.m_food = food;
        data.m_shared.m_useDurability = durability > 0f;
        data.m_shared.m_maxDurability = durability;
        data.m_durability = durability;
        data.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    static Piece.Requirement Req(GameObject item, int amount) => new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };

    static Piece Piece(string id, string token, Vector3 size, float health, CraftingStation station, params Piece.Requirement[] resources)
    {
        Piece piece = Prefab(id, PrimitiveType.Cube, size, "piece").AddComponent<Piece>();
        piece.m_name = token;
        piece.m_craftingStation = station;
        piece.m_resources = resources;
        piece.gameObject.AddComponent<WearNTear>().m_health = health;
        return piece;
    }

    static void Recipe(GameObject item, CraftingStation station, params Piece.Requirement[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item.GetComponent<ItemDrop>();
        recipe.m_craftingStation = station;
        recipe.m_resources = resources;
        ObjectDB.instance.m_recipes.Add(recipe);
    }

    static T Creature<T>(string id, string token, Character.Faction faction, float health, Vector3 size) where T : Character
    {
        T c = Prefab(id, PrimitiveType.Capsule, size, "character").AddComponent<T>();
        c.m_name = token;
        c.m_faction = faction;
        c.m_health = health;
        return c;
    }

    static MonsterAI Monster(Character c, float viewRange, float damage)
    {
        MonsterAI ai = c.gameObject.AddComponent<MonsterAI>();
        ai.m_viewRange = viewRange;
        ai.m_attackDamage = damage;
        return ai;
    }

    static void Drops(Character c, GameObject item, int min, int max, float chance)
    {
        CharacterDrop drop = c.GetComponent<CharacterDrop>() ?? c.gameObject.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_amountMin = min, m_amountMax = max, m_chance = chance });
    }

    static GameObject Tree(string id, float health, GameObject wood)
    {
        GameObject go = Prefab(id, PrimitiveType.Cylinder, new Vector3(0.6f, 4f, 0.6f), "static_solid");
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_health = health;
        tree.m_dropItem = wood;
        ZoneSystem.instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = id, m_prefab = go });
        return go;
    }

    // Saplings and seedlings are pieces placed with the cultivator, as in the game.
    static void Plant(string id, string token, float growTime, float radius, Piece.Requirement seed, GameObject grown)
    {
        GameObject go = Prefab(id, PrimitiveType.Cylinder, new Vector3(0.2f, 0.3f, 0.2f), "piece_nonsolid");
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = seed == null ? new Piece.Requirement[0] : new[] { seed };
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = token;
        plant.m_growTime = growTime;
        plant.m_growRadius = radius;
        plant.m_grownPrefabs = new[] { grown };
    }

    static GameObject Pickable(string id, GameObject item, int amount, float respawnMinutes)
    {
        GameObject go = Prefab(id, PrimitiveType.Sphere, Vector3.one * 0.5f, "piece_nonsolid");
        Pickable p = go.AddComponent<Pickable>();
        p.m_itemPrefab = item;
        p.m_amount = amount;
        p.m_respawnTimeMinutes = respawnMinutes;
        return go;
    }

    static void Effect<T>(Character c, string name, string token, float ttl) where T : StatusEffect
    {
        T se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = token;
        se.m_ttl = ttl;
        c.GetSEMan().AddStatusEffect(se);
    }
}
