// Stand-in: the game's start - a console program that builds the world, loads the plug-in through the loader and plays typed actions; not the real game.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Game
{
    /// <summary>The game's start. Options: --purse N (default 5000), --no-stove (the item list
    /// without the game's stove), --slot32755 (another item already at 32755 in the item list).
    /// Then one action a line on standard input until its end or quit.</summary>
    public static class Program
    {
        const float Frame = 1f / 60f;

        public static int Main(string[] args)
        {
            int purse = 5000;
            bool stove = true, slot = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--purse" && i + 1 < args.Length) purse = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--no-stove") stove = false;
                else if (args[i] == "--slot32755") slot = true;
                else { Console.Error.WriteLine("unknown option '" + args[i] + "' (--purse N, --no-stove, --slot32755)"); return 2; }
            }
            string gameFolder = AppContext.BaseDirectory;
            SaveSlots.folder = Path.Combine(gameFolder, "saves");
            World.Build(purse, stove, slot);
            Chainloader.Initialize(gameFolder);
            Chainloader.Start();
            PrefabsDirectory.instance.PopulateShipItems();
            GameState.playing = true;
            Frames(1);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                try { Act(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("? " + line + " - " + e.Message); }
                Frames(10);
            }
            return 0;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineHost.Step(Frame);
        }

        static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>One player action (design.md): go, look, take, buy, use, click, drop, wait, hours, save, load.</summary>
        public static void Act(string[] a)
        {
            GoPointer gp = GoPointer.instance;
            switch (a[0])
            {
                case "go": Go(F(a[1]), F(a[2])); break;
                case "look":
                    Transform cam = Camera.main.transform;
                    Vector3 to = new Vector3(F(a[1]), F(a[2]), F(a[3])) - cam.position;
                    if (to.sqrMagnitude > 1e-6f) cam.rotation = Quaternion.LookRotation(to);
                    break;
                case "take": Take(gp); break;
                case "buy": Buy(gp); break;
                case "use": if (gp.heldItem != null) gp.heldItem.OnAltActivate(); break;
                case "click":
                    GoPointerButton b = gp.LookedAt();
                    if (b == null) break;
                    if (gp.heldItem != null) b.OnItemClick(gp.heldItem);
                    else b.OnActivate(gp);
                    break;
                case "drop": gp.DropItem(); break;
                case "wait": Frames(Mathf.RoundToInt(F(a[1]) * 60f)); break;
                case "hours": GameState.gameHours += F(a[1]); break;
                case "save": SaveLoadManager.instance.SaveGame(); break;
                case "load": SaveLoadManager.instance.LoadGame(0); break;
                default: Console.WriteLine("? unknown action '" + a[0] + "' (go X Z, look X Y Z, take, buy, use, click, drop, wait S, hours H, save, load, quit)"); break;
            }
        }

        // standing on the ground at X,Z: the ground under the feet (from 1 m above them), else from 1000 m; none is the sea
        static void Go(float x, float z)
        {
            Transform p = World.Player;
            RaycastHit g;
            bool land = Ground(new Vector3(x, p.position.y + 1f, z), out g) || Ground(new Vector3(x, 1000f, z), out g);
            p.position = new Vector3(x, land ? g.point.y : 0f, z);
            PlayerSwimming.swimming = !land;
        }

        static bool Ground(Vector3 from, out RaycastHit best)
        {
            best = default(RaycastHit);
            bool have = false;
            foreach (RaycastHit h in Physics.RaycastAll(new Ray(from, Vector3.down), 2000f, ~((1 << 2) | (1 << 12)), QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.transform.IsChildOf(World.Player) || h.collider.GetComponentInParent<ShipItem>() != null) continue;
                if (!have || h.distance < best.distance) { best = h; have = true; }
            }
            return have;
        }

        static void Take(GoPointer gp)
        {
            PickupableItem it = gp.LookedAt() as PickupableItem;
            if (it == null) return;
            ShipItem si = it as ShipItem;
            if (si != null && !si.sold)
            {
                ShopArea shop = GameFrame.ShopOf(si);
                Shopkeeper k = shop != null ? shop.GetShopkeeper() : null;
                NotificationUi.instance.ShowNotification("That is for sale" + (k != null ? " (" + k.GetLocalPriceString(si) + ")" : "") + " - buy it first.");
                return;
            }
            if (gp.heldItem != null) { NotificationUi.instance.ShowNotification("Your hands are full."); return; }
            gp.PickUpItem(it);
        }

        // the looked-at item for sale: its price paid from the purse, then the shop's Sell
        static void Buy(GoPointer gp)
        {
            ShipItem si = gp.LookedAt() as ShipItem;
            ShopArea shop = GameFrame.ShopOf(si);
            if (shop == null) return;
            Shopkeeper k = shop.GetShopkeeper();
            int price = k != null ? k.GetLocalPrice(si) : 0;
            if (PlayerPurse.crowns < price)
            {
                NotificationUi.instance.ShowNotification("Not enough money: " + k.GetLocalPriceString(si) + ", you have " + PlayerPurse.crowns + ".");
                return;
            }
            PlayerPurse.crowns -= price;
            si.Sell();
        }
    }
}
