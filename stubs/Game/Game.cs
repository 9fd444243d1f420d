/*
 * Stand-in for the game's own classes (Assembly-CSharp), which can't be had here: the ones that
 * the plug-in reads, with only the members it reads. Each singleton is set in its Awake.
 */
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    // Items bought during the run, by item name.
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    void Awake() => instance = this;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    void Awake() => instance = this;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class Item : ScriptableObject
{
    public SemiFunc.itemType itemType;
}

public class EnergyUI : MonoBehaviour
{
    public static EnergyUI instance;
    public TextMeshProUGUI Text;
    void Awake() => instance = this;
}

public class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
    public TextMeshProUGUI Text;
    void Awake() => instance = this;
}

public static class SemiFunc
{
    public enum itemType { power_crystal, drone }

    // Set by the host when the shop level is loaded.
    public static bool shopLevel;

    public static bool RunIsShop() => shopLevel;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static int StatGetItemsPurchased(string itemName) =>
        StatsManager.instance.itemsPurchased.TryGetValue(itemName, out var count) ? count : 0;
}
