// Stand-in: the game's start - its work each frame and what the player sees; not the real game.
using System;
using System.Reflection;
using UnityEngine;

namespace Game
{
    /// <summary>The game's own work each frame: the clock, the house the player stands in, the
    /// far-item rule once a second; and what a player sees, printed when it changes.</summary>
    public class GameFrame : MonoBehaviour
    {
        const float HourSeconds = 60f, FarRule = 1000f;
        static readonly FieldInfo SignField = typeof(LookUI).GetField("controlsText", BindingFlags.Instance | BindingFlags.NonPublic);
        string _look = "", _sign = "", _hand = "(empty)", _at = "", _weather = "";
        int _purse = int.MinValue;
        float _farNext;

        void Update()
        {
            if (!GameState.playing || GameState.currentlyLoading) return;
            GameState.gameHours += Time.deltaTime / HourSeconds;
            House();
            if (Time.time < _farNext) return;
            _farNext = Time.time + 1f;
            Far();
        }

        // the player's body inside an enabled house volume (a trigger tagged House with its save number)
        static void House()
        {
            Collider found = null;
            foreach (Collider c in Physics.OverlapBox(World.Player.position + Vector3.up * 0.9f, Vector3.one * 0.05f, Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
                if (c != null && c.isTrigger && c.CompareTag("House") && c.GetComponent<SaveableObject>() != null) { found = c; break; }
            if (GameState.currentHouse != found) GameState.currentHouse = found;
        }

        // a loose item (parent object -1, not in hand or pocket) more than 1000 m from the player on the flat
        static void Far()
        {
            Vector3 me = World.Player.position;
            foreach (SaveablePrefab sp in SaveLoadManager.instance.GetCurrentPrefabs().ToArray())
            {
                ShipItem si = sp != null ? sp.GetComponent<ShipItem>() : null;
                if (si == null || sp.GetParentObject() != -1 || si.held != null || si.GetCurrentInventorySlot() >= 0) continue;
                Vector3 d = si.transform.position - me;
                d.y = 0f;
                if (d.magnitude > FarRule) si.FarAway();
            }
        }

        void LateUpdate()
        {
            GoPointer gp = GoPointer.instance;
            Show("LOOK", LookText(gp), ref _look, "(nothing)");
            TextMesh sign = LookUI.instance != null ? SignField.GetValue(LookUI.instance) as TextMesh : null;
            Show("SIGN", sign != null ? sign.text ?? "" : "", ref _sign, "(none)");
            Show("HAND", gp != null && gp.heldItem != null ? gp.heldItem.name : "(empty)", ref _hand, "");
            Show("AT", World.Player.position.ToString("F1"), ref _at, "");
            Show("WEATHER", GameState.indoors ? "indoors" : "outdoors", ref _weather, "");
            if (PlayerPurse.crowns == _purse) return;
            _purse = PlayerPurse.crowns;
            Console.WriteLine("PURSE: " + _purse + " crowns");
        }

        static void Show(string what, string now, ref string was, string empty)
        {
            if (now == was) return;
            was = now;
            Console.WriteLine(what + ": " + (now.Length == 0 ? empty : now.Replace("\n", " / ")));
        }

        // the held item's look text when it has one; else the looked-at button's (a shop item for sale: its name and price)
        static string LookText(GoPointer gp)
        {
            if (gp == null) return "";
            if (gp.heldItem != null && !string.IsNullOrEmpty(gp.heldItem.lookText)) return gp.heldItem.lookText;
            GoPointerButton b = gp.LookedAt();
            if (b == null) return "";
            ShipItem si = b as ShipItem;
            ShopArea shop = ShopOf(si);
            if (shop != null)
            {
                Shopkeeper k = shop.GetShopkeeper();
                return si.name + (k != null ? "\n" + k.GetLocalPriceString(si) : "");
            }
            return (b.description ?? "") + (string.IsNullOrEmpty(b.lookText) ? "" : "\n" + b.lookText);
        }

        /// <summary>The shop an unsold item is for sale in, or null.</summary>
        internal static ShopArea ShopOf(ShipItem si)
        {
            if (si == null || si.sold) return null;
            foreach (ShopArea a in FindObjectsOfType<ShopArea>())
                if (a.itemsForSale.Contains(si)) return a;
            return null;
        }
    }
}
