// Stand-in: the game's items, its pointer and buttons, and its stove - a plain stand-in of the game's own classes, not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Anything in the world the pointer can click. The look text is description + "\n" + lookText.</summary>
public class GoPointerButton : MonoBehaviour
{
    public string description = "";
    public string lookText = "";

    /// <summary>A click with empty hands.</summary>
    public virtual void OnActivate(GoPointer pointer) { }

    /// <summary>A click with an item in hand.</summary>
    public virtual void OnItemClick(PickupableItem heldItem) { }

    /// <summary>Each frame it is looked at, after LateUpdate.</summary>
    public virtual void ExtraLateUpdate() { }
}

public class GPButtonDockMooring : GoPointerButton { }

public class PickupableItem : GoPointerButton
{
    public GoPointer held; // set while in hand

    public virtual void OnAltActivate() { }
}

public class ShipItem : PickupableItem
{
    public bool sold;
    public int value;
    public float mass;
    public bool big;
    private ShopArea shopArea;
    private int currentInventorySlot = -1; // the stand-in has no pockets

    /// <summary>The use key: a plain item has no use of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate() { }

    /// <summary>The shop's sale: the item is the player's, registered to the save, in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sell()
    {
        sold = true;
        if (shopArea != null) { shopArea.itemsForSale.Remove(this); shopArea = null; }
        SaveablePrefab sp = GetComponent<SaveablePrefab>();
        if (sp != null) sp.RegisterToSave();
        GoPointer gp = GoPointer.instance;
        if (gp != null) gp.PickUpItem(this);
    }

    public void DestroyItem()
    {
        if (held != null) { if (held.heldItem == this) held.heldItem = null; held = null; }
        if (shopArea != null) { shopArea.itemsForSale.Remove(this); shopArea = null; }
        SaveablePrefab sp = GetComponent<SaveablePrefab>();
        if (sp != null && SaveLoadManager.instance != null) SaveLoadManager.instance.GetCurrentPrefabs().Remove(sp);
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    public int GetCurrentInventorySlot() { return currentInventorySlot; }

    public ItemRigidbody GetItemRigidbody() { return GetComponent<ItemRigidbody>(); }

    /// <summary>The far-item rule: a loose item left far from the player is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FarAway() { DestroyItem(); }

    internal void SetForSale(ShopArea area)
    {
        sold = false;
        shopArea = area;
        if (area != null) area.itemsForSale.Add(this);
    }
}

/// <summary>The player's hands and eyes: what is held, what is looked at (4 m, triggers included, layers 2 and 12 passed over).</summary>
public class GoPointer : MonoBehaviour
{
    public static GoPointer instance;
    public PickupableItem heldItem;
    private const float Reach = 4f;
    private const int LookMask = ~((1 << 2) | (1 << 12));

    void Awake() { instance = this; }

    public void PickUpItem(PickupableItem item)
    {
        if (item == null) return;
        if (heldItem != null) DropItem();
        Camera cam = Camera.main;
        heldItem = item;
        item.held = this;
        item.transform.SetParent(cam != null ? cam.transform : transform, false);
        item.transform.localPosition = new Vector3(0.3f, -0.35f, 0.7f);
        item.transform.localRotation = Quaternion.identity;
    }

    /// <summary>Puts down what is in hand where the player looks, else on the ground in front; into a
    /// crate when dropped on one. Inside a house its parent object is the house's save number.</summary>
    public void DropItem()
    {
        PickupableItem item = heldItem;
        if (item == null) { heldItem = null; return; }
        RaycastHit h;
        bool hit = Look(out h, QueryTriggerInteraction.Ignore);
        heldItem = null;
        item.held = null;
        Collider house = GameState.currentHouse;
        SaveableObject houseSave = house != null ? house.GetComponent<SaveableObject>() : null;
        SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
        if (sp != null) sp.SetParentObject(houseSave != null ? houseSave.sceneIndex : -1);
        item.transform.SetParent(houseSave != null ? house.transform : Refs.shiftingWorld, true);
        CrateInventory crate = hit ? h.collider.GetComponentInParent<CrateInventory>() : null;
        SaveablePrefab crateSp = crate != null ? crate.GetComponent<SaveablePrefab>() : null;
        if (sp != null && crateSp != null && crateSp != sp && crateSp.instanceId != 0)
        {
            sp.currentCrateId = crateSp.instanceId;
            item.transform.position = crate.transform.position;
            item.gameObject.SetActive(false);
            return;
        }
        Transform cam = Camera.main != null ? Camera.main.transform : transform;
        Vector3 fwd = cam.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
        Vector3 at;
        if (hit && h.normal.y > 0.5f) at = h.point;
        else
        {
            Vector3 front = transform.position + fwd;
            RaycastHit g;
            at = Nearest(new Ray(front + Vector3.up * 1.5f, Vector3.down), 50f, QueryTriggerInteraction.Ignore, out g) ? g.point : new Vector3(front.x, 0f, front.z);
        }
        item.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
        Collider col = item.GetComponent<Collider>();
        float lift = col != null ? item.transform.position.y - col.bounds.min.y : 0f;
        item.transform.position = at + Vector3.up * lift;
    }

