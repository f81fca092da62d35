/*
 * Binds the settings, fits Harmony patches to the game's save loading, package list, item selling
 * and far-item handling, then keeps the tent and its shop offer current every frame. Update drives
 * the tent (EnsureTentEstate, TentTick) and the sale (FortSaleTick). Every two seconds
 * FortSaleTick decides whether a ShopItemSpawner holding the tent chest's template should stand
 * beside the Fort's map and instrument stall, then builds or removes it. A prefix on ShipItem.Sell
 * records the price asked for the tent chest, and the postfix marks the tent's house bought, sets
 * the mode to 'p' and writes the place, which keeps FortSaleTick from offering it again. A prefix
 * on LoadGame reads the tent's place from the save before the game applies it and removes the
 * spawner so it is rebuilt afterwards.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BaseCamp
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.alsatra.sailwind.betterstoves", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class BaseCampPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid also serves as the Harmony id, so all of this plugin's patches are registered
        /// under it.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.basecamp";
        public const string Name = "Base Camp - A Portable Wall Tent";
        public const string Version = "0.1.4";

        /// <summary>
        /// Set in Awake. The static patch methods check it for null before using it.
        /// </summary>
        internal static BaseCampPlugin Instance;
        internal static ManualLogSource Log;
        internal const string ItemName = "Base Camp - Wall Tent";
        internal const int DefaultCrowns = 1000; // the tent's sale price in crowns
        const float CrownStartRate = 0.5f; // the shop's price: the item's value times this - value 2000 for the tent's 1000 crowns
        Shader _sh;
        /// <summary>
        /// Warning count shared by both try blocks in Update: warnings print while it is 0, 1 or 2,
        /// so three in total, and later faults stay silent.
        /// </summary>
        int _notes;

        // the tent's chest: its sizes
        private const float TcX = 0.50f, TcY0 = -0.29f, TcY1 = 0.22f, TcZ = 0.38f, TcT = 0.025f; // x half width, y bottom..top, z half depth
        private const float TcLidY0 = 0.19f, TcLidY1 = 0.28f, TcLidTop = 0.315f; // the lid: rim bottom, its top rim, the crown's top
        private const float TcSkirt = 0.022f, TcLip = 0.012f;
        private const float TcFoot = -0.345f, TcPlinth = -0.195f, TcPlinthOut = 0.028f; // the feet's lowest point, the plinth's bottom, and its outset to each side

        private ConfigEntry<int> _ctPrice, _ctNumberCfg;
        private ConfigEntry<bool> _ctForSale;
        private ConfigEntry<float> _fsNudgeE, _fsNudgeN; // the sale spot's nudge, east and north
        private GameObject _ctEstGo;
        private GameObject _ctEstUi;
        private PurchasableBoat _ctPb;
        private BoatLocalItems _ctLi;
        private BoxCollider _ctVol;
        private bool _ctEstDead;
        private float _ctItemTick;
        private Transform _ctTent;
        const string CtFlaps = "tent.flap";
        private const string TentPlaceKey = "BaseCamp.Place";
        const float TentW = 4.3f, TentD = 5f; // the tent's own footprint
        const float TentWall = 1.25f; // the canvas wall top
        const float TentRidge = 2.75f; // the fly's peak
        const float TentFly = 0.25f; // the fly's spread below the wall top
        const float TentDoorHalf = 0.55f, TentDoorTop = 1.95f; // the standing doorway's half width and its top
        private Vector3 _ctAt;
        private float _ctYaw;
        private GameObject _ctRoot;
        private Material _cCanvas, _cOak, _cRope, _cStone, _cIron;
        float _ctBuildTry;

        static ShipItem _tgHeld;
        static bool _tgGreen;
        ShipItem _tgLast;
        GameObject _tgGo;
        Material _tgMat;
        float _tgNext;
        bool _tgHave;
        Vector3 _tgLocal;
        Color _tgCol, _tgWant;
        const float TgEvery = 0.2f;
        const string TgOkWords = "Press the use key to pitch your tent here";
        const string TgChooseWords = "Press the use key to choose a place for your tent";
        ShipItem _tgPlaceFor;

        static GameObject _tentTpl;
        static Transform _tentHold;
        static bool _tentTplTried;
        static bool _tentRepop;

        static bool _textHook;
        const float PutBackWithin = 300f;
        const float PutAwayBeyond = 600f;

        /// <summary>
        /// Instance and Log are set first because the patches and the rest of Awake use them.
        /// BindTent must run before the closing log line, which reads _ctPrice and _ctNumberCfg.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            BindTent(Name);
            AlsatraShared.IndoorWeather.Ensure(gameObject, s => Logger.LogInfo("Base Camp: " + s));
            try
            {
                // Each patch sits in its own try, so one that fails leaves the others fitted. The
                // outer try catches a failure in creating Harmony, in the LoadGame patch or in the
                // SaveBlock install.
                var h = new Harmony(Guid);
                var loadGame = AccessTools.Method(typeof(SaveLoadManager), "LoadGame");
                if (loadGame != null)
                {
                    // Priority.First puts this prefix ahead of other LoadGame prefixes, so the
                    // tent's place is taken from the file before the game reads the save.
                    h.Patch(loadGame, prefix: new HarmonyMethod(typeof(BaseCampPlugin), "BeforeLoadGame") { priority = Priority.First });
                }
                else
                {
                    Logger.LogWarning("Base Camp: SaveLoadManager.LoadGame not found - the tent's save entry may not be there when a save is read.");
                }
                AlsatraShared.SaveBlock.Install(h, Logger, "BaseCamp");
                // the tent's chest among the game's packages
                try
                {
                    Logger.LogInfo("Base Camp: " + PatchTentPackage(h) + ".");
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Base Camp: NO tent chest - " + e.Message);
                }
                // the tent's chest sold at Fort Aestrin, set out by the map and instrument stall
                try
                {
                    Logger.LogInfo("Base Camp: " + PatchFortSale(h) + ".");
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Base Camp: NO sale at Fort Aestrin - " + e.Message);
                }
                // the tent's chest kept from the game's far-item rule
                try
                {
                    Logger.LogInfo("Base Camp: " + TentChestKeep.Patch(h) + ".");
                }
                catch (Exception e)
                {
                    // The flag is raised when the patch could not be fitted.
                    TentChestKeep.Off = true;
                    Logger.LogWarning("Base Camp: the tent's chest NOT kept from the game's far-item rule - the game's rule as it is - " + e.Message);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Base Camp: the patches were not fitted - " + e.Message);
            }
            // These config reads sit outside every try, so BindTent must already have created the
            // entries.
            Logger.LogInfo(Name + " " + Version + " loaded: the wall tent in its chest '" + ItemName + "'"
                + ", for sale at Fort Aestrin by the map and instrument stall (" + _ctPrice.Value + " Aestrin Crowns, house number " + _ctNumberCfg.Value + ", chest item " + TentPackageNumber
                + ").");
        }

        void Update()
        {
            // The two try blocks below are separate, so a fault in the tent code still lets the
            // sale tick run in the same frame.
            AlsatraShared.SaveBlock.EnsureTable();
            try { EnsureTentEstate(); TentTick(); }
            catch (Exception e) { if (_notes++ < 3) Logger.LogWarning("Base Camp: the tent - " + e.Message); }
            try { FortSaleTick(); }
            catch (Exception e) { if (_notes++ < 3) Logger.LogWarning("Base Camp: the tent for sale at Fort Aestrin - " + e.Message); }
        }

        private static void BeforeLoadGame(int backupIndex) // before the save is read: the tent's place out of the save file, and the Fort's sale set out afresh
        {
            // Bumped on every load, before any step in this prefix can throw.
            TowerFireplace.LoadEpoch++;
            // Every step of this prefix has its own try, so a failure in one still lets the later
            // steps run. The method returns void, so the game's LoadGame always runs afterwards.
            try
            {
                AlsatraShared.SaveBlock.EnsureTable();
                if (Instance != null)
                {
                    Instance.EnsureTentEstate();
                }
            }
            catch (Exception e)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("Base Camp: before the load - " + e.Message);
                }
            }
            // f stays null when Instance is missing or the file can't be read, and then the place
            // step below is skipped.
            SaveContainer f = null;
            if (Instance != null)
            {
                try
                {
                    f = ReadSaveFile(backupIndex);
                }
                catch (Exception e)
                {
                    Instance.Logger.LogWarning("Base Camp: the save file could not be read before the load - " + e.Message);
                }
            }
            try
            {
                if (Instance != null && f != null)
                {
                    Instance.TentPlaceFromSave(f.modData, "the save file");
                }
            }
            catch (Exception e)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("Base Camp: the tent's place before the load - " + e.Message);
                }
            }
            try
            {
                // Called only for its effect; the returned template is discarded and any exception
                // ignored.
                TentTemplate();
            }
            catch (Exception)
            {
            }
            try
            {
                if (Instance != null)
                {
                    // Destroys any existing spawner and zeroes _fsNext, so FortSaleTick re-decides
                    // on its first frame after the load.
                    Instance.FortSaleForget();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Note(string s) // a pop-over above the hotbar
        {
            // Best effort: nothing is shown when NotificationUi has no instance, and any exception
            // is swallowed.
            try
            {
                if (NotificationUi.instance != null)
                {
                    NotificationUi.instance.ShowNotification(s);
                }
            }
            catch (Exception)
            {
            }
        }


        // ---- the tent's chest, for sale at Fort Aestrin ----

        internal static int ChestValue(int crowns) // the chest's value, for the shop to ask the crowns at the coin's starting rate
        {
            // Divides by the rate and rounds, with a floor of 1. For example, 1000 crowns / 0.5 =
            // 2000, and a price of 0 gives max(1, 0) = 1, so the value is never zero.
            return Mathf.Max(1, Mathf.RoundToInt(crowns / CrownStartRate));
        }

        // ---- the tent's chest, for sale at Fort Aestrin: the game's shop item spawner, on the Fort's scenery ----

        private const string FortScenery = "island 15 M (Fort) scenery";
        internal const int FortIsland = 15;
        private const string FortIslandName = "island 15 M (Fort)";
        internal const int TentPackageNumber = 32755; // the chest's package number
        private const string FortStall = "market stall medi 1 (1)";
        private const string FortShop = "shop area (1)";
        private const string FortKeeper = "shopkeeper (10)";
        /// <summary>
        /// Metres the barrel cradle's spawner is pushed along the island's back direction.
        /// </summary>
        private const float FsRackMove = 1f;
        private GameObject _fsSpawner; // the tent's chest spawner, in the Fort's scenery
        /// <summary>
        /// Time.time before which FortSaleTick does nothing: normally two seconds after the last
        /// check, thirty after a failed build.
        /// </summary>
        private float _fsNext;
        /// <summary>
        /// Caps the sale warnings at three, shared by FsMoveRack and FortSaleBuild failures.
        /// </summary>
        private int _fsNotes;
        /// <summary>
        /// Once set, FsMoveRack returns at once, so the cradle is moved only once per plugin
        /// lifetime.
        /// </summary>
        private ShopItemSpawner _fsRackMoved;

        /// <summary>
        /// Called when the offer should no longer stand and before each load. Zeroing _fsNext lets
        /// the next tick run immediately.
        /// </summary>
        internal void FortSaleForget()
        {
            if (_fsSpawner != null)
            {
                UnityEngine.Object.Destroy(_fsSpawner);
            }
            _fsSpawner = null;
            _fsNext = 0f;
        }

        private void FortSaleTick()
        {
            if (Time.time < _fsNext)
            {
                return;
            }
            // The schedule is set before any work, so a throw further down still waits the two
            // seconds.
            _fsNext = Time.time + 2f;
            try
            {
                // The cradle is moved first, in its own try, so a failure there does not stop the
                // chest being set out.
                FsMoveRack();
            }
            catch (Exception e)
            {
                if (_fsNotes++ < 3)
                {
                    Logger.LogWarning("Base Camp: moving Lilith's Furniture's barrel cradle - " + e.Message);
                }
            }
            // The offer stands only while the sale is enabled, the tent's house exists and is
            // unbought, the mode is 'n', a game is in play and not loading, and a chest template
            // exists. If any of these fails, an existing spawner is torn down.
            var want = _ctForSale != null && _ctForSale.Value && _ctPb != null && !_ctPb.isPurchased()
                && _ctMode == 'n' && GameState.playing && !GameState.currentlyLoading && TentTemplate() != null;
            if (!want)
            {
                if (_fsSpawner != null)
                {
                    FortSaleForget();
                }
                return;
            }
            // A spawner that already exists is left alone until want turns false.
            if (_fsSpawner != null)
            {
                return;
            }
            var scenery = FortSceneryRoot();
            // Null while the Fort's scenery is not loaded or not active, so the build waits for a
            // later tick.
            if (scenery == null)
            {
                return;
            }
            try
            {
                FortSaleBuild(scenery);
            }
            catch (Exception e)
            {
                if (_fsNotes++ < 3)
                {
                    Logger.LogWarning("Base Camp: setting out the tent for sale at Fort Aestrin - " + e.Message + "\n" + e.StackTrace);
                }
                // A spawner that was partly built is removed, and the retry waits 30 s instead of
                // 2 so repeated failures stay quiet.
                if (_fsSpawner != null)
                {
                    UnityEngine.Object.Destroy(_fsSpawner);
                }
                _fsSpawner = null;
                _fsNext = Time.time + 30f;
            }
        }

        private static Transform FortSceneryRoot() // the Fort's scenery instance, in the loaded scene that carries the map and instrument stall
        {
            for (var s = 0; s < UnityEngine.SceneManagement.SceneManager.sceneCount; s++)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(s);
                if (!scene.isLoaded)
                {
                    continue;
                }
                foreach (var r in scene.GetRootGameObjects())
                {
                    // Requiring both the shop area and the stall beneath it picks the right
                    // instance when several roots share the name.
                    if (r != null && r.name == FortScenery && r.activeInHierarchy
                        && FsFind(r.transform, FortShop) != null && FsFind(r.transform, FortStall) != null)
                    {
                        return r.transform;
                    }
                }
            }
            return null;
        }

        private static Transform FsFind(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            // Transform.Find with a plain name only searches direct children. The loop below
            // recurses depth-first and returns the first match in that order, or null.
            var f = root.Find(name);
            if (f != null)
            {
                return f;
            }
            foreach (Transform t in root)
            {
                f = FsFind(t, name);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        private void FortSaleBuild(Transform sc) // the tent's chest on the street by the map and instrument stall, a shop item spawner with the tent's chest in its place
        {
            var proto = TentTemplate();
            if (proto == null)
            {
                return;
            }
            var stall = FsFind(sc, FortStall);
            var keeper = FsFind(sc, FortKeeper);
            // The floor height is taken from the shopkeeper if found, else from the stall.
            var floorY = keeper != null ? keeper.position.y : stall.position.y;
            // The nudge is added before TransformPoint, so east and north are the scenery's local
            // x and z. FsSpot.y is used as the local z.
            var nudge = new Vector3(_fsNudgeE != null ? _fsNudgeE.Value : 0f, 0f, _fsNudgeN != null ? _fsNudgeN.Value : 0f);
            var pos = sc.TransformPoint(new Vector3(FsSpot.x, 0f, FsSpot.y) + nudge);
            pos.y = floorY;
            // Faces the chest opposite to the scenery's own forward.
            var rot = sc.rotation * Quaternion.Euler(0f, 180f, 0f);
            // A non-null result only describes a problem for the log. The build goes ahead either
            // way.
            var where = FsSpotCheck(pos, rot, floorY, out var ground);
            // For example, with the floor at y = 10, ground hit at 10.5 is used, but a hit at 11.0
            // falls back to pos at y = 10.
            var put = (ground.collider != null && Mathf.Abs(ground.point.y - floorY) <= 0.8f) ? ground.point : pos; // the ground under the spot, when it lies near the stall's floor
            // Written on the template, so every chest the spawner copies from it carries the
            // value: 1000 crowns gives a value of 2000.
            proto.GetComponent<ShipItem>().value = ChestValue(_ctPrice.Value);
            var spawner = new GameObject("Base Camp - the tent's chest for sale (the game's shop item spawner)");
            spawner.transform.SetParent(sc, true);
            // Placed 0.35 m above the chosen ground point.
            spawner.transform.position = put + Vector3.up * 0.35f;
            spawner.transform.rotation = rot;
            var spawn = spawner.AddComponent<ShopItemSpawner>();
            spawn.itemPrefab = proto;
            spawn.priceMult = 1f;
            _fsSpawner = spawner;
            // The position in the scenery's frame is used only in the log, for setting the nudge.
            var onF = sc.InverseTransformPoint(put);
            var noteWhere = where != null ? " - NOTE: " + where + " (F1 'Sale spot nudge' moves it)" : "";
            Logger.LogInfo("Base Camp: 'Base Camp - Wall Tent' set out for sale at Fort Aestrin by the map and instrument stall (the game's shop item spawner, shop area 'shop area (1)'): "
                + "worth " + ChestValue(_ctPrice.Value) + ", so the shop " + "asks about " + _ctPrice.Value + " Aestrin Crowns at the coin's starting rate; at (" + onF.x.ToString("F2")
                + ", " + onF.y.ToString("F2") + ", " + onF.z.ToString("F2") + ") in the Fort scenery's frame, world " + put.ToString("F2") + noteWhere + ".");
        }

        /// <summary>
        /// Returns null when the spot is fit, else a short reason. ground is the nearest usable
        /// hit, or default when none is found.
        /// </summary>
        private static string FsSpotCheck(Vector3 p, Quaternion turn, float floorY, out RaycastHit ground)
        {
            ground = default(RaycastHit);
            var found = false;
            // The ray starts 1.2 m above p and runs 4 m down, so it reaches 2.8 m below p. It
            // tests all layers and ignores triggers.
            foreach (var h in Physics.RaycastAll(new Ray(p + Vector3.up * 1.2f, Vector3.down), 4f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Items, item rigidbodies and characters are skipped, so a chest or the player
                // standing there is never taken for ground.
                if (h.collider == null || h.collider.GetComponentInParent<ShipItem>() != null || h.collider.GetComponentInParent<ItemRigidbody>() != null
                    || h.collider.GetComponentInParent<CharacterController>() != null)
                {
                    continue;
                }
                // Keeps the nearest remaining hit, since RaycastAll returns hits in no set order.
                if (!found || h.distance < ground.distance)
                {
                    ground = h;
                    found = true;
                }
            }
            if (!found)
            {
                return "no ground found under it";
            }
            if (Mathf.Abs(ground.point.y - floorY) > 0.8f)
            {
                return "the ground " + (ground.point.y - floorY).ToString("F1") + " m from the stall's floor";
            }
            // A normal with y under 0.9 means a tilt beyond roughly 26 degrees.
            if (ground.normal.y < 0.9f)
            {
                return "the ground not level";
            }
            // The box is centred 0.43 m above the ground with half height 0.32, so it spans ground
            // + 0.11 to ground + 0.75 m.
            var mid = ground.point + turn * new Vector3(0f, 0.43f, 0f); // a box about the chest's size, above the ground
            var halfSize = new Vector3(0.55f, 0.32f, 0.43f);
            foreach (var c in Physics.OverlapBox(mid, halfSize, turn, ~0, QueryTriggerInteraction.Ignore))
            {
                if (c == null || c == ground.collider || c.GetComponentInParent<CharacterController>() != null || c.GetComponentInParent<ShipItem>() != null
                    || c.GetComponentInParent<ItemRigidbody>() != null)
                {
                    continue;
                }
                // Colliders whose top lies under 0.1 m above the ground are ignored, such as flush
                // boards or kerbs, leaving only things that rise into the box.
                if (c.bounds.max.y < ground.point.y + 0.1f)
                {
                    continue;
                }
                // Only the first blocker found is named.
                return "'" + c.gameObject.name + "' in the way";
            }
            return null;
        }


        // ---- moving Lilith's Furniture's merchandise out of the way: her barrel cradle, on the spot where the tent's chest is now sold ----

        private void FsMoveRack()
        {
            if (FloatingOriginManager.instance == null || !GameState.playing || GameState.currentlyLoading)
            {
                return;
            }
            if (_fsRackMoved != null)
            {
                return;
            }
            // The island is found by name among FloatingOriginManager's direct children.
            var island = FloatingOriginManager.instance.transform.Find(FortIslandName);
            if (island == null)
            {
                return;
            }
            foreach (var sp in island.GetComponentsInChildren<ShopItemSpawner>(true))
            {
                if (sp == null || sp.itemPrefab == null)
                {
                    continue;
                }
                // Only spawners whose prefab name contains "BarrelRack", compared
                // case-insensitively, are considered.
                if (sp.itemPrefab.name.IndexOf("BarrelRack", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // Restricting to spawners parented to the island itself makes localPosition
                // comparable with FsRackAt in the island's frame.
                if (sp.transform.parent != island)
                {
                    continue;
                }
                // A squared distance of 0.25 means within 0.5 m of FsRackAt.
                if ((sp.transform.localPosition - FsRackAt).sqrMagnitude > 0.25f) // the cradle's on the tent's spot
                {
                    continue;
                }
                var was = sp.transform.position;
                var fwd = island.TransformDirection(Vector3.back); // out toward the street, away from the shop's side
                fwd.y = 0f;
                // Guard for an island tilted so that its back points straight up or down, where
                // the flattened vector has no length.
                if (fwd.sqrMagnitude < 1e-6f)
                {
                    fwd = Vector3.back;
                }
                fwd.Normalize();
                sp.transform.position = was + fwd * FsRackMove;
                // The spawner's private fields are reached through Traverse, each access inside a
                // try so a missing field only skips that step.
                var tr = Traverse.Create(sp);
                ShipItem cradle = null;
                try
                {
                    cradle = tr.Field("item").GetValue<ShipItem>();
                }
                catch (Exception)
                {
                }
                var tookBack = false;
                // Only a cradle that is neither sold nor held is taken away. A bought or carried
                // one is left where it stands.
                if (cradle != null && !cradle.sold && cradle.held == null)
                {
                    try
                    {
                        // Taken off the shop area's sale list before it is destroyed, so the list
                        // holds no destroyed item.
                        var area = Traverse.Create(cradle).Field("shopArea").GetValue<ShopArea>();
                        if (area != null && area.itemsForSale != null)
                        {
                            area.itemsForSale.Remove(cradle);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        // Falls back to destroying the GameObject if the game's DestroyItem
                        // throws.
                        cradle.DestroyItem();
                    }
                    catch (Exception)
                    {
                        UnityEngine.Object.Destroy(cradle.gameObject);
                    }
                    try
                    {
                        // Clears the spawner's item, availability flag and respawn timer, so it
                        // holds no item and its timer starts from zero.
                        tr.Field("item").SetValue(null);
                        tr.Field("itemAvailableAtShop").SetValue(false);
                        tr.Field("respawnTimer").SetValue(0f);
                    }
                    catch (Exception)
                    {
                    }
                    tookBack = true;
                }
                // Recorded even when the cradle was left in place, so the spawner is never pushed
                // a second metre.
                _fsRackMoved = sp;
                Logger.LogInfo("Base Camp: Lilith's Furniture's barrel cradle (its spawner on the spot where the tent's chest is now sold) moved " + FsRackMove.ToString("F1") + " m toward the street: world " + was.ToString("F2") + " to " + sp.transform.position.ToString("F2")
                    + (tookBack ? "; the cradle it had set out taken back - it sets out another at the new place" : cradle != null ? "; its cradle left where it is (sold or in someone's hands)" : "") + ".");
                // Only the first matching spawner is moved.
                return;
            }
        }

        // ---- the chest sold at Fort Aestrin: the game's own Sell, the tent paid for ----

        internal static string PatchFortSale(Harmony h) // the chest's sale: the game's ShipItem.Sell, which the shop calls
        {
            // Type.EmptyTypes selects the parameterless Sell overload.
            var sell = AccessTools.Method(typeof(ShipItem), "Sell", Type.EmptyTypes);
            if (sell == null)
            {
                return "NO sale at Fort Aestrin (the game's ShipItem.Sell not found)";
            }
            // The prefix captures the price into Harmony's __state, and the postfix receives it
            // after the game's Sell has run.
            h.Patch(sell, prefix: new HarmonyMethod(typeof(BaseCampPlugin), "BeforeItemSell"),
                postfix: new HarmonyMethod(typeof(BaseCampPlugin), "AfterItemSell"));
            return "the tent's chest sold at Fort Aestrin as the game sells any item ('Base Camp - Wall Tent', its own shop item spawner; bought with the use key, paid in Aestrin Crowns)";
        }

        private static void BeforeItemSell(ShipItem __instance, out string __state) // the price the shop named for the chest, before the Sell settles
        {
            // A null state tells the postfix the item was not the tent chest, or was already sold.
            __state = null;
            try
            {
                if (__instance == null || __instance.sold || __instance.GetComponent<TentPackageMark>() == null)
                {
                    return;
                }
                // "?" stands in for the price when no shop area or shopkeeper is found, so the
                // postfix still treats the sale as done.
                __state = "?";
                var area = Traverse.Create(__instance).Field("shopArea").GetValue<ShopArea>();
                var sk = area != null ? area.GetShopkeeper() : null;
                if (sk != null)
                {
                    __state = sk.GetLocalPriceString(__instance);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void AfterItemSell(ShipItem __instance, string __state)
        {
            // The postfix runs for every Sell, so a null state is the only thing that separates
            // ordinary items from the tent chest.
            if (__state == null || Instance == null)
            {
                return;
            }
            try
            {
                Instance.FortSaleSold(__state);
            }
            catch (Exception e)
            {
                Instance.Logger.LogWarning("Base Camp: the chest bought - " + e.Message);
            }
        }

        private void FortSaleSold(string paid)
        {
            // The house is marked bought only if it isn't already. The estate UI, if any, is
            // registered first.
            if (_ctPb != null && !_ctPb.isPurchased())
            {
                if (_ctEstUi != null)
                {
                    _ctPb.RegisterUI(_ctEstUi);
                }
                _ctPb.LoadAsPurchased();
            }
            _ctMode = 'p'; // never offered again this game
            // Writes the new mode and place so the purchase is saved.
            TentPlaceWrite();
            if (_fsSpawner != null)
            {
                UnityEngine.Object.Destroy(_fsSpawner);
            }
            _fsSpawner = null;
            Note("Base Camp is yours.\nHold the chest and press the use key to choose a place for your tent.");
            // The log adds a warning if the house still does not report itself purchased.
            Logger.LogInfo("Base Camp: 'Base Camp - Wall Tent' bought at Fort Aestrin for " + paid + " - the wall tent is yours (its house " + (_ctNumberCfg != null ? _ctNumberCfg.Value : 0) + " bought"
                + (_ctPb != null && _ctPb.isPurchased() ? "" : " - WARNING: not marked bought") + "); its chest (item " + TentPackageNumber + ") in your hands; never offered again this game.");
        }

        // ---- materials, text and frames ----

        private static Shader GameShaderOf(Transform isl) // the shader the island's own buildings draw with - none of the terrain's, nor another mod's buildings'
        {
            if (isl == null)
            {
                return null;
            }
            foreach (var r in isl.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || r.sharedMaterial == null || r.sharedMaterial.shader == null)
                {
                    continue;
                }
                var sn = r.sharedMaterial.shader.name;
                // Skips materials whose shader name starts with Nature/ or Hidden/ or contains
                // Terrain, and materials whose names start with the listed prefixes.
                if (sn.StartsWith("Nature/") || sn.StartsWith("Hidden/") || sn.Contains("Terrain")
                    || r.sharedMaterial.name.StartsWith("martello tower") || r.sharedMaterial.name.StartsWith("saffron outpost") || r.sharedMaterial.name.StartsWith("sailwind farming"))
                {
                    continue;
                }
                var modded = false;
                // Walks up from the renderer to the island, rejecting it if any ancestor's name
                // starts with one of the listed prefixes. The first renderer that passes gives the
                // shader; null if none does.
                for (var t = r.transform; t != null && t != isl; t = t.parent)
                {
                    if (t.name.StartsWith("Martello Tower") || t.name.StartsWith("Sailwind Farming") || t.name.StartsWith("Saffron Outpost"))
                    {
                        modded = true;
                        break;
                    }
                }
                if (!modded)
                {
                    return r.sharedMaterial.shader;
                }
            }
            return null;
        }

        internal static int WorldButtonLayer() // the layer the game's own buttons in the world sit on
        {
            // A cached layer of 0 or more is returned at once.
            if (_worldBtnLayer >= 0)
            {
                return _worldBtnLayer;
            }
            // usable rejects layer 5 and any layer whose bit is clear in the fixed mask.
            Func<int, bool> usable = l => l != 5 && (-604165 & 1 << l) != 0;
            try
            {
                // Looks at the mooring dock button first, then at any GoPointerButton that has no
                // RectTransform, which leaves out canvas UI buttons.
                var dock = UnityEngine.Object.FindObjectOfType<GPButtonDockMooring>();
                if (dock != null && usable(dock.gameObject.layer))
                {
                    return _worldBtnLayer = dock.gameObject.layer;
                }
                foreach (var b in UnityEngine.Object.FindObjectsOfType<GoPointerButton>())
                {
                    if (b != null && usable(b.gameObject.layer) && b.GetComponent<RectTransform>() == null)
                    {
                        return b.gameObject.layer;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Falls back to layer 0 when no usable button is found or the search throws.
            return 0;
        }

        private Material Glass()
        {
            // Uses the Standard shader when found, else the island shader kept in _sh.
            var m = new Material(Shader.Find("Standard") ?? _sh);
            m.name = "base camp glass";
            if (m.HasProperty("_Mode"))
            {
                m.SetFloat("_Mode", 3f); // transparent
            }
            if (m.HasProperty("_SrcBlend"))
            {
                // Standard blending, no depth writes and the alpha-blend keyword together give
                // plain alpha transparency. The render queue moves it to the transparent pass,
                // 3000.
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }
            if (m.HasProperty("_DstBlend"))
            {
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }
            if (m.HasProperty("_ZWrite"))
            {
                m.SetInt("_ZWrite", 0);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", 0.85f);
            }
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return m;
        }

        private static Material TextMat(Font font) // a text material for a font, drawn in the world with depth
        {
            if (font == null)
            {
                return null;
            }
            Material m;
            // One material per font, reused while it still exists.
            if (_textMats.TryGetValue(font, out m) && m != null)
            {
                return m;
            }
            var sh = Shader.Find("UI/Default");
            if (sh == null)
            {
                // Without UI/Default, the font's own material is returned and is not cached, so
                // the lookup is repeated on each call.
                return font.material;
            }
            m = new Material(sh);
            m.name = "base camp text (" + font.name + ")";
            m.mainTexture = font.material.mainTexture;
            // UI/Default adds this vector to each texel. The font atlas carries glyphs in alpha,
            // so RGB becomes white and the vertex colour sets the text colour.
            m.SetVector("_TextureSampleAdd", new Vector4(1f, 1f, 1f, 0f));
            // A clip rectangle this large never clips.
            m.SetVector("_ClipRect", new Vector4(-1e6f, -1e6f, 1e6f, 1e6f));
            // LessEqual turns on the depth test, so the text is hidden behind nearer geometry.
            m.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            _textMats[font] = m;
            // The handler is added once for all fonts. When a font's atlas is rebuilt it copies
            // the new texture into the cached material, which would otherwise show stale glyphs.
            if (!_textHook)
            {
                _textHook = true;
                Font.textureRebuilt += fo =>
                {
                    Material tm;
                    if (fo != null && _textMats.TryGetValue(fo, out tm) && tm != null)
                    {
                        tm.mainTexture = fo.material.mainTexture;
                    }
                };
            }
            return m;
        }

        private static Font GameFont(string name)
        {
            try
            {
                // The first loaded font whose name matches, ignoring case, is used. Otherwise the
                // built-in Arial is returned, including when the search throws.
                foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f != null && string.Equals(f.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return f;
                    }
                }
            }
            catch (Exception)
            {
            }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Makes a named child whose local position is east E, height y and north N in the parent's
        /// frame, turned yaw degrees about the up axis. SetParent with false keeps these as local
        /// values.
        /// </summary>
        private static Transform CampFrame(Transform parent, string name, float E, float y, float N, float yaw)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(E, y, N);
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }
    }
}
