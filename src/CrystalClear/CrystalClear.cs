/*
 * Adds a shop gauge for truck energy. The host computes it and sends it to the other players over
 * Photon. Plugin.Awake binds the config and creates a persistent object that carries Gauge. Each
 * frame, Gauge.Update resets its numbers when the level object changes, lets the host run Compute
 * a few times a second and broadcast the result, and then calls Draw. Clients receive the same
 * three numbers through OnEvent. Draw builds the UI lazily on the game's HUD canvas the first time
 * there is something to show.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalClear
{
    // Shows in the shop how full the truck energy will be once the power crystals
    // in the shopping list are purchased.
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID    = "Norletia.CrystalClear";
        public const string NAME    = "Crystal Clear";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<int>   CfgOffsetY;
        internal static ConfigEntry<float> CfgScale;
        internal static ConfigEntry<string> CfgLanguage;

        private void Awake()
        {
            Log = Logger;
            // The ranges keep the offset within 0 to 600 pixels and the scale within 0.5 to 2.5.
            // Draw reads both values every frame, so edits take effect without rebuilding the
            // panel.
            CfgOffsetY = Config.Bind("HUD", "OffsetDown", 0,
                new ConfigDescription("Moves the energy gauge down by this many pixels.",
                    new AcceptableValueRange<int>(0, 600)));
            CfgScale = Config.Bind("HUD", "Scale", 1f,
                new ConfigDescription("Size of the energy gauge.",
                    new AcceptableValueRange<float>(0.5f, 2.5f)));
            CfgLanguage = Config.Bind("Language", "Language", "auto",
                "auto, en or fr. auto follows your system language.");
            // The object is hidden and kept across scene loads, so one Gauge lives for the whole
            // session. Adding the component runs its OnEnable, which subscribes to Photon events.
            var go = new GameObject("CrystalClear");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Gauge>();
            Log.LogInfo("Crystal Clear " + VERSION + " loaded");
        }

        /// <summary>
        /// French is picked when the setting starts with fr, or when it starts with neither en nor
        /// fr (auto, empty or anything else) and the system language is French. A null setting
        /// counts as auto. Example: " FR-ca " trims and lowercases to fr-ca, which gives French.
        /// </summary>
        internal static string T(string en, string fr)
        {
            var lang = (CfgLanguage.Value ?? "auto").Trim().ToLowerInvariant();
            bool french = lang.StartsWith("fr") ||
                          (!lang.StartsWith("en") && Application.systemLanguage == SystemLanguage.French);
            return french ? fr : en;
        }
    }

    internal class Gauge : MonoBehaviour
    {
        /// <summary>
        /// Photon event code and tag that mark this gauge's messages. OnEvent drops anything with
        /// another code, or with a payload whose first element isn't Magic.
        /// </summary>
        const byte Code = 180;
        const string Magic = "CCL1";
        /// <summary>
        /// Charge that each listed crystal adds in Compute. The other three constants feed Cap and
        /// the 0 to 100 clamp.
        /// </summary>
        const int PerCrystalStored = 17;
        const int EnergyPerCrystal = 10;
        const int MaxCrystals      = 10;
        const int MaxCharge        = 100;

        /// <summary>
        /// The payload order is tag, now, after, crystals. OnEvent reads indices 1 to 3 in the same
        /// order, so both must change together.
        /// </summary>
        object[] Data()
        {
            return new object[] { Magic, now, after, crystals };
        }

        // clients take the numbers sent by the host
        void OnEvent(EventData ev)
        {
            if (ev.Code != Code) return;
            var d = ev.CustomData as object[];
            if (d == null || d.Length < 4 || d[0] as string != Magic) return;
            // Only the current host's messages count. When no master client is known, any sender
            // is accepted.
            if (PhotonNetwork.MasterClient != null && ev.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            try
            {
                // Unboxing throws if an element isn't a boxed int. The catch drops that message
                // and keeps the previous values.
                Set((int)d[1], (int)d[2], (int)d[3]);
            }
            catch { }
        }

        /// <summary>
        /// A now of -1 means there are no numbers yet, which keeps Draw hidden. lastData is the
        /// Time.time of the last Set or resend, and it starts far in the past.
        /// </summary>
        int now = -1, after = -1, crystals;
        float lastData = -99f;
        float computeTimer;
        /// <summary>
        /// Compared with LevelGenerator.Instance every frame to detect a new level.
        /// </summary>
        LevelGenerator lastLevel;

        RectTransform panel, fillNow, fillAfter;
        TextMeshProUGUI title, label;
        float barWidth = 300f;

        private void OnEnable()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        private void OnDisable()
        {
            if (PhotonNetwork.NetworkingClient != null)
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        }

        private void Update()
        {
            var level = LevelGenerator.Instance;
            if (level != lastLevel)
            {
                lastLevel    = level;
                // A new level object clears the old numbers so a stale gauge never shows, and it
                // resets the resend clock. Clients then wait for the host's next message.
                now = after  = -1;
                crystals     = 0;
                lastData     = -99f;
            }
            // Unity's implicit bool checks treat destroyed objects as missing.
            bool here = SemiFunc.RunIsShop() && level && level.Generated && PlayerAvatar.instance;

            // the host computes the amounts and sends them to every other client
            if (here && SemiFunc.IsMasterClientOrSingleplayer())
            {
                // computeTimer starts at zero, so the first shop frame computes at once.
                if ((computeTimer -= Time.deltaTime) <= 0f)
                {
                    computeTimer = 0.4f;   // a few times a second is plenty, the list barely moves
                    // The host sends only when Compute succeeded and a number changed. Set also
                    // stamps lastData, which restarts the three-second resend wait.
                    if (Compute(out int n, out int a, out int k) && (n != now || a != after || k != crystals))
                    {
                        Set(n, a, k);
                        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
                            PhotonNetwork.RaiseEvent(Code, Data(), new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                    }
                    // repeat on a timer so a client that wasn't there is only ever seconds behind
                    else if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom
                             && Time.time - lastData > 3f && now >= 0)
                    {
                        // Stamping lastData here spaces the resends three seconds apart. The now
                        // >= 0 check keeps the host from sending before it has computed once.
                        lastData = Time.time;
                        PhotonNetwork.RaiseEvent(Code, Data(), new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                    }
                }
            }

            // Clients never compute, so their gauge stays hidden until OnEvent has delivered a
            // value.
            Draw(here && now >= 0);
        }

        /// <summary>
        /// own * 10 / 10 gives own back, and that is then multiplied by 10. Example: 3 crystals
        /// owned give a cap of 30. Values past 100 are clamped by the caller.
        /// </summary>
        static int Cap(int ownedCrystals)
        {
            return Mathf.RoundToInt(ownedCrystals * EnergyPerCrystal / MaxCrystals * MaxCrystals);
        }

        /// <summary>
        /// Returns false, without touching the gauge, when the stats manager or its run stats are
        /// missing. On success the outs hold now, after and the count of listed crystals.
        /// </summary>
        static bool Compute(out int nowOut, out int afterOut, out int inZone)
        {
            nowOut = afterOut = inZone = 0;
            var stats = StatsManager.instance;
            if (!stats || stats.runStats == null) return false;

            // the stored charge, full when the stat is missing
            int charged = stats.runStats.TryGetValue("chargingStationChargeTotal", out var ch) ? ch : MaxCharge;

            int own = SemiFunc.StatGetItemsPurchased("Item Power Crystal");

            // count the power crystals in the shopping list
            if (ShopManager.instance && ShopManager.instance.shoppingList != null)
                foreach (var ia in ShopManager.instance.shoppingList)
                    if (ia && ia.item && ia.item.itemType == SemiFunc.itemType.power_crystal) inZone++;

            // Example: a stored charge of 40 with 3 crystals owned gives now = min(40, 30) = 30.
            nowOut = Mathf.Clamp(Mathf.Min(charged, Cap(own)), 0, MaxCharge);

            // after: each crystal in the list adds its stored charge, limited by the raised cap
            var raised = Mathf.Min(MaxCharge, charged + PerCrystalStored * inZone);
            // Continuing the example: 2 listed crystals raise the charge to min(100, 40 + 34) =
            // 74. The cap becomes Cap(5) = 50, so after is 50.
            afterOut   = Mathf.Clamp(Mathf.Min(raised, Cap(own + inZone)), 0, MaxCharge);
            return true;
        }

        /// <summary>
        /// Both the host's own result and received messages go through here, so lastData marks the
        /// last fresh data on either side.
        /// </summary>
        void Set(int n, int a, int k)
        {
            now = n; after = a; crystals = k;
            lastData = Time.time;
        }

        // ---------------- display ----------------

        void Draw(bool visible)
        {
            // The panel is hidden, not destroyed, so it is reused the next time the gauge shows.
            if (!visible) { if (panel) panel.gameObject.SetActive(false); return; }
            // The panel is built lazily. If the game's HUD text isn't available yet, nothing shows
            // and Build is retried next frame. A panel destroyed along with its canvas reads as
            // missing and is rebuilt.
            if (!panel && !Build()) return;
            panel.gameObject.SetActive(true);
            // Scaling grows from the top-centre pivot. The offset pushes the panel down from 70
            // units below the top of the canvas.
            panel.localScale = Vector3.one * Plugin.CfgScale.Value;
            panel.anchoredPosition = new Vector2(0f, -70f - Plugin.CfgOffsetY.Value);

            // widths are a percentage of barWidth, in the panel's local units
            fillNow.sizeDelta     = new Vector2(barWidth * now / MaxCharge, fillNow.sizeDelta.y);
            // The after segment starts where the now fill ends. Example on the 300-wide bar with
            // now 30 and after 50: the fill is 90 wide, and the after segment sits at x 90 and is
            // 60 wide. Max keeps the segment at zero width if after is below now.
            fillAfter.anchoredPosition = new Vector2(barWidth * now / MaxCharge, 0f);
            fillAfter.sizeDelta   = new Vector2(barWidth * Mathf.Max(0, after - now) / MaxCharge, fillAfter.sizeDelta.y);

            title.text = Plugin.T("TRUCK ENERGY", "ÉNERGIE DU CAMION");
            if (crystals > 0)
            {
                // FULL appears only when buying reaches 100 from below it.
                label.text = now + "%  →  <color=#7CFF8A>" + after + "%</color>   "
                    + Plugin.T("(+" + crystals + " crystal" + (crystals > 1 ? "s" : "") + ")",
                               "(+" + crystals + " crist" + (crystals > 1 ? "aux" : "al") + ")")
                    + (after >= MaxCharge && now < MaxCharge ? Plugin.T("  FULL", "  PLEIN") : "");
            }
            else
            {
                label.text = now + "%   " + Plugin.T("(no crystal in the purchase zone)",
                                                     "(aucun cristal dans la zone d'achat)");
            }
        }

        /// <summary>
        /// Returns false, leaving panel unset, when neither the energy nor the health HUD text
        /// exists or the text has no canvas. Otherwise everything is parented under that canvas.
        /// </summary>
        bool Build()
        {
            // borrow the game's own hud text, so the font matches the rest of the hud
            var src = EnergyUI.instance && EnergyUI.instance.Text ? EnergyUI.instance.Text
                      : (HealthUI.instance ? HealthUI.instance.Text : null);
            if (!src || !src.canvas) return false;
            var canvas = src.canvas.transform;

            panel = NewRect("CrystalClear Gauge", canvas);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            // This leaves 15 units of padding on each side of the bar. NewText reads this width,
            // so it must be set before the texts are created.
            panel.sizeDelta = new Vector2(barWidth + 30f, 64f);
            var back = panel.gameObject.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.55f);
            // Turning raycastTarget off on every graphic keeps the gauge from catching UI clicks.
            back.raycastTarget = false;

            title = NewText("Title", panel, src, 15f, new Vector2(0f, -4f));
            title.color = new Color(1f, 0.85f, 0.25f);

            var bar = NewRect("Bar", panel);
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f);
            bar.pivot = new Vector2(0.5f, 1f);
            bar.anchoredPosition = new Vector2(0f, -24f);
            bar.sizeDelta = new Vector2(barWidth, 12f);
            var track = bar.gameObject.AddComponent<Image>();
            track.color = new Color(1f, 1f, 1f, 0.15f);
            track.raycastTarget = false;

            fillNow = NewRect("Now", bar);
            // The fills are anchored and pivoted on the left, so they grow rightwards from the
            // bar's left edge as Draw widens them.
            fillNow.anchorMin = fillNow.anchorMax = fillNow.pivot = new Vector2(0f, 0.5f);
            fillNow.sizeDelta = new Vector2(0f, 12f);
            var nowImage = fillNow.gameObject.AddComponent<Image>();
            nowImage.color = new Color(1f, 0.82f, 0.15f);
            nowImage.raycastTarget = false;

            fillAfter = NewRect("After", bar);
            fillAfter.anchorMin = fillAfter.anchorMax = fillAfter.pivot = new Vector2(0f, 0.5f);
            fillAfter.sizeDelta = new Vector2(0f, 12f);
            var afterImage = fillAfter.gameObject.AddComponent<Image>();
            afterImage.color = new Color(0.45f, 1f, 0.55f, 0.85f);
            afterImage.raycastTarget = false;

            label = NewText("Label", panel, src, 14f, new Vector2(0f, -40f));
            label.color = Color.white;
            return true;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local position, rotation and scale instead of preserving the
            // world placement under the new parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static TextMeshProUGUI NewText(string name, RectTransform parent, TextMeshProUGUI style,
                                       float size, Vector2 pos)
        {
            RectTransform rt = NewRect(name, parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(parent.sizeDelta.x, 20f);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // Copies the font and shared material from the borrowed HUD text. The size is set
            // separately.
            t.font = style.font;
            t.fontSharedMaterial = style.fontSharedMaterial;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Top;
            t.enableWordWrapping = false;
            t.richText = true;
            t.raycastTarget = false;
            return t;
        }
    }
}
