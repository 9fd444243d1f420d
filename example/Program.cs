/*
 * The start: plays BepInEx and the game for the plug-in, on the stand-ins in stubs/. host and
 * client join the stand-in Photon room on ROOM_PORT as actors 1 and 2. See the README.
 */
using System;
using System.Linq;
using System.Threading;
using CrystalClear;
using Photon.Pun;
using TMPro;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "solo";
int[] n = { 40, 3, 2, 1, 5 };
for (int i = 1; i < args.Length && i <= n.Length; i++) n[i - 1] = int.Parse(args[i]);
if (mode != "solo")
    PhotonNetwork.JoinLocalRoom(int.TryParse(Environment.GetEnvironmentVariable("ROOM_PORT"), out var port) ? port : 27150,
                                mode == "host" ? 1 : 2);

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
var canvas = Scene.Build(n[0], n[1], n[2], n[3]);

string shown = null;
for (int frame = 0; frame < n[4] * 10; frame++)
{
    Time.Step(0.1f);
    var tree = Scene.Print(canvas, "");
    if (tree != shown) Console.WriteLine(shown = tree);
    Thread.Sleep(100);
}
PhotonNetwork.LeaveRoom();

// What the plug-in reads, as the game has it once the shop level is loaded.
public static class Scene
{
    // Returns the HUD canvas.
    public static Transform Build(int charge, int owned, int crystals, int others)
    {
        new GameObject("Player").AddComponent<PlayerAvatar>();
        new GameObject("Level").AddComponent<LevelGenerator>().Generated = true;
        SemiFunc.shopLevel = true;
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        stats.runStats["chargingStationChargeTotal"] = charge;
        stats.itemsPurchased["Item Power Crystal"] = owned;
        new GameObject("Shop").AddComponent<ShopManager>();
        List(crystals, others);
        return Hud();
    }

    // Adds power crystals and items of another kind to the shopping list.
    public static void List(int crystals, int others)
    {
        for (int i = 0; i < crystals + others; i++)
        {
            var item = new GameObject("Item").AddComponent<ItemAttributes>();
            item.item = new Item { itemType = i < crystals ? SemiFunc.itemType.power_crystal : SemiFunc.itemType.drone };
            ShopManager.instance.shoppingList.Add(item);
        }
    }

    // A HUD canvas holding the energy text, with its font.
    public static Transform Hud()
    {
        var canvas = new GameObject("HUD Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var energy = new GameObject("Energy", typeof(RectTransform));
        energy.transform.SetParent(canvas.transform, false);
        var text = energy.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset();
        energy.AddComponent<EnergyUI>().Text = text;
        return canvas.transform;
    }

    // A line an object: its name, whether it is active, its position, size and scale, and its text.
    public static string Print(Transform t, string indent)
    {
        var rect = (RectTransform)t;
        var text = t.gameObject.GetComponent<TextMeshProUGUI>();
        return indent + t.gameObject.name + (t.gameObject.activeSelf ? " (active)" : " (inactive)")
            + " pos " + rect.anchoredPosition + " size " + rect.sizeDelta + " scale " + t.localScale
            + (text ? "  \"" + text.text + "\"" : "") + "\n"
            + string.Concat(t.children.Select(c => Print(c, indent + "  ")));
    }
}
