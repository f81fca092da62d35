// Stand-in: the game's world - its shifting origin, islands, scenery and shops - a plain stand-in of the game's own classes, not the real game.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The root of the shifting world (Refs.shiftingWorld).</summary>
public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;

    void Awake() { instance = this; }
}

/// <summary>An island far from the camera (over 1800 m on the flat) sinks 30 m under the horizon, and comes back when near.</summary>
public class IslandHorizon : MonoBehaviour
{
    private float initialHeight;
    private const float Far = 1800f, Sink = 30f;

    void Awake() { initialHeight = transform.localPosition.y; }

    void Update()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 d = cam.transform.position - transform.position;
        d.y = 0f;
        Vector3 lp = transform.localPosition;
        float want = d.magnitude > Far ? initialHeight - Sink : initialHeight;
        if (lp.y == want) return;
        lp.y = want;
        transform.localPosition = lp;
    }
}

/// <summary>The root of an island's scenery scene: it stands where its island stands.</summary>
public class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;

    void LateUpdate()
    {
        Transform[] isl = Refs.islands;
        Transform t = isl != null && parentIslandIndex >= 0 && parentIslandIndex < isl.Length ? isl[parentIslandIndex] : null;
        if (t != null) transform.SetPositionAndRotation(t.position, t.rotation);
    }
}

public class ShopArea : MonoBehaviour
{
    public List<ShipItem> itemsForSale = new List<ShipItem>();

    /// <summary>The shop's keeper: the one nearest the shop.</summary>
    public Shopkeeper GetShopkeeper()
    {
        Shopkeeper best = null;
        float bd = float.MaxValue;
        foreach (Shopkeeper k in FindObjectsOfType<Shopkeeper>())
        {
            float d = (k.transform.position - transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = k; }
        }
        return best;
    }
}

public class Shopkeeper : MonoBehaviour
{
    private const float CoinRate = 0.5f; // the coin's rate at the start

    /// <summary>The price asked: the item's value x its spawner's price multiplier x the coin's rate.</summary>
    public int GetLocalPrice(ShipItem item)
    {
        float mult = 1f;
        foreach (ShopItemSpawner s in FindObjectsOfType<ShopItemSpawner>())
            if (s.Holds(item)) mult = s.priceMult;
        return Mathf.RoundToInt(item.value * mult * CoinRate);
    }

    public string GetLocalPriceString(ShipItem item) { return GetLocalPrice(item) + " Aestrin Crowns"; }
}

/// <summary>Sets out a copy of its prefab for sale at its own place, in the nearest shop; when that is
/// sold or gone, another after respawnTimer.</summary>
public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public float priceMult = 1f;
    private ShipItem item;
    private bool itemAvailableAtShop;
    private float respawnTimer;
    private const float RespawnTime = 60f;

    internal bool Holds(ShipItem i) { return item != null && item == i; }

    void Update()
    {
        if (itemAvailableAtShop && (item == null || item.sold))
        {
            itemAvailableAtShop = false;
            item = null;
            respawnTimer = RespawnTime;
        }
        if (itemAvailableAtShop || itemPrefab == null) return;
        respawnTimer -= Time.deltaTime;
        if (respawnTimer > 0f) return;
        GameObject go = Instantiate(itemPrefab, transform.position, transform.rotation, transform.parent);
        go.name = itemPrefab.name;
        item = go.GetComponent<ShipItem>();
        if (item == null) { Destroy(go); respawnTimer = RespawnTime; return; }
        ShopArea shop = null;
        float bd = float.MaxValue;
        foreach (ShopArea a in FindObjectsOfType<ShopArea>())
        {
            float d = (a.transform.position - transform.position).sqrMagnitude;
            if (d < bd) { bd = d; shop = a; }
        }
        item.SetForSale(shop);
        itemAvailableAtShop = true;
    }

    // an unsold item on display goes with its spawner
    void OnDestroy()
    {
        if (item != null && !item.sold && item.held == null) item.DestroyItem();
    }
}
