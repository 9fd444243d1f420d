/*
 * The gauge's jobs through the plug-in loaded as BepInEx does, on the example's scene, with frames
 * run by the engine stand-in. The stand-ins are static: one test at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CrystalClear;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GaugeTests : IDisposable
{
    const string Cfg = "BepInEx/config/Norletia.CrystalClear.cfg";
    /// <summary>
    /// Actor 1 listens on Port + 1 and actor 2 on Port + 2, away from the example's default base of
    /// 27150.
    /// </summary>
    const int Port = 27350;
    /// <summary>
    /// The default shop: 30% now, and two crystals in the list add 10 points each, giving 50%.
    /// </summary>
    const string Shown = "30%  →  <color=#7CFF8A>50%</color>   (+2 crystals)";

    public GaugeTests()
    {
        // With en-US, Language = auto resolves to English unless a test sets another culture
        // first.
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        // Without the file, Shop loads the plug-in with default settings unless the test called
        // Load itself.
        if (File.Exists(Cfg)) File.Delete(Cfg);
    }

    public void Dispose()
    {
        // Leaving disposes the UDP socket, so the next test can bind the same port.
        PhotonNetwork.LeaveRoom();
        // Destroying each live behaviour's object empties the live list, so no Update from this
        // test runs during the next one.
        foreach (var b in Resources.FindObjectsOfTypeAll<Behaviour>()) UnityEngine.Object.Destroy(b.gameObject);
    }

    // Loads the plug-in as BepInEx does, after writing these cfg lines.
    static void Load(string cfg = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        // The file must exist before AddComponent, because the BaseUnityPlugin constructor reads
        // it while the plug-in is created.
        File.WriteAllText(Cfg, cfg);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    // The example's shop after its first frame; before runs ahead of that frame.
    static Transform Shop(int charge = 40, int owned = 3, int crystals = 2, int others = 1, Action before = null)
    {
        if (!File.Exists(Cfg)) Load();
        var canvas = Scene.Build(charge, owned, crystals, others);
        before?.Invoke();
        Time.Step(0.1f);
        return canvas;
    }

    static Transform Panel(Transform canvas) => canvas.Find("CrystalClear Gauge");
    static RectTransform Rect(Transform canvas, string path) => (RectTransform)canvas.Find("CrystalClear Gauge/" + path);
    static string Text(Transform canvas, string name) => Rect(canvas, name).gameObject.GetComponent<TextMeshProUGUI>().text;

    static void Deliver(byte code, int sender, params object[] data)
    {
        // The event goes straight to NetworkingClient and skips the socket, so any sender number
        // can be given.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, Sender = sender, CustomData = data });
        Time.Step(0.1f);
    }

    [Fact]
    public void LoadWritesTheSettingsAndStartsAHiddenGauge()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        // There is no Load here, so with no cfg file the plug-in writes one holding each setting's
        // default.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        foreach (var line in new[] { "[HUD]", "OffsetDown = 0", "Scale = 1", "[Language]", "Language = auto" })
            Assert.Contains(line + "\n", File.ReadAllText(Cfg));
        Assert.Equal(HideFlags.HideAndDontSave, Assert.Single(Resources.FindObjectsOfTypeAll<Gauge>()).gameObject.hideFlags);
        Assert.Contains("[Info   :Crystal Clear] Crystal Clear 1.0.0 loaded", log.ToString());
    }

    [Fact]
    public void CfgValuesComeBackInsideTheirRange()
    {
        Load("[HUD]\nOffsetDown = 900\nScale = 0.1\n");
        // 900 and 0.1 lie outside their ranges, so each comes back as the nearest bound: 600 and
        // 0.5.
        Assert.Equal(600, Plugin.CfgOffsetY.Value);
        Assert.Equal(0.5f, Plugin.CfgScale.Value);
    }

    [Fact]
    public void ShopGaugeShowsTheFillsAndFollowsTheList()
    {
        var canvas = Shop();
        Assert.Equal(Shown, Text(canvas, "Label"));
        // Widths run three units per percent: Now is 90 for 30%, and After starts at 90 and is 60
        // wide for the added 20%.
        Assert.Equal(90f, Rect(canvas, "Bar/Now").sizeDelta.x);
        Assert.Equal(90f, Rect(canvas, "Bar/After").anchoredPosition.x);
        Assert.Equal(60f, Rect(canvas, "Bar/After").sizeDelta.x);
        Scene.List(1, 0);
        Time.Step(0.4f);
        Assert.Equal("30%  →  <color=#7CFF8A>60%</color>   (+3 crystals)", Text(canvas, "Label"));
    }

    // A charge of -1 removes the stat, which then counts as full.
    [Theory]
    [InlineData(80, 8, 2, 0, "80%  →  <color=#7CFF8A>100%</color>   (+2 crystals)  FULL")]
    [InlineData(100, 10, 1, 0, "100%  →  <color=#7CFF8A>100%</color>   (+1 crystal)")]
    [InlineData(40, 3, 0, 2, "30%   (no crystal in the purchase zone)")]
    [InlineData(-1, 5, 1, 0, "50%  →  <color=#7CFF8A>60%</color>   (+1 crystal)")]
    public void ShopGaugeRules(int charge, int owned, int crystals, int others, string label)
    {
        // 80 + 2 × 10 passes 100, so the target stops at 100 and FULL is added; already at 100
        // gives no FULL; with no crystal, only the current fill shows.
        var canvas = Shop(charge, owned, crystals, others, () =>
        {
            if (charge < 0) StatsManager.instance.runStats.Remove("chargingStationChargeTotal");
        });
        Assert.Equal(label, Text(canvas, "Label"));
    }

    [Fact]
    public void GaugeStaysHiddenWithoutStatsManager() =>
        Assert.Null(Panel(Shop(before: () => UnityEngine.Object.Destroy(StatsManager.instance.gameObject))));

    [Fact]
    public void HostSendsItsNumbersOnChangeAndEveryThreeSeconds()
    {
        // The peer binds Port + 2, where the host sends to actor 2, and the timeout makes Next
        // throw instead of hanging when nothing comes.
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port + 2));
        peer.Client.ReceiveTimeout = 2000;
        var from = new IPEndPoint(IPAddress.Any, 0);
        EventData Next() => PhotonNetwork.Decode(peer.Receive(ref from));
        PhotonNetwork.JoinLocalRoom(Port, 1);
        Shop();
        var ev = Next();
        Assert.Equal((180, 1), (ev.Code, ev.Sender));
        Assert.Equal(new object[] { "CCL1", 30, 50, 2 }, ev.CustomData);
        // 0.1 s from Shop plus 7 × 0.4 s makes 2.9 s, short of three seconds, so unchanged numbers
        // are not sent again yet.
        for (int i = 0; i < 7; i++) Time.Step(0.4f);
        // The sleep gives a stray datagram time to arrive before Available is read as zero.
        Thread.Sleep(200);
        Assert.Equal(0, peer.Available);
        // This step brings the clock to 3.3 s, past three seconds, so the same numbers go out
        // again.
        Time.Step(0.4f);
        Assert.Equal(ev.CustomData, Next().CustomData);
        Scene.List(1, 0);
        Time.Step(0.4f);
        Assert.Equal(new object[] { "CCL1", 30, 60, 3 }, Next().CustomData);
    }

    [Fact]
    public void ClientShowsOnlyTheMasterClientsMessages()
    {
        PhotonNetwork.JoinLocalRoom(Port, 2);
        // As actor 2, the client shows nothing of its own 90 and 9 and builds no panel before the
        // host's message.
        var canvas = Shop(90, 9, 0, 0);
        Assert.Null(Panel(canvas));
        Deliver(180, 1, "CCL1", 30, 50, 2);
        Assert.Equal(Shown, Text(canvas, "Label"));
        // Each of these is ignored and leaves the label as it was: another code, another tag,
        // three items, a float percentage, and a sender other than actor 1.
        Deliver(181, 1, "CCL1", 70, 90, 5);
        Deliver(180, 1, "CCL2", 70, 90, 5);
        Deliver(180, 1, "CCL1", 70, 90);
        Deliver(180, 1, "CCL1", 70, 90f, 5);
        Deliver(180, 3, "CCL1", 70, 90, 5);
        Assert.Equal(Shown, Text(canvas, "Label"));
    }

    [Fact]
    public void ScaleAndOffsetApplyAtTheNextFrame()
    {
        var canvas = Shop();
        Plugin.CfgScale.Value = 2f;
        Plugin.CfgOffsetY.Value = 30;
        Time.Step(0.1f);
        Assert.Equal(2f, Panel(canvas).localScale.x);
        Assert.Equal(-100f, ((RectTransform)Panel(canvas)).anchoredPosition.y);
    }

    [Theory]
    [InlineData("fr", "en-US", 2, "ÉNERGIE DU CAMION", "(+2 cristaux)")]
    [InlineData("fr", "en-US", 1, "ÉNERGIE DU CAMION", "(+1 cristal)")]
    [InlineData("en", "fr-FR", 2, "TRUCK ENERGY", "(+2 crystals)")]
    [InlineData("auto", "fr-FR", 2, "ÉNERGIE DU CAMION", "(+2 cristaux)")]
    public void LanguagePicksTheStrings(string language, string culture, int crystals, string title, string count)
    {
        // The culture is set before Load so that auto resolves against it, while a fixed language
        // ignores it.
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        Load("[Language]\nLanguage = " + language + "\n");
        var canvas = Shop(crystals: crystals);
        Assert.Equal(title, Text(canvas, "Title"));
        Assert.EndsWith(count, Text(canvas, "Label"));
    }

    [Fact]
    public void LeavingTheShopHidesThePanelAndComingBackShowsTheSameOne()
    {
        var canvas = Shop();
        var panel = Panel(canvas);
        // Turning shopLevel off deactivates the panel on the next frame, and turning it back on
        // reactivates that same object.
        SemiFunc.shopLevel = false;
        Time.Step(0.1f);
        Assert.False(panel.gameObject.activeSelf);
        SemiFunc.shopLevel = true;
        Time.Step(0.1f);
        Assert.True(panel.gameObject.activeSelf);
        Assert.Same(panel, Panel(canvas));
    }

    [Fact]
    public void NewLevelClearsTheNumbersUntilTheNextMessage()
    {
        PhotonNetwork.JoinLocalRoom(Port, 2);
        var canvas = Shop();
        Deliver(180, 1, "CCL1", 30, 50, 2);
        // The new LevelGenerator's Awake replaces LevelGenerator.Instance, and at the next frame
        // the client drops the numbers it received and hides the panel.
        new GameObject("Level").AddComponent<LevelGenerator>().Generated = true;
        Time.Step(0.1f);
        Assert.False(Panel(canvas).gameObject.activeSelf);
    }

    [Fact]
    public void PanelWaitsForAHudTextAndIsRebuiltOnANewCanvas()
    {
        // With EnergyUI's text cleared before the first frame, the plug-in has no HUD text to
        // attach to, so no panel is built.
        var canvas = Shop(before: () => EnergyUI.instance.Text = null);
        Assert.Null(Panel(canvas));
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(canvas, false);
        // A HealthUI text on the same canvas is enough for the panel to appear at the next frame.
        health.AddComponent<HealthUI>().Text = health.AddComponent<TextMeshProUGUI>();
        Time.Step(0.1f);
        Assert.True(Panel(canvas).gameObject.activeSelf);
        // Once the canvas is destroyed, the new HUD canvas gets its own panel at the next frame.
        UnityEngine.Object.Destroy(canvas.gameObject);
        var next = Scene.Hud();
        Time.Step(0.1f);
        Assert.True(Panel(next).gameObject.activeSelf);
    }
}