    /// <summary>The button looked at now, or null.</summary>
    public GoPointerButton LookedAt()
    {
        RaycastHit h;
        return Look(out h, QueryTriggerInteraction.Collide) ? h.collider.GetComponent<GoPointerButton>() : null;
    }

    bool Look(out RaycastHit h, QueryTriggerInteraction q)
    {
        h = default(RaycastHit);
        Camera cam = Camera.main;
        return cam != null && Nearest(new Ray(cam.transform.position, cam.transform.forward), Reach, q, out h);
    }

    // the nearest hit, the player and what is in hand passed over
    bool Nearest(Ray ray, float reach, QueryTriggerInteraction q, out RaycastHit best)
    {
        best = default(RaycastHit);
        bool have = false;
        foreach (RaycastHit h in Physics.RaycastAll(ray, reach, LookMask, q))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
            if (!have || h.distance < best.distance) { best = h; have = true; }
        }
        return have;
    }

    void LateUpdate()
    {
        if (heldItem == null) heldItem = null; // a destroyed item leaves the hand
        GoPointerButton b = LookedAt();
        if (b != null) b.ExtraLateUpdate();
        LookUI ui = LookUI.instance;
        if (ui == null) return;
        if (heldItem != null) ui.ShowHoldText(heldItem);
        else ui.HideHoldText();
    }
}

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory;
    public ShipItem[] shipItems;

    void Awake() { instance = this; }

    /// <summary>The item list filled from the directory, by prefab number.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateShipItems()
    {
        shipItems = new ShipItem[directory != null ? directory.Length : 0];
        for (int i = 0; i < shipItems.Length; i++) shipItems[i] = directory[i] != null ? directory[i].GetComponent<ShipItem>() : null;
    }
}

public class ItemRigidbody : MonoBehaviour { }

public class Good : MonoBehaviour { }

public class HangableItem : MonoBehaviour { }

public class StoveFuel : MonoBehaviour { }

public class FoodState : MonoBehaviour { }

/// <summary>A crate that holds things: what is dropped onto it goes in, hidden, and moves with it.</summary>
public class CrateInventory : MonoBehaviour
{
    void LateUpdate()
    {
        SaveablePrefab me = GetComponent<SaveablePrefab>();
        if (me == null || me.instanceId == 0 || SaveLoadManager.instance == null) return;
        foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
            if (p != me && p.currentCrateId == me.instanceId) p.transform.position = transform.position;
    }
}

public class CookableFood : MonoBehaviour
{
    public float cooked; // 0 raw, 1 cooked, more: burnt

    public void Cook(float amount) { cooked += amount; }

    void Update()
    {
        ShipItem si = GetComponent<ShipItem>();
        if (si != null) si.lookText = cooked < 1f ? "raw" : cooked < 2f ? "cooked" : "burnt";
    }
}

public class ShipItemStove : ShipItem
{
    public StoveCookTrigger[] slots;
    private float cookEfficiency = 1f;
    private AudioSource audio;

    /// <summary>The game's cooking: each slot's food cooked by hours x the stove's efficiency; true when anything cooked.</summary>
    public bool Cook(float hours)
    {
        bool any = false;
        if (slots != null)
            foreach (StoveCookTrigger s in slots)
            {
                CookableFood f = s != null ? s.GetFood() : null;
                if (f == null) continue;
                f.Cook(hours * cookEfficiency);
                any = true;
            }
        if (audio != null && any != audio.isPlaying) { if (any) audio.Play(); else audio.Stop(); }
        return any;
    }
}

/// <summary>A stove's cook place: the food whose collider overlaps its trigger box.</summary>
public class StoveCookTrigger : MonoBehaviour
{
    public ShipItemStove stove;
    public bool smoking;

    public CookableFood GetFood()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null) return null;
        Vector3 s = transform.lossyScale;
        Vector3 half = Vector3.Scale(box.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))) * 0.5f;
        foreach (Collider c in Physics.OverlapBox(transform.TransformPoint(box.center), half, transform.rotation, ~0, QueryTriggerInteraction.Collide))
        {
            CookableFood f = c != null ? c.GetComponentInParent<CookableFood>() : null;
            if (f != null) return f;
        }
        return null;
    }
}

/// <summary>A stove's fuel box, with its fire, smoke and light (set on the model).</summary>
public class StoveFuelTrigger : MonoBehaviour
{
#pragma warning disable CS0169
    private ParticleSystem fireParticles;
    private ParticleSystem smokeParticles;
    private Light light;
#pragma warning restore CS0169
}
