using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BaseCamp
{
    /// <summary>The tent's cot: a click lays the player in it and hands them to the game's sleep;
    /// a click again gets them up beside it.</summary>
    public class CampBed : GoPointerButton
    {
        public Transform sleepPos;
        Transform _who;     // the player, while in this bed
        float _standY;      // the height they stood at, to get up at

        public override void OnActivate(GoPointer pointer)
        {
            if (GameState.inBed == gameObject) { GetUp(); return; }
            // Someone else's bed (or nowhere to lie) is left as it is.
            if (GameState.inBed != null || sleepPos == null) return;
            _who = TentHeadRoom.Player(pointer);
            if (_who == null) return;
            _standY = _who.position.y;
            _who.position = sleepPos.position;
            GameState.inBed = gameObject;
            GameState.sleeping = true;
            Words();
        }

        void GetUp()
        {
            GameState.inBed = null;
            GameState.sleeping = false;
            if (_who != null)
            {
                // Beside the bed, on the side toward the room's middle (the parent's origin).
                Vector3 side = transform.right;
                Vector3 mid = transform.parent != null ? transform.parent.position : _who.position;
                if (Vector3.Dot(side, mid - transform.position) < 0f) side = -side;
                BoxCollider bx = GetComponent<BoxCollider>();
                float half = bx != null ? bx.size.x * 0.5f * Mathf.Abs(transform.lossyScale.x) : 0.35f;
                Vector3 at = transform.position + side * (half + 0.4f);
                at.y = _standY;
                _who.position = at;
            }
            _who = null;
            Words();
        }

        void LateUpdate()
        {
            // In bed, they stay in it; a bed the game has let go of (a load) lets go of them too.
            if (GameState.inBed == gameObject && _who != null && sleepPos != null) _who.position = sleepPos.position;
            else if (GameState.inBed != gameObject) _who = null;
            Words();
        }

        // A bed taken down with the player in it (a load, the tent packed) lets them go.
        void OnDestroy()
        {
            if (ReferenceEquals(GameState.inBed, gameObject)) { GameState.inBed = null; GameState.sleeping = false; }
        }

        void Words() { lookText = GameState.inBed == gameObject ? "click to get up" : "click to lie down and sleep"; }
    }

    /// <summary>a box of shelter: the game's indoors sound, no rain falling in (see
    /// AlsatraShared.IndoorWeather). On a trigger BoxCollider.</summary>
    public class TowerIndoors : MonoBehaviour
    {
        /// <summary>The enabled ones.</summary>
        public static readonly List<TowerIndoors> All = new List<TowerIndoors>();
        BoxCollider _box;

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>Is the world point inside this box?</summary>
        public bool Inside(Vector3 world)
        {
            if (_box == null) _box = GetComponent<BoxCollider>();
            if (_box == null || !_box.enabled) return false;
            Vector3 p = transform.InverseTransformPoint(world) - _box.center, h = _box.size * 0.5f;
            return Mathf.Abs(p.x) <= h.x && Mathf.Abs(p.y) <= h.y && Mathf.Abs(p.z) <= h.z;
        }
    }

    /// <summary>A stove's burn look (built switched off, at full value by CampStoveBurnLook and
    /// CampStoveFire), switched on or off with the logs in it; with always it burns all the time.</summary>
    public class CampStoveBurn : MonoBehaviour
    {
        public bool always;
        public ParticleSystem fire;
        public float fireMaxEm, fireMaxRad;
        public List<ParticleSystem> kids = new List<ParticleSystem>();
        public float insideFull;
        public Light inside;
        public float glowFull;
        public Light glow;
        public Renderer[] coals;
        public GameObject[] logs;
        public AudioSource crackle;
        public float crackleFull;
        public ParticleSystem smoke;
        public float smokeMaxEm;
        int _shown = -1;    // the logs last shown, +1 (0 = off)

        void Start() { if (always) Show(0); }

        /// <summary>The look for this many logs in the stove.</summary>
        public void Show(int logsIn)
        {
            bool on = always || logsIn > 0;
            // A fire lit day and night shows its whole pile.
            int n = always && logs != null ? logs.Length : logsIn;
            int key = on ? n + 1 : 0;
            if (key == _shown) return;
            _shown = key;
            if (fire != null)
            {
                ParticleSystem.EmissionModule em = fire.emission;
                em.rateOverTime = on ? fireMaxEm : 0f;
                ParticleSystem.ShapeModule sh = fire.shape;
                sh.radius = on ? fireMaxRad : 0f;
                if (on && !fire.isPlaying) fire.Play(false);
            }
            foreach (ParticleSystem k in kids)
            {
                if (k == null) continue;
                if (on) { if (!k.isPlaying) k.Play(false); }
                else k.Stop(false);
            }
            if (inside != null) { inside.intensity = insideFull; inside.enabled = on; }
            if (glow != null) { glow.intensity = glowFull; glow.enabled = on; }
            if (coals != null) foreach (Renderer r in coals) if (r != null) r.enabled = on;
            if (logs != null) for (int i = 0; i < logs.Length; i++) if (logs[i] != null) logs[i].SetActive(on && i < n);
            Sound(crackle, on, crackleFull);
            if (smoke != null) { ParticleSystem.EmissionModule se = smoke.emission; se.rateOverTime = on ? smokeMaxEm : 0f; }
        }

        /// <summary>A sound switched on and playing at volume, or stopped and switched off.</summary>
        internal static void Sound(AudioSource a, bool on, float volume)
        {
            if (a == null) return;
            if (on) { a.enabled = true; a.volume = volume; if (!a.isPlaying) a.Play(); }
            else if (a.enabled) { a.Stop(); a.volume = 0f; a.enabled = false; }
        }
    }

    /// <summary>The tent's stove: fed with firewood clicked on it (3 logs, one burning at a time,
    /// 3 game hours each; kept with the save). While it burns its dormant ShipItemStove cooks.</summary>
    public class CampTentStove : MonoBehaviour
    {
        public CampStoveBurn burn;
        public ShipItemStove cook;
        public StoveCookTrigger slot;
        public AudioSource sizzle;
        public Func<bool> usable;
        const int MaxLogs = 3;
        const float HoursPerLog = 3f, SizzleVolume = 0.7f;
        const string Key = "BaseCamp.Stove";
        int _logs;          // in the stove, the burning one included
        float _left;        // game hours left on the burning log
        float _last;        // the game's clock when _left was true
        bool _read;
        int _epoch;
        string _said;

        public bool Burning { get { Read(); return _logs > 0; } }

        public bool AddLog(ShipItem wood)
        {
            Read();
            if (wood == null || wood.GetComponent<StoveFuel>() == null || _logs >= MaxLogs) return false;
            if (usable != null && !usable()) return false;
            // The wood is used up: let go of from the hand first, as the chest is.
            try { if (wood.held != null) wood.held.DropItem(); } catch (Exception) { }
            try { wood.DestroyItem(); } catch (Exception) { Destroy(wood.gameObject); }
            if (_logs++ == 0) _left = HoursPerLog;
            if (burn != null) burn.Show(_logs);
            Write();
            return true;
        }

        public string LookText(ShipItem held)
        {
            Read();
            string s = _logs == 0 ? "stove (cold)"
                : "stove (burning: " + _logs + (_logs == 1 ? " log" : " logs") + ", this one " + Hours(_left) + " left)";
            string how;
            if (usable != null && !usable()) how = "it cannot be used now";
            else if (held != null && held.GetComponent<StoveFuel>() == null) how = "it takes only firewood";
            else if (_logs >= MaxLogs) how = "full (" + MaxLogs + " logs)";
            else if (held != null) how = "click to put the firewood in";
            else how = "it takes firewood (" + MaxLogs + " logs, " + HoursPerLog.ToString("F0") + " game hours each)";
            return s + "\n" + how;
        }

        static string Hours(float h)
        {
            int m = Mathf.RoundToInt(h * 60f);
            return m >= 60 ? (m / 60) + " h " + (m % 60).ToString("00") + " min" : m + " min";
        }

        /// <summary>Reads the save's record once, when the stove is built.</summary>
        void Read()
        {
            if (_read) return;
            _read = true;
            _epoch = TowerFireplace.LoadEpoch;
            _last = GameState.gameHours;
            string s;
            if (GameState.modData != null && GameState.modData.TryGetValue(Key, out s) && !string.IsNullOrEmpty(s))
                try
                {
                    string[] a = s.Split(';');
                    _logs = Mathf.Clamp(int.Parse(a[0], CultureInfo.InvariantCulture), 0, MaxLogs);
                    _left = _logs > 0 ? Mathf.Clamp(float.Parse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture), 0f, HoursPerLog) : 0f;
                    // The clock it was written at: the hours since (the tent away, unbuilt) burn on
                    // the first frame. A clock gone back burns nothing.
                    if (a.Length > 2) _last = Mathf.Min(_last, float.Parse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture));
                }
                catch (Exception) { _logs = 0; _left = 0f; }
            _said = Said();
            if (burn != null) burn.Show(_logs);
        }

        void Update()
        {
            Read();
            // A stove from before the last load is the old state's; the tent is rebuilt for the new.
            if (_epoch != TowerFireplace.LoadEpoch) return;
            float now = GameState.gameHours, dt = Mathf.Max(0f, now - _last), burnt = 0f;
            _last = now;
            // A jump of many hours burns through the logs in turn.
            while (_logs > 0 && (dt > 0f || _left <= 0f))
            {
                float step = Mathf.Min(dt, _left);
                _left -= step; dt -= step; burnt += step;
                if (_left <= 0f) { _logs--; _left = _logs > 0 ? HoursPerLog : 0f; }
            }
            bool cooking = burnt > 0f && cook != null && cook.Cook(burnt);
            CampStoveBurn.Sound(sizzle, cooking, SizzleVolume);
            if (burn != null) burn.Show(_logs);
            Write();
        }

        // What is compared: the logs and the time left to a hundredth of an hour.
        string Said() { return _logs + ";" + _left.ToString("F2", CultureInfo.InvariantCulture); }

        /// <summary>Into the save's mod data when it changes: "logs;hours left;clock" (removed when
        /// the stove is empty).</summary>
        void Write()
        {
            if (GameState.modData == null || _epoch != TowerFireplace.LoadEpoch) return;
            string now = Said();
            if (now == _said) return;
            _said = now;
            if (_logs == 0) GameState.modData.Remove(Key);
            else GameState.modData[Key] = _logs.ToString(CultureInfo.InvariantCulture) + ";" + _left.ToString("R", CultureInfo.InvariantCulture)
                + ";" + _last.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The stove's invisible click box: firewood in hand goes in; the text says what it takes.</summary>
    public class CampTentStoveButton : GoPointerButton
    {
        public CampTentStove stove;

        // Empty hands: nothing goes in, the text says what it takes.
        public override void OnActivate(GoPointer pointer) { Words(null); }

        public override void OnItemClick(PickupableItem heldItem)
        {
            ShipItem si = heldItem as ShipItem;
            bool went = stove != null && si != null && stove.AddLog(si);
            Words(went ? null : si);
        }

        public override void ExtraLateUpdate()
        {
            Words(GoPointer.instance != null ? GoPointer.instance.heldItem as ShipItem : null);
        }

        // The stove's state is the description, what a click does is the look text.
        void Words(ShipItem held)
        {
            if (stove == null) return;
            string s = stove.LookText(held);
            int nl = s.IndexOf('\n');
            description = nl < 0 ? s : s.Substring(0, nl);
            lookText = nl < 0 ? "" : s.Substring(nl + 1);
        }
    }

    /// <summary>The pack roll's button: a click packs the tent.</summary>
    public class TentPackButton : GoPointerButton
    {
        public override void OnActivate(GoPointer pointer) { Pack(); }
        public override void OnItemClick(PickupableItem heldItem) { Pack(); }
        static void Pack() { if (BaseCampPlugin.Instance != null) BaseCampPlugin.Instance.TentPack(); }
    }

    /// <summary>The two head-room air volumes (one either side of the pole axis): a standing
    /// player in the tent is kept out from under the low eaves.</summary>
    public class TentHeadRoom : MonoBehaviour
    {
        public float hx, hz, standX;
        public Collider[] bands;

        /// <summary>The player: the CharacterController's transform above the pointer.</summary>
        internal static Transform Player(GoPointer gp)
        {
            CharacterController cc = gp != null ? gp.GetComponentInParent<CharacterController>() : null;
            return cc != null ? cc.transform : null;
        }

        void LateUpdate()
        {
            Transform p = Player(GoPointer.instance);
            bool standing = false;
            // Lying in the cot (under the eave) is not standing.
            if (p != null && GameState.inBed == null)
            {
                Vector3 l = transform.InverseTransformPoint(p.position);
                standing = Mathf.Abs(l.z) <= hz && Mathf.Abs(l.x) <= hx;
                // Back to standX from the ridge line, on the same side.
                if (standing && Mathf.Abs(l.x) > standX)
                    p.position = transform.TransformPoint(new Vector3(Mathf.Sign(l.x) * standX, l.y, l.z));
            }
            if (bands != null) foreach (Collider c in bands) if (c != null && c.enabled != standing) c.enabled = standing;
        }
    }
}
