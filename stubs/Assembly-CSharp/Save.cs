// Stand-in: the game's saving and loading, its save table and its houses - a plain stand-in of the game's own classes, not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>One saved item; positions and turns in the shifting world's frame.</summary>
[Serializable]
public class SavePrefabData
{
    public int prefabIndex, instanceId, currentCrateId, parentObject;
    public float x, y, z, rx, ry, rz, rw;
    public float cooked;
}

[Serializable]
public class SaveObjectData
{
    public int sceneIndex;
    public bool purchased;
    public List<SavePrefabData> cachedItems;
}

[Serializable]
public class SaveContainer
{
    public Dictionary<string, string> modData = new Dictionary<string, string>();
    public List<SaveObjectData> savedObjects = new List<SaveObjectData>();
    public List<SavePrefabData> savedPrefabs = new List<SavePrefabData>();
    public float playerX, playerY, playerZ;
    public int crowns;
    public float gameHours;
}

public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    private const int SceneObjectCount = 1200; // the game's own count of save-table places
    private SaveableObject[] currentObjects = new SaveableObject[SceneObjectCount];
    private readonly List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();

    void Awake() { instance = this; }

    public SaveableObject[] GetCurrentObjects() { return currentObjects; }

    /// <summary>The items registered to the save (destroyed ones dropped).</summary>
    public List<SaveablePrefab> GetCurrentPrefabs()
    {
        currentPrefabs.RemoveAll(p => p == null);
        return currentPrefabs;
    }

    internal void Stand(SaveableObject o, bool on)
    {
        int n = o.sceneIndex;
        if (n < 0 || n >= currentObjects.Length) return;
        if (on) currentObjects[n] = o;
        else if (ReferenceEquals(currentObjects[n], o)) currentObjects[n] = null;
    }

    public void SaveGame()
    {
        var c = new SaveContainer { modData = new Dictionary<string, string>(GameState.modData ?? new Dictionary<string, string>()) };
        SaveObjects(c);
        foreach (SaveablePrefab p in GetCurrentPrefabs()) c.savedPrefabs.Add(p.PrepareSaveData());
        Transform pl = GoPointer.instance != null ? GoPointer.instance.transform : null;
        if (pl != null)
        {
            Vector3 at = Refs.shiftingWorld != null ? Refs.shiftingWorld.InverseTransformPoint(pl.position) : pl.position;
            c.playerX = at.x; c.playerY = at.y; c.playerZ = at.z;
        }
        c.crowns = PlayerPurse.crowns;
        c.gameHours = GameState.gameHours;
        Directory.CreateDirectory(SaveSlots.folder);
        string path = SaveSlots.GetCurrentSavePath();
        int slot = SaveSlots.currentSlot;
        // the older saves move down one backup each; the save before this one becomes backup 1
        for (int i = SaveSlots.Backups; i > 1; i--)
            if (File.Exists(SaveSlots.GetBackupPath(slot, i - 1))) File.Move(SaveSlots.GetBackupPath(slot, i - 1), SaveSlots.GetBackupPath(slot, i), true);
        if (File.Exists(path)) File.Move(path, SaveSlots.GetBackupPath(slot, 1), true);
        using (FileStream f = File.Create(path)) new BinaryFormatter().Serialize(f, c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(int backupIndex)
    {
        string path = backupIndex != 0 ? SaveSlots.GetBackupPath(SaveSlots.currentSlot, backupIndex) : SaveSlots.GetCurrentSavePath();
        if (!File.Exists(path))
        {
            if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification("There is no save to load.");
            return;
        }
        GameState.currentlyLoading = true;
        try
        {
            SaveContainer c;
            using (FileStream f = File.OpenRead(path)) c = (SaveContainer)new BinaryFormatter().Deserialize(f);
            GameState.modData = c.modData ?? new Dictionary<string, string>();
            GoPointer gp = GoPointer.instance;
            if (gp != null && gp.heldItem != null) { gp.heldItem.held = null; gp.heldItem = null; }
            // the items of the world as it was go, and the save's are made again
            foreach (SaveablePrefab p in GetCurrentPrefabs().ToArray()) { p.gameObject.SetActive(false); Destroy(p.gameObject); }
            currentPrefabs.Clear();
            foreach (SavePrefabData d in c.savedPrefabs)
            {
                SaveableObject house = d.parentObject >= 0 && d.parentObject < currentObjects.Length ? currentObjects[d.parentObject] : null;
                MakeItem(d, house != null ? house.transform : null);
            }
            LoadObjects(c);
            if (gp != null)
            {
                Vector3 at = new Vector3(c.playerX, c.playerY, c.playerZ);
                gp.transform.position = Refs.shiftingWorld != null ? Refs.shiftingWorld.TransformPoint(at) : at;
            }
            PlayerPurse.crowns = c.crowns;
            GameState.gameHours = c.gameHours;
        }
        finally
        {
            GameState.currentlyLoading = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveObjects(SaveContainer container)
    {
        for (int i = 0; i < SceneObjectCount && i < currentObjects.Length; i++)
            if (currentObjects[i] != null) container.savedObjects.Add(currentObjects[i].GetData());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadObjects(SaveContainer container)
    {
        foreach (SaveObjectData d in container.savedObjects)
            if (d != null && d.sceneIndex >= 0 && d.sceneIndex < SceneObjectCount && d.sceneIndex < currentObjects.Length && currentObjects[d.sceneIndex] != null)
                currentObjects[d.sceneIndex].LoadData(d);
    }

    /// <summary>An item made again from the prefab directory by its save data: where it was, sold, registered.</summary>
    internal static ShipItem MakeItem(SavePrefabData d, Transform parent)
    {
        PrefabsDirectory dir = PrefabsDirectory.instance;
        GameObject pf = dir != null && dir.directory != null && d.prefabIndex > 0 && d.prefabIndex < dir.directory.Length ? dir.directory[d.prefabIndex] : null;
        if (pf == null) return null;
        Transform w = Refs.shiftingWorld;
        Vector3 pos = new Vector3(d.x, d.y, d.z);
        Quaternion rot = new Quaternion(d.rx, d.ry, d.rz, d.rw);
        if (w != null) { pos = w.TransformPoint(pos); rot = w.rotation * rot; }
        GameObject go = Object.Instantiate(pf, pos, rot, parent != null ? parent : w);
        go.name = pf.name;
        SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
        ShipItem si = go.GetComponent<ShipItem>();
        CookableFood food = go.GetComponent<CookableFood>();
        if (si != null) si.sold = true;
        if (food != null) food.cooked = d.cooked;
        if (sp != null)
        {
            sp.instanceId = d.instanceId;
            sp.currentCrateId = d.currentCrateId;
            sp.SetParentObject(d.parentObject);
            sp.RegisterToSave();
        }
        if (d.currentCrateId != 0) go.SetActive(false); // in a crate: hidden
        return si;
    }
}

/// <summary>A thing of the scene with a place in the save table: it stands there while active.</summary>
public class SaveableObject : MonoBehaviour
{
    public int sceneIndex;
    public bool dontLoadPosition;

    void OnEnable() { if (SaveLoadManager.instance != null) SaveLoadManager.instance.Stand(this, true); }

    void OnDisable() { if (SaveLoadManager.instance != null) SaveLoadManager.instance.Stand(this, false); }

    public SaveObjectData GetData()
    {
        var d = new SaveObjectData { sceneIndex = sceneIndex };
        PurchasableBoat pb = GetComponent<PurchasableBoat>();
        BoatLocalItems li = GetComponent<BoatLocalItems>();
        if (pb != null) d.purchased = pb.isPurchased();
        if (li != null) d.cachedItems = new List<SavePrefabData>(li.GetCachedItems());
        return d;
    }

    public void LoadData(SaveObjectData d)
    {
        PurchasableBoat pb = GetComponent<PurchasableBoat>();
        BoatLocalItems li = GetComponent<BoatLocalItems>();
        if (pb != null) pb.SetPurchased(d.purchased);
        if (li != null) li.SetCached(d.cachedItems);
    }
}

/// <summary>An item that can be saved: its prefab number, its own id, its crate and its parent object (-1 = loose in the world).</summary>
public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
    public int instanceId;
    public int currentCrateId;
    private int parentObject = -1;
    private static readonly System.Random Ids = new System.Random();

    public int GetParentObject() { return parentObject; }

    public void SetParentObject(int index)
    {
        parentObject = index;
        if (index != -2) return;
        // taken into its house's store: out of the world and the save list at once
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.GetCurrentPrefabs().Remove(this);
        PickupableItem pi = GetComponent<PickupableItem>();
        if (pi != null && pi.held != null) { pi.held.heldItem = null; pi.held = null; }
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    public SavePrefabData PrepareSaveData()
    {
        Transform w = Refs.shiftingWorld;
        Vector3 p = w != null ? w.InverseTransformPoint(transform.position) : transform.position;
        Quaternion r = w != null ? Quaternion.Inverse(w.rotation) * transform.rotation : transform.rotation;
        CookableFood food = GetComponent<CookableFood>();
        return new SavePrefabData
        {
            prefabIndex = prefabIndex, instanceId = instanceId, currentCrateId = currentCrateId, parentObject = parentObject,
            x = p.x, y = p.y, z = p.z, rx = r.x, ry = r.y, rz = r.z, rw = r.w, cooked = food != null ? food.cooked : 0f,
        };
    }

    public void RegisterToSave()
    {
        SaveLoadManager m = SaveLoadManager.instance;
        if (m == null) return;
        if (instanceId == 0) instanceId = Ids.Next(1, int.MaxValue);
        List<SaveablePrefab> list = m.GetCurrentPrefabs();
        if (!list.Contains(this)) list.Add(this);
    }
}

/// <summary>A boat or house that is bought.</summary>
public class PurchasableBoat : MonoBehaviour
{
    public int price;
    public bool isHouse;
    private bool purchased;
    private GameObject ui;

    public void RegisterUI(GameObject ui) { this.ui = ui; }

    public bool isPurchased() { return purchased; }

    public void LoadAsPurchased()
    {
        purchased = true;
        if (ui != null) ui.SetActive(false);
    }

    internal void SetPurchased(bool on)
    {
        if (on) LoadAsPurchased();
        else purchased = false;
    }
}

/// <summary>The things kept in a boat or house, cached as save data while it is away.</summary>
public class BoatLocalItems : MonoBehaviour
{
    public bool debugDisableAutoCache;
    public int houseParentIsland;
    private List<SavePrefabData> cachedItems = new List<SavePrefabData>();
    private bool itemsLoaded;

    public List<SavePrefabData> GetCachedItems() { return cachedItems; }

    public void AddCachedItemFromSaveData(SavePrefabData d) { cachedItems.Add(d); }

    public bool HasLocalItems() { return cachedItems.Count > 0; }

    public void SetItemsLoaded(bool loaded) { itemsLoaded = loaded; }

    internal void SetCached(List<SavePrefabData> items) { cachedItems = items != null ? new List<SavePrefabData>(items) : new List<SavePrefabData>(); }

    /// <summary>The cached things made again where they were, registered, sold.</summary>
    private void SpawnCachedItems()
    {
        foreach (SavePrefabData d in cachedItems) SaveLoadManager.MakeItem(d, transform);
        cachedItems.Clear();
        itemsLoaded = true;
    }
}
