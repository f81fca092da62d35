// Stand-in: the game's start - the small world it builds in code (islands, the Fort's shop, the camp island, the prefab directory, the player); not the real game.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game
{
    /// <summary>The world, built in code. Coordinates are world metres; the shifting world's root stays at the origin.</summary>
    public static class World
    {
        public const int FortIsland = 15, CampIsland = 3;
        public static readonly Vector3 FortAt = Vector3.zero, CampAt = new Vector3(500f, 0f, 0f);
        public const float LandTop = 2.2f;
        public static readonly Vector3 Spawn = new Vector3(-75f, LandTop, 44.64f);      // the player's start, at the Fort
        public static readonly Vector3 SpawnLook = new Vector3(-78.45f, 2.45f, 44.64f); // the sale spot, looked at from the start
        public static Transform Player;
        static Material _wood, _iron, _stone, _coals, _food;

        public static void Build(int purse, bool stove, bool slot32755)
        {
            _wood = Mat("wood"); _iron = Mat("iron"); _stone = Mat("stone"); _coals = Mat("coals"); _food = Mat("food");
            new GameObject("save load manager").AddComponent<SaveLoadManager>();
            new GameObject("notifications").AddComponent<NotificationUi>();
            GameObject sounds = new GameObject("ui sounds");
            sounds.AddComponent<AudioSource>().clip = AudioClip.Create("ui click", 4410, 1, 44100, false);
            sounds.AddComponent<UISoundPlayer>();
            LookUi();
            GameState.modData = new Dictionary<string, string>();
            PlayerPurse.crowns = purse;

            GameObject world = new GameObject("shifting world");
            world.AddComponent<FloatingOriginManager>();
            Refs.shiftingWorld = world.transform;
            Refs.islands = new Transform[16];
            Transform fort = Refs.islands[FortIsland] = Island("island 15 M (Fort)", FortAt);
            Transform camp = Refs.islands[CampIsland] = Island("island 3 (Camp)", CampAt);

            GameObject[] dir = Prefabs(stove, slot32755);
            Fort(fort, dir[7]);
            Camp(camp, dir);
            MakePlayer();
            new GameObject("game").AddComponent<GameFrame>();
        }

        // the prefab directory: index 0 empty, then the game's items, switched off under a holder
        static GameObject[] Prefabs(bool withStove, bool slot32755)
        {
            GameObject hold = new GameObject("prefabs (switched off)");
            hold.SetActive(false);
            Transform h = hold.transform;
            GameObject[] dir = new GameObject[slot32755 ? 32756 : 64];
            dir[1] = Item<ShipItem>(h, 1, "crate", new Vector3(0.6f, 0.6f, 0.6f), 20, 8f, _wood).gameObject;
            dir[2] = Item<ShipItem>(h, 2, "rope coil", new Vector3(0.5f, 0.25f, 0.5f), 30, 5f, _wood).gameObject;
            ShipItem store = Item<ShipItem>(h, 3, "storage crate", new Vector3(0.8f, 0.6f, 0.6f), 40, 10f, _wood);
            store.gameObject.AddComponent<CrateInventory>();
            dir[3] = store.gameObject;
            ShipItem wood = Item<ShipItem>(h, 4, "firewood", new Vector3(0.45f, 0.12f, 0.12f), 2, 2f, _wood);
            wood.gameObject.AddComponent<StoveFuel>();
            dir[4] = wood.gameObject;
            ShipItem fish = Item<ShipItem>(h, 5, "fish", new Vector3(0.3f, 0.08f, 0.12f), 8, 0.5f, _food);
            fish.gameObject.AddComponent<CookableFood>();
            fish.gameObject.AddComponent<FoodState>();
            dir[5] = fish.gameObject;
            if (withStove) dir[6] = Stove(h);
            // another plug-in's furniture, for sale at the Fort
            dir[7] = Item<ShipItem>(h, 7, "Barrel Cradle (BarrelRack)", new Vector3(1f, 0.6f, 0.6f), 300, 15f, _wood).gameObject;
            if (slot32755) dir[32755] = Item<ShipItem>(h, 32755, "sea trunk (another mod)", new Vector3(0.9f, 0.5f, 0.5f), 200, 12f, _wood).gameObject;
            PrefabsDirectory pd = new GameObject("prefabs directory").AddComponent<PrefabsDirectory>();
            pd.directory = dir;
            return dir;
        }

        // a plain item: its class, saveable with its prefab number, a box mesh, a box collider, its rigidbody
        static T Item<T>(Transform parent, int index, string name, Vector3 size, int value, float mass, Material mat) where T : ShipItem
        {
            GameObject go = Child(name, parent, Vector3.zero);
            T si = go.AddComponent<T>();
            si.value = value; si.mass = mass; si.description = name;
            go.AddComponent<SaveablePrefab>().prefabIndex = index;
            Shape(go, Vector3.zero, size, mat);
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<ItemRigidbody>();
            return si;
        }

        // the game's stove: its body, pipe and coals, the door glow, the fuel box with its fire, smoke, light and crackle, the cook place and the chimney smoke
        static GameObject Stove(Transform h)
        {
            GameObject go = Child("stove", h, Vector3.zero);
            ShipItemStove st = go.AddComponent<ShipItemStove>();
            st.value = 600; st.mass = 60f; st.big = true; st.description = "stove";
            go.AddComponent<SaveablePrefab>().prefabIndex = 6;
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.center = new Vector3(0f, 0.45f, 0f); bc.size = new Vector3(0.6f, 0.9f, 0.5f);
            go.AddComponent<ItemRigidbody>();
            AudioSource sizzle = go.AddComponent<AudioSource>();
            sizzle.clip = AudioClip.Create("stove sizzle", 44100, 1, 44100, false);
            Set(st, "audio", sizzle);
            Set(st, "cookEfficiency", 1.2f);
            Shape(Child("stove body", go.transform, Vector3.zero), new Vector3(0f, 0.35f, 0f), new Vector3(0.6f, 0.7f, 0.5f), _iron);
            Shape(Child("stove legs", go.transform, Vector3.zero), new Vector3(0f, 0.03f, 0f), new Vector3(0.55f, 0.06f, 0.45f), _iron);
            Shape(Child("stove pipe", go.transform, new Vector3(0.15f, 0.95f, 0.1f)), Vector3.zero, new Vector3(0.12f, 0.5f, 0.12f), _iron);
            Shape(Child("coals", go.transform, new Vector3(0f, 0.12f, 0f)), Vector3.zero, new Vector3(0.3f, 0.05f, 0.3f), _coals);
            Light glow = Child("door glow", go.transform, new Vector3(0f, 0.25f, -0.3f)).AddComponent<Light>();
            glow.type = LightType.Point; glow.intensity = 0.9f; glow.range = 4f; glow.color = new Color(1f, 0.55f, 0.25f);

            GameObject box = Child("fuel box", go.transform, new Vector3(0f, 0.2f, 0f));
            BoxCollider fb = box.AddComponent<BoxCollider>();
            fb.size = new Vector3(0.4f, 0.3f, 0.3f); fb.isTrigger = true;
            StoveFuelTrigger ft = box.AddComponent<StoveFuelTrigger>();
            box.AddComponent<AudioSource>().clip = AudioClip.Create("stove crackle", 44100, 1, 44100, false);
            ParticleSystem fire = Child("fire", box.transform, Vector3.zero).AddComponent<ParticleSystem>();
            ParticleSystem.EmissionModule em = fire.emission;
            em.rateOverTime = 15f;
            ParticleSystem.ShapeModule sh = fire.shape;
            sh.radius = 0.1f;
            ParticleSystem fireSmoke = Child("fire smoke", fire.transform, new Vector3(0f, 0.2f, 0f)).AddComponent<ParticleSystem>();
            Light fl = Child("fire light", box.transform, new Vector3(0f, 0.1f, 0f)).AddComponent<Light>();
            fl.type = LightType.Point; fl.intensity = 1.5f; fl.range = 2f; fl.color = new Color(1f, 0.6f, 0.3f);
            Set(ft, "fireParticles", fire);
            Set(ft, "smokeParticles", fireSmoke);
            Set(ft, "light", fl);

            GameObject cook = Child("cook place", go.transform, new Vector3(0f, 0.72f, 0f));
            BoxCollider cb = cook.AddComponent<BoxCollider>();
            cb.size = new Vector3(0.4f, 0.1f, 0.3f); cb.isTrigger = true;
            StoveCookTrigger ct = cook.AddComponent<StoveCookTrigger>();
            ct.stove = st;
            st.slots = new StoveCookTrigger[] { ct };
            Child("stove smoke", go.transform, new Vector3(0.15f, 1.22f, 0.1f)).AddComponent<ParticleSystem>();
            return go;
        }

        // an island under the shifting world: land as a big box whose top is at LandTop
        static Transform Island(string name, Vector3 at)
        {
            GameObject isl = Child(name, Refs.shiftingWorld, at);
            BoxCollider land = Child("land", isl.transform, Vector3.zero).AddComponent<BoxCollider>();
            land.center = new Vector3(0f, LandTop - 5f, 0f);
            land.size = new Vector3(200f, 10f, 200f);
            isl.AddComponent<IslandHorizon>();
            return isl.transform;
        }

        // the Fort: its scenery scene with the shop by the sale spot, the barrel cradle's spawner, the dock with its mooring button
        static void Fort(Transform fort, GameObject cradle)
        {
            Scene scene = SceneManager.CreateScene("island 15 M (Fort) scenery");
            GameObject sc = new GameObject("island 15 M (Fort) scenery");
            SceneManager.MoveGameObjectToScene(sc, scene);
            sc.transform.SetPositionAndRotation(fort.position, fort.rotation);
            sc.AddComponent<IslandSceneryScene>().parentIslandIndex = FortIsland;
            Child("shop area (1)", sc.transform, new Vector3(-78.45f, LandTop, 46.5f)).AddComponent<ShopArea>();
            Solid("market stall medi 1 (1)", sc.transform, new Vector3(-78.45f, LandTop + 1.25f, 48.7f), new Vector3(3f, 2.5f, 2f), _wood);
            Child("shopkeeper (10)", sc.transform, new Vector3(-78.45f, LandTop, 50.3f)).AddComponent<Shopkeeper>();

            ShopItemSpawner sp = Child("shop item spawner (barrel cradle)", fort, new Vector3(-78.67627f, 2.54606f, 44.63672f)).AddComponent<ShopItemSpawner>();
            sp.itemPrefab = cradle;
            sp.priceMult = 1f;

            GameObject dock = Solid("dock", fort, new Vector3(0f, 1.7f, -104f), new Vector3(3f, 1f, 12f), _wood);
            GameObject moor = Child("mooring", dock.transform, new Vector3(0f, 0.8f, -5.5f));
            moor.layer = 10;
            BoxCollider mb = moor.AddComponent<BoxCollider>();
            mb.size = new Vector3(0.6f, 0.6f, 0.6f); mb.isTrigger = true;
            moor.AddComponent<GPButtonDockMooring>().description = "mooring";
        }

        // the camp island: open land round its middle; a 25 degree slope, a rock and a house of the game's apart; things lying about
        static void Camp(Transform camp, GameObject[] dir)
        {
            GameObject slope = Solid("slope", camp, new Vector3(0f, 2.65f, 45f), new Vector3(20f, 1f, 20f), _stone);
            slope.transform.localRotation = Quaternion.Euler(-25f, 0f, 0f);
            Solid("rock", camp, new Vector3(30f, LandTop + 0.75f, 0f), new Vector3(1.5f, 1.5f, 1.5f), _stone);
            GameObject house = Child("house (the game's)", camp, new Vector3(-30f, 0f, 0f));
            Solid("house building", house.transform, new Vector3(0f, LandTop + 1.5f, 0f), new Vector3(4f, 3f, 4f), _wood);
            GameObject vol = Child("house volume", house.transform, new Vector3(0f, LandTop + 1.5f, 0f));
            vol.SetActive(false); // set up before it takes its place in the save table
            vol.tag = "House";
            vol.layer = 2;
            BoxCollider vb = vol.AddComponent<BoxCollider>();
            vb.size = new Vector3(8f, 3f, 8f); vb.isTrigger = true;
            vol.AddComponent<SaveableObject>().sceneIndex = 600;
            vol.SetActive(true);

            Vector3 c = camp.position;
            Lay(dir[1], c + new Vector3(5f, 0f, 10f));
            Lay(dir[3], c + new Vector3(7f, 0f, 10f));
            for (int i = 0; i < 4; i++) Lay(dir[4], c + new Vector3(9f, 0f, 10f + 0.3f * i));
            for (int i = 0; i < 2; i++) Lay(dir[5], c + new Vector3(11f, 0f, 10f + 0.4f * i));
        }

        // an item of the game's lying on the ground: sold, registered to the save
        static void Lay(GameObject prefab, Vector3 ground)
        {
            float half = prefab.GetComponent<BoxCollider>().size.y * 0.5f;
            GameObject go = Object.Instantiate(prefab, new Vector3(ground.x, LandTop + half, ground.z), Quaternion.identity, Refs.shiftingWorld);
            go.name = prefab.name;
            go.GetComponent<ShipItem>().sold = true;
            go.GetComponent<SaveablePrefab>().RegisterToSave();
        }

        static void MakePlayer()
        {
            GameObject p = new GameObject("player");
            p.tag = "Player";
            CharacterController cc = p.AddComponent<CharacterController>();
            cc.radius = 0.3f; cc.height = 1.8f; cc.center = new Vector3(0f, 0.9f, 0f);
            p.AddComponent<GoPointer>();
            GameObject cam = Child("Main Camera", p.transform, new Vector3(0f, 1.6f, 0f));
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            p.transform.position = Spawn;
            cam.transform.rotation = Quaternion.LookRotation(SpawnLook - cam.transform.position);
            Player = p.transform;
        }

        // the hold sign and its use-button icon (LookUI's own fields, wired as the game's scene wires them)
        static void LookUi()
        {
            GameObject go = new GameObject("look ui");
            LookUI ui = go.AddComponent<LookUI>();
            TextMesh sign = Child("controls text", go.transform, Vector3.zero).AddComponent<TextMesh>();
            sign.text = "";
            GameObject icon = Child("use button icon", go.transform, Vector3.zero);
            icon.AddComponent<TextMesh>().text = "R";
            icon.SetActive(false);
            Set(ui, "controlsText", sign);
            Set(ui, "textRIcon", icon.GetComponent<TextMesh>());
        }

        static GameObject Child(string name, Transform parent, Vector3 local)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }

        static GameObject Solid(string name, Transform parent, Vector3 local, Vector3 size, Material mat)
        {
            GameObject go = Child(name, parent, local);
            go.AddComponent<BoxCollider>().size = size;
            Shape(go, Vector3.zero, size, mat);
            return go;
        }

        // a box mesh and its renderer
        static void Shape(GameObject go, Vector3 c, Vector3 size, Material mat)
        {
            Vector3 e = size * 0.5f;
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            var t = new List<int> { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            Mesh m = new Mesh();
            m.name = go.name;
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        static Material Mat(string name)
        {
            Material m = new Material(Shader.Find("Standard"));
            m.name = name;
            return m;
        }

        // a private field set as the game's scene sets it
        static void Set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, value);
        }
    }
}
