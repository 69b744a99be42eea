/*
 * Shows a UI mod's Immersive planet card over the game's stock planet introduction while the stock
 * HUD theme is selected. Plugin.Awake binds the settings, creates a hidden persistent host
 * carrying PlanetIntroOverlay, and probes once for the mod. On every LateUpdate the overlay checks
 * the settings, the bridge, the HUD and the theme. While the intro animation runs it builds an
 * overlay plane, has Y4ngzUiBridge open a card on it, and drives that card through
 * PlanetCardBinding. The bridge points the mod's static plane field at this plane while a card is
 * open, and Release hands the field back, restores the stock card and destroys the overlay.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ImmersivePlanetIntro
{
    /// <summary>
    /// The soft dependency lets BepInEx load this plugin after the UI mod when the mod is
    /// installed, and load it alone otherwise; the bridge then keeps probing for the mod.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Y4ngzUiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.immersiveplanetintro.lethalcompany";
        public const string PluginName = "Immersive Planet Intro for the Vanilla HUD";
        public const string PluginVersion = "1.0.0";
        private const string Y4ngzUiGuid = "com.y4ngz.ui";

        /// <summary>
        /// Read on every LateUpdate, so turning it off releases an open card on the next frame.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read only in Build, so a change takes effect with the next card; values below 0.25 are
        /// raised to 0.25 there.
        /// </summary>
        internal static ConfigEntry<float> CardScale;
        internal static ConfigEntry<bool> LogActivity;
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// The other classes log through this, so they rely on Awake having run first.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Show the Immersive planet introduction from Y4NGZUI while the base game (Vanilla) HUD theme is selected. Hairline and Immersive already draw their own card, so this addon stays out of their way. On by default.");
            CardScale = Config.Bind("General", "Card Scale", 1.0f, "Size of the planet card. 1 is its normal size on the visor, about 45% of the screen width at 1080p. 0.5 to 2.");
            LogActivity = Config.Bind("General", "Log Activity", true, "Write one line to the BepInEx log when the card is shown or released. On by default.");

            // The host is hidden and kept across scene loads, so the overlay's LateUpdate runs for
            // the whole session.
            var host = new GameObject("ImmersivePlanetIntro_Host");
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.AddComponent<PlanetIntroOverlay>();
            // force skips the one-second throttle, so the log line below reports the result of a
            // real probe.
            Y4ngzUiBridge.Probe(true);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Y4NGZUI " + (Y4ngzUiBridge.Available ? "detected." : "not detected yet; waiting for it."));
        }
    }

    // Adds a full-screen overlay under the HUD canvas, opens Y4NGZUI's planet card on it while the
    // planet introduction plays, keeps the stock texts in sync, and hides the stock card through a
    // CanvasGroup until the card is released.
    internal sealed class PlanetIntroOverlay : MonoBehaviour
    {
        /// <summary>
        /// Compared with the layer 0 shortNameHash; either the intro state or its replay state
        /// counts as playing.
        /// </summary>
        private static readonly int IntroState = Animator.StringToHash("PlanetIntro");
        private static readonly int IntroReplayState = Animator.StringToHash("PlanetIntro 0");

        /// <summary>
        /// Cached statically after the first lookup and shared by every overlay; the CanvasGroup
        /// type is resolved by name through reflection.
        /// </summary>
        private static Type _canvasGroupType;
        private static PropertyInfo _canvasGroupAlpha;

        private HUDManager _hud;
        private GameObject _overlay;
        private RectTransform _plane;
        private PlanetCardBinding _card;
        private Transform _stockCard;
        /// <summary>
        /// The CanvasGroup whose alpha hides the stock card; it is either found on the card or
        /// added to it.
        /// </summary>
        private Component _stockGroup;
        /// <summary>
        /// The group's alpha before hiding, written back by RestoreStockCard.
        /// </summary>
        private float _stockAlpha = 1f;
        /// <summary>
        /// When false, the group was added here and is destroyed on restore.
        /// </summary>
        private bool _stockHadGroup;
        private bool _stockHidden;
        /// <summary>
        /// True from the frame cue 0 plays until the intro stops; _hiddenAt then records that time,
        /// and -1 means no closing delay is pending.
        /// </summary>
        private bool _showing;
        private float _hiddenAt = -1f;
        /// <summary>
        /// The earliest Time.time of the next build attempt; it moves 2 s ahead after a failed
        /// build or a runtime error.
        /// </summary>
        private float _nextBuildAt;
        /// <summary>
        /// These flags limit each kind of warning to one per overlay lifetime.
        /// </summary>
        private bool _warned;
        private bool _warnedRuntime;

        /// <summary>
        /// Runs after the animators update, so the intro state read here belongs to this frame. A
        /// disabled setting, a missing HUD, a changed HUD or a non-stock theme each release the
        /// card before any intro work. While the intro plays, the card is built on demand, its
        /// texts are refreshed and cue 0 plays once. When the intro stops, cue 1 plays and the card
        /// stays for 0.35 s before it is released.
        /// </summary>
        private void LateUpdate()
        {
            if (!Plugin.Enabled.Value)
            {
                if (_card != null) Release();
                return;
            }
            if (!Y4ngzUiBridge.Available)
            {
                // Probe throttles itself to one attempt per second of real time.
                Y4ngzUiBridge.Probe();
                if (!Y4ngzUiBridge.Available) return;
            }
            var hud = HUDManager.Instance;
            if (hud == null)
            {
                if (_card != null) Release();
                return;
            }
            // A different HUDManager means the card hangs off the old HUD's canvas; releasing it
            // lets the code below build again against the current HUD.
            if (_card != null && !ReferenceEquals(hud, _hud)) Release();
            if (!Y4ngzUiBridge.IsVanillaTheme())
            {
                if (_card != null) Release();
                return;
            }
            if (IsPlanetIntroPlaying(hud))
            {
                if (_card == null)
                {
                    // For example, a failed build at Time.time 10 sets the next attempt to 12, and
                    // every frame before 12 returns here.
                    if (Time.time < _nextBuildAt) return;
                    Build(hud);
                    if (_card == null)
                    {
                        _nextBuildAt = Time.time + 2f;
                        return;
                    }
                }
                try
                {
                    // Copied on every frame, so the card follows the stock texts if they change
                    // during the intro.
                    ApplyTexts(hud);
                    // First frame only; HideStockCard relies on the _stockCard that Build stored.
                    if (!_showing)
                    {
                        _showing = true;
                        _hiddenAt = -1f;
                        _card.Play(0);
                        HideStockCard();
                        if (Plugin.LogActivity.Value) Plugin.Log.LogInfo("[ImmersivePlanetIntro] Showing the Immersive planet card on the base game HUD.");
                    }
                    _card.SetLayerAlpha(1f);
                }
                catch (Exception ex)
                {
                    // WarnRuntime releases the card, which restores the stock card and delays the
                    // next build by 2 s.
                    WarnRuntime(ex);
                }
                return;
            }
            // The first frame after the intro stops plays cue 1 and starts the closing delay.
            if (_showing)
            {
                _showing = false;
                _hiddenAt = Time.time;
                try
                {
                    _card.Play(1);
                    _card.SetLayerAlpha(1f);
                }
                catch (Exception ex)
                {
                    WarnRuntime(ex);
                }
            }
            else if (_card != null && _hiddenAt >= 0f)
            {
                try
                {
                    _card.SetLayerAlpha(1f);
                    // Example: the intro ends at Time.time 30.0, and the release happens on the
                    // first frame at or after 30.35, so cue 1 has that long to play before
                    // Dispose.
                    if (Time.time - _hiddenAt >= 0.35f) Release();
                }
                catch (Exception ex)
                {
                    WarnRuntime(ex);
                }
            }
        }

        /// <summary>
        /// Puts the overlay last among the canvas root's children so it draws above them, and
        /// stretches it to the full canvas. A zero-sized plane is centred inside it, and the bridge
        /// gets both the stock card and the plane. On failure every field is left null, so _card
        /// stays null and LateUpdate retries two seconds later.
        /// </summary>
        private void Build(HUDManager hud)
        {
            Transform canvasRoot = ResolveCanvasRoot(hud);
            Transform stockCard = FindStockCard(hud);
            if (canvasRoot == null || stockCard == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[ImmersivePlanetIntro] Could not find the HUD canvas or the stock planet card; the base game intro is left untouched.");
                }
                return;
            }
            _hud = hud;
            _overlay = new GameObject("ImmersivePlanetIntro_Overlay", typeof(RectTransform));
            RectTransform overlayRect = (RectTransform)_overlay.transform;
            overlayRect.SetParent(canvasRoot, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.pivot = new Vector2(0.5f, 0.5f);
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            overlayRect.SetAsLastSibling();
            // The plane is scaled by the canvas height relative to 1440 units and by the configured card scale.
            _plane = new GameObject("Plane", typeof(RectTransform)).GetComponent<RectTransform>();
            _plane.transform.SetParent(overlayRect, false);
            _plane.anchorMin = _plane.anchorMax = _plane.pivot = new Vector2(0.5f, 0.5f);
            _plane.sizeDelta = Vector2.zero;
            // Example: a canvas 1080 units tall with CardScale 1 gives 1080 / 1440 * 0.93 =
            // 0.6975; CardScale 0.1 is raised to 0.25 and gives 0.174375.
            float scale = ResolveCanvasHeight(canvasRoot) / 1440f * 0.93f * Mathf.Max(0.25f, Plugin.CardScale.Value);
            _plane.localScale = new Vector3(scale, scale, 1f);

            // Kept for HideStockCard and cleared again on failure or on release.
            _stockCard = stockCard;
            _card = Y4ngzUiBridge.Open(stockCard, _plane);
            if (_card == null)
            {
                _stockCard = null;
                // Open may already have set the mod's static plane field to this plane, so the
                // field is cleared before the plane is destroyed.
                Y4ngzUiBridge.RestorePlane(_plane);
                Destroy(_plane.gameObject);
                Destroy(_overlay);
                _plane = null;
                _overlay = null;
                _hud = null;
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[ImmersivePlanetIntro] Y4NGZUI could not build the Immersive planet card (theme bundle not installed?); the base game intro is left untouched.");
                }
            }
        }

        /// <summary>
        /// Logs only the first runtime error, then releases the card and holds off the rebuild for
        /// 2 s; if the intro is still playing, a new card is built after that.
        /// </summary>
        private void WarnRuntime(Exception ex)
        {
            if (!_warnedRuntime)
            {
                _warnedRuntime = true;
                Plugin.Log.LogWarning("[ImmersivePlanetIntro] The Immersive card stopped and the stock intro was restored: " + ex.Message);
            }
            _nextBuildAt = Time.time + 2f;
            Release();
        }

        private void ApplyTexts(HUDManager hud)
        {
            // planetInfoHeaderText holds a label up to the colon and the planet name after it.
            string header = TextOf(hud, "planetInfoHeaderText");
            string summary = TextOf(hud, "planetInfoSummaryText");
            string risk = TextOf(hud, "planetRiskLevelText");
            // Example: the header "A: B" gives the label "A:", colon included, and the name "B"; a
            // header without a colon gives an empty label and the whole trimmed header as the
            // name.
            int colon = header.IndexOf(':');
            string label = colon >= 0 ? header.Substring(0, colon + 1) : string.Empty;
            string name = colon >= 0 ? header.Substring(colon + 1).Trim() : header.Trim();
            _card.SetHeader(label, name);
            _card.SetSummary(summary);
            // The risk label is empty and the full stock risk text is passed as the value.
            _card.SetRisk(string.Empty, risk);
        }

        /// <summary>
        /// Hides the stock card by setting a CanvasGroup alpha to 0 through reflection. The
        /// _stockHidden guard stops a second call from saving 0 over the original alpha. If the
        /// CanvasGroup type cannot be resolved it returns silently, and the stock card stays
        /// visible beside the new card.
        /// </summary>
        private void HideStockCard()
        {
            if (_stockCard == null || _stockHidden) return;
            if (_canvasGroupType == null)
            {
                // While this lookup fails, _canvasGroupType stays null and the lookup repeats on
                // the next call.
                _canvasGroupType = Type.GetType("UnityEngine.CanvasGroup, UnityEngine.UIModule");
                if (_canvasGroupType != null) _canvasGroupAlpha = _canvasGroupType.GetProperty("alpha", BindingFlags.Instance | BindingFlags.Public);
            }
            if (_canvasGroupType == null || _canvasGroupAlpha == null) return;
            Component existing = _stockCard.GetComponent(_canvasGroupType);
            _stockHadGroup = existing != null;
            // An existing group is reused so that its own alpha is saved and put back; otherwise a
            // group is added for the time the card is shown.
            _stockGroup = existing != null ? existing : _stockCard.gameObject.AddComponent(_canvasGroupType);
            if (_stockGroup == null) return;
            try
            {
                _stockAlpha = (float)_canvasGroupAlpha.GetValue(_stockGroup, null);
                _canvasGroupAlpha.SetValue(_stockGroup, 0f, null);
                _stockHidden = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[ImmersivePlanetIntro] Hiding the stock planet card failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes back the saved alpha and destroys the group only when it was added here. The
        /// flags are cleared even if writing fails or nothing was hidden.
        /// </summary>
        private void RestoreStockCard()
        {
            if (!_stockHidden || _stockGroup == null)
            {
                _stockHidden = false;
                _stockGroup = null;
                return;
            }
            try
            {
                _canvasGroupAlpha.SetValue(_stockGroup, _stockAlpha, null);
                if (!_stockHadGroup && _stockGroup != null) Destroy(_stockGroup);
            }
            catch { }
            _stockHidden = false;
            _stockGroup = null;
        }

        /// <summary>
        /// Can be called with no card open; every step checks for null. Cue 1 is tried on a
        /// best-effort basis before Dispose. RestorePlane comes before the plane is destroyed so
        /// the mod's static field is not left on a destroyed object. Resetting _showing and
        /// _hiddenAt lets the next intro start from the beginning.
        /// </summary>
        private void Release()
        {
            if (_card != null)
            {
                try { _card.Play(1); }
                catch { }
                _card.Dispose();
                _card = null;
                if (Plugin.LogActivity.Value) Plugin.Log.LogInfo("[ImmersivePlanetIntro] Released the Immersive planet card on the base game HUD.");
            }
            RestoreStockCard();
            Y4ngzUiBridge.RestorePlane(_plane);
            if (_plane != null) Destroy(_plane.gameObject);
            if (_overlay != null) Destroy(_overlay);
            _plane = null;
            _overlay = null;
            _stockCard = null;
            _hud = null;
            _showing = false;
            _hiddenAt = -1f;
        }

        private static bool IsPlanetIntroPlaying(HUDManager hud)
        {
            Animator animator = hud.planetIntroAnimator;
            if (animator == null || !animator.isActiveAndEnabled) return false;
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            // normalizedTime below 1 limits this to the first pass through the state; a state that
            // has finished or looped past 1 no longer counts.
            return (state.shortNameHash == IntroState || state.shortNameHash == IntroReplayState) && state.normalizedTime < 1f;
        }

        private static string TextOf(object owner, string member)
        {
            // Reads the named member, then that object's text member; a missing member or a value
            // that is not a string gives an empty string.
            object field = Member(owner, member);
            return field == null ? string.Empty : (Member(field, "text") as string) ?? string.Empty;
        }

        // The root canvas of the playerScreenTexture, falling back to the parent of the HUD container.
        private static Transform ResolveCanvasRoot(HUDManager hud)
        {
            // Follows playerScreenTexture.canvas.rootCanvas by reflection; a null at any step
            // falls through to the HUDContainer branch.
            object screenTexture = Member(hud, "playerScreenTexture");
            object canvas = screenTexture == null ? null : Member(screenTexture, "canvas");
            Component rootCanvas = canvas == null ? null : Member(canvas, "rootCanvas") as Component;
            if (rootCanvas != null) return rootCanvas.transform;
            if (hud.HUDContainer != null)
            {
                Transform parent = hud.HUDContainer.transform.parent;
                // Uses the container's parent, or the container itself when it has no parent.
                return parent != null ? parent : hud.HUDContainer.transform;
            }
            return null;
        }

        // The canvas rect height, or the screen height when the parent has no usable rect.
        private static float ResolveCanvasHeight(Transform parent)
        {
            RectTransform rect = parent as RectTransform;
            // A rect that has not been laid out reports a height of 0, so anything at or below 1
            // falls back to the screen height.
            if (rect != null && rect.rect.height > 1f) return rect.rect.height;
            return Screen.height;
        }

        /// <summary>
        /// Tries three sources in turn: a child named CinematicGraphics under PlayerInfo's canvas
        /// group, the shared ancestor of the three planet texts, and finally the intro animator's
        /// transform.
        /// </summary>
        private static Transform FindStockCard(HUDManager hud)
        {
            object playerInfo = Member(hud, "PlayerInfo");
            Component canvasGroup = playerInfo == null ? null : Member(playerInfo, "canvasGroup") as Component;
            if (canvasGroup != null)
            {
                Transform graphics = FindDescendant(canvasGroup.transform, "CinematicGraphics");
                if (graphics != null) return graphics;
            }
            // Fall back to the common parent of the three planet texts.
            Transform header = TransformOf(hud, "planetInfoHeaderText");
            Transform summary = TransformOf(hud, "planetInfoSummaryText");
            Transform risk = TransformOf(hud, "planetRiskLevelText");
            Transform ancestor = CommonAncestor(header, summary, risk);
            if (ancestor != null && hud.HUDContainer != null)
            {
                Transform container = hud.HUDContainer.transform;
                // An ancestor that is the HUD container, or that contains it, is rejected, since
                // hiding it would hide the whole HUD.
                if (ancestor == container || container.IsChildOf(ancestor)) ancestor = null;
            }
            if (ancestor != null) return ancestor;
            Component animator = Member(hud, "planetIntroAnimator") as Component;
            // The animator's transform is accepted only when it is not the HUD container itself.
            if (animator != null && (hud.HUDContainer == null || animator.transform != hud.HUDContainer.transform)) return animator.transform;
            return null;
        }

        private static Transform TransformOf(object owner, string member)
        {
            Component component = Member(owner, member) as Component;
            return component == null ? null : component.transform;
        }

        // Depth-first in child order; the first match wins.
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (string.Equals(child.name, name, StringComparison.Ordinal)) return child;
                Transform deep = FindDescendant(child, name);
                if (deep != null) return deep;
            }
            return null;
        }

        /// <summary>
        /// Collects a and every parent of a, then takes the first of b's chain found in that set,
        /// which is the lowest common ancestor of a and b. That node is returned only if it also
        /// lies on c's chain. When c sits outside that node's subtree the result is null, even if a
        /// higher shared ancestor exists.
        /// </summary>
        private static Transform CommonAncestor(Transform a, Transform b, Transform c)
        {
            if (a == null || b == null || c == null) return null;
            HashSet<Transform> ancestors = new HashSet<Transform>();
            for (Transform t = a; t != null; t = t.parent) ancestors.Add(t);
            Transform ab = null;
            for (Transform t = b; t != null; t = t.parent)
            {
                if (ancestors.Contains(t)) { ab = t; break; }
            }
            if (ab == null) return null;
            for (Transform t = c; t != null; t = t.parent)
            {
                if (ReferenceEquals(t, ab)) return ab;
            }
            return null;
        }

        /// <summary>
        /// Walks the runtime type and then each base type, trying a field before a property at each
        /// level, public or not. The first match found is read; a missing member or a read that
        /// throws gives null.
        /// </summary>
        private static object Member(object owner, string name)
        {
            if (owner == null) return null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, flags);
                if (field != null)
                {
                    try { return field.GetValue(owner); } catch { return null; }
                }
                PropertyInfo property = type.GetProperty(name, flags);
                if (property != null)
                {
                    try { return property.GetValue(owner, null); } catch { return null; }
                }
            }
            return null;
        }
    }

    // Reflection wrapper around Y4NGZUI's planet card instance.
    internal sealed class PlanetCardBinding
    {
        private readonly object _card;
        private readonly MethodInfo _setHeader;
        private readonly MethodInfo _setSummary;
        private readonly MethodInfo _setRisk;
        private readonly MethodInfo _play;
        private readonly MethodInfo _setLayerAlpha;
        private readonly MethodInfo _dispose;
        private readonly Type _cueType;

        /// <summary>
        /// Each method is looked up by name among public instance methods; any that is missing
        /// stays null and makes IsUsable false, except Dispose, which is optional.
        /// </summary>
        internal PlanetCardBinding(object card, Type cardType)
        {
            _card = card;
            _setHeader = cardType.GetMethod("SetHeader", BindingFlags.Instance | BindingFlags.Public);
            _setSummary = cardType.GetMethod("SetSummary", BindingFlags.Instance | BindingFlags.Public);
            _setRisk = cardType.GetMethod("SetRisk", BindingFlags.Instance | BindingFlags.Public);
            _play = cardType.GetMethod("Play", BindingFlags.Instance | BindingFlags.Public);
            _setLayerAlpha = cardType.GetMethod("SetLayerAlpha", BindingFlags.Instance | BindingFlags.Public);
            _dispose = cardType.GetMethod("Dispose", BindingFlags.Instance | BindingFlags.Public);
            // The cue enum type is taken from Play's first parameter, and Play converts its int
            // through Enum.ToObject; this overlay sends 0 at the start and 1 at the end.
            _cueType = _play != null ? _play.GetParameters()[0].ParameterType : null;
        }

        internal bool IsUsable
        {
            // Dispose is left out of this check, because the Dispose wrapper skips a null method.
            get { return _card != null && _setHeader != null && _setSummary != null && _setRisk != null && _play != null && _setLayerAlpha != null && _cueType != null; }
        }

        /// <summary>
        /// These wrappers let any exception from the invoked method propagate; LateUpdate catches
        /// those exceptions and passes them to WarnRuntime.
        /// </summary>
        internal void SetHeader(string label, string name) { _setHeader.Invoke(_card, new object[] { label, name }); }
        internal void SetSummary(string text) { _setSummary.Invoke(_card, new object[] { text }); }
        internal void SetRisk(string label, string value) { _setRisk.Invoke(_card, new object[] { label, value }); }
        internal void Play(int cue) { _play.Invoke(_card, new object[] { Enum.ToObject(_cueType, cue) }); }
        internal void SetLayerAlpha(float alpha) { _setLayerAlpha.Invoke(_card, new object[] { alpha }); }
        internal void Dispose()
        {
            // Never throws; a failure is logged and the binding is left as it is.
            try { _dispose?.Invoke(_card, null); }
            catch (Exception ex) { Plugin.Log.LogWarning("[ImmersivePlanetIntro] Releasing the planet card failed: " + ex.Message); }
        }
    }

    // Finds Y4NGZUI's planet card attachment, its frame's static _plane field and the active HUD
    // theme through reflection. While a card is open, _plane points at this overlay's plane.
    internal static class Y4ngzUiBridge
    {
        private static bool _probeLogged;
        /// <summary>
        /// A deadline in realtimeSinceStartup, which keeps advancing while the game's time scale is
        /// 0.
        /// </summary>
        private static float _nextProbe;
        private static bool _missingLogged;
        private static Type _attachmentType;
        private static Type _attachmentBaseType;
        private static Type _frameType;
        private static Type _themePackagesType;
        private static ConstructorInfo _attachmentCtor;
        private static MethodInfo _open;
        private static FieldInfo _planeField;
        private static PropertyInfo _activeTheme;

        /// <summary>
        /// True only after a probe has found all five members.
        /// </summary>
        internal static bool Available
        {
            get { return _attachmentType != null && _attachmentCtor != null && _open != null && _planeField != null && _activeTheme != null; }
        }

        /// <summary>
        /// Returns at once after a successful probe. On each failing path _attachmentType is reset
        /// to null, so the next probe, at most once a second unless forced, searches again from the
        /// start.
        /// </summary>
        internal static void Probe(bool force = false)
        {
            if (_attachmentType != null) return;
            float now = Time.realtimeSinceStartup;
            if (!force && now < _nextProbe) return;
            // The deadline is set before the search, so a failed probe also waits a second.
            _nextProbe = now + 1f;
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type;
                    // An assembly that throws while being searched is skipped.
                    try { type = assembly.GetType("Y4NGZUI.Themes.Immersive.VisorFramePlanetCardAttachment", false); }
                    catch { continue; }
                    if (type != null)
                    {
                        _attachmentType = type;
                        // Open is looked up on this base type, and the list passed to it is typed
                        // on the base type as well.
                        _attachmentBaseType = type.BaseType;
                        break;
                    }
                }
                if (_attachmentType == null)
                {
                    LogMissing();
                    return;
                }
                // The frame type and the theme registry may live in different assemblies, so every
                // assembly is checked for each until both are found.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (_frameType == null)
                    {
                        try { _frameType = assembly.GetType("Y4NGZUI.Themes.Immersive.ImmersiveFrame", false); }
                        catch { _frameType = null; }
                    }
                    if (_themePackagesType == null)
                    {
                        try { _themePackagesType = assembly.GetType("Y4NGZCompany.Experience.UITheme.HudThemePackages", false); }
                        catch { _themePackagesType = null; }
                    }
                }
                if (_frameType == null || _themePackagesType == null)
                {
                    _attachmentType = null;
                    LogMissing();
                    return;
                }
                _attachmentCtor = _attachmentType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _open = _attachmentBaseType.GetMethod("Open", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _planeField = _frameType.GetField("_plane", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _activeTheme = _themePackagesType.GetProperty("Active", BindingFlags.Static | BindingFlags.Public);
                if (_attachmentCtor == null || _open == null || _planeField == null || _activeTheme == null)
                {
                    _attachmentType = null;
                    LogMissing();
                    return;
                }
                if (!_probeLogged)
                {
                    _probeLogged = true;
                    Plugin.Log.LogInfo("[ImmersivePlanetIntro] Y4NGZUI's Immersive planet card was found. It will be reused while the base game HUD theme is selected.");
                }
            }
            catch (Exception ex)
            {
                _attachmentType = null;
                Plugin.Log.LogWarning("[ImmersivePlanetIntro] Looking for Y4NGZUI failed: " + ex.Message);
            }
        }

        internal static bool IsVanillaTheme()
        {
            // A null Active theme means the stock HUD is selected; a missing property or a failed
            // read is also treated as the stock HUD.
            if (_activeTheme == null) return true;
            try { return _activeTheme.GetValue(null, null) == null; }
            catch { return true; }
        }

        /// <summary>
        /// Refuses when the mod's static plane already points at another plane. Otherwise it sets
        /// that field to this plane, then constructs and opens the card with the stock card and a
        /// fresh empty list. On a null result the field may still hold the plane, so callers must
        /// call RestorePlane, as Build does.
        /// </summary>
        internal static PlanetCardBinding Open(Transform stockCard, RectTransform plane)
        {
            if (!Available || stockCard == null || plane == null) return null;
            try
            {
                object existingPlane = _planeField.GetValue(null);
                // A field that already holds this same plane counts as this overlay's own.
                if (existingPlane != null && !ReferenceEquals(existingPlane, plane))
                {
                    Plugin.Log.LogWarning("[ImmersivePlanetIntro] Y4NGZUI already owns an Immersive frame plane; leaving the stock planet card alone for this landing.");
                    return null;
                }
                _planeField.SetValue(null, plane);
                object card = _attachmentCtor.Invoke(null);
                object cards = Activator.CreateInstance(typeof(List<>).MakeGenericType(_attachmentBaseType));
                _open.Invoke(null, new object[] { card, stockCard, cards });
                PlanetCardBinding binding = new PlanetCardBinding(card, _attachmentType);
                if (!binding.IsUsable)
                {
                    binding.Dispose();
                    Plugin.Log.LogWarning("[ImmersivePlanetIntro] Y4NGZUI's planet card is missing a member this addon drives; leaving the stock planet card alone.");
                    return null;
                }
                return binding;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[ImmersivePlanetIntro] Could not build the Immersive planet card: " + ex);
                return null;
            }
        }

        internal static void RestorePlane(RectTransform plane)
        {
            // Clears the field only while it still holds this plane, so a plane the mod set for
            // itself is left alone.
            if (_planeField == null || plane == null) return;
            try { if (ReferenceEquals(_planeField.GetValue(null), plane)) _planeField.SetValue(null, null); }
            catch { }
        }

        private static void LogMissing()
        {
            // Logged at most once per session, however many probes fail.
            if (_missingLogged) return;
            _missingLogged = true;
            Plugin.Log.LogInfo("[ImmersivePlanetIntro] Y4NGZUI (com.y4ngz.ui) is not loaded or its Immersive theme is missing. The addon idles until it is.");
        }
    }
}
