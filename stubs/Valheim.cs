// Stand-in for Valheim's assembly, which no registry serves: what ElevatorKG and its example call, with the network as
// this one process (views that share a ZDO reach each other's RPC handlers).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // Any hash that stays the same from run to run (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        var hash = unchecked((int)2166136261);
        foreach (var c in str) hash = unchecked((hash ^ c) * 16777619);
        return hash;
    }
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake()
    {
        instance = this;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
    }

    public GameObject GetPrefab(string name)
    {
        m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab);
        return prefab;
    }
}

public class ZDO
{
    public long m_owner;
    Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, object value)
    {
        m_values[name] = value;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return m_values.TryGetValue(name, out var value) ? (string)value : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return m_values.TryGetValue(name, out var value) ? (float)value : defaultValue;
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    static long m_lastUid;
    long m_uid = ++m_lastUid;
    Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    public ZDO m_zdo;

    // A piece that the host previews gets no ZDO; one that the host loads joins the ZDO it is handed; any other gets a new one.
    void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO ?? new ZDO { m_owner = m_uid };
        m_initZDO = null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo.m_owner == m_uid;
    }

    public void ClaimOwnership()
    {
        m_zdo.m_owner = m_uid;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, parameters) => f(sender, (T)parameters[0]);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        foreach (ZNetView view in Resources.FindObjectsOfTypeAll(typeof(ZNetView)))
        {
            if (view.m_zdo == m_zdo && (targetID == Everybody || targetID == view.m_uid) && view.m_functions.TryGetValue(method, out var f)) f(m_uid, parameters);
        }
    }
}

public class ZSFX : MonoBehaviour
{
    /// <summary>
    /// The flag is never read in this stub, so a sound starts only when Play is called. Valheim's
    /// ZSFX starts playing on Awake when the flag is set.
    /// </summary>
    public bool m_playOnAwake = true;
    bool m_playing;

    public void Play()
    {
        m_playing = true;
    }

    public void Stop()
    {
        m_playing = false;
    }

    public bool IsPlaying()
    {
        return m_playing;
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    bool m_triggered;

    public void Trigger(float timeout)
    {
        m_timeout = timeout;
        m_triggered = true;
    }

    // Counts down by Unity's fixed step of 0.02 s.
    void FixedUpdate()
    {
        if (m_triggered && (m_timeout -= 0.02f) <= 0f) Destroy(gameObject);
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", word => m_translations.TryGetValue(word.Groups[1].Value, out var translated) ? translated : word.Value);
    }
}
