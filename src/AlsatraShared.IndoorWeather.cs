using System;
using UnityEngine;
using BaseCamp;

namespace AlsatraShared
{
    /// <summary>The game's indoors (its indoor sound, no rain falling in) for the shelter boxes
    /// (TowerIndoors) that the game itself does not know.</summary>
    public static class IndoorWeather
    {
        public static void Ensure(GameObject host, Action<string> log)
        {
            if (host == null) return;
            // One behaviour per host, however often this is called.
            bool had = host.GetComponent<IndoorWeatherTick>() != null;
            if (!had) host.AddComponent<IndoorWeatherTick>();
            if (log != null) log("the game's indoors (its indoor sound, no rain falling in) " + (had ? "already follows" : "follows")
                + " the shelter boxes - on while your view stands in one, off again when it leaves");
        }
    }

    /// <summary>Each frame: indoors while the main camera stands in an enabled shelter box.</summary>
    public class IndoorWeatherTick : MonoBehaviour
    {
        // True while GameState.indoors holds the value this set; the game's own indoors is left alone.
        bool _set;

        void LateUpdate()
        {
            Camera cam = Camera.main;
            bool inside = false;
            if (cam != null)
            {
                Vector3 p = cam.transform.position;
                foreach (TowerIndoors t in TowerIndoors.All)
                    if (t != null && t.Inside(p)) { inside = true; break; }
            }
            if (inside) { if (!GameState.indoors) { GameState.indoors = true; _set = true; } }
            else Clear();
        }

        void OnDisable() { Clear(); }

        void Clear()
        {
            if (!_set) return;
            _set = false;
            GameState.indoors = false;
        }
    }
}
