// Drives the plugin as its host does (see example/Program.cs): the plugin added to a GameObject,
// frames stepped through the engine stand-in, settings changed through the entry that Config.Bind
// shares, the log read from standard output and the scene read through the stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ImmersivePlanetIntro.Tests.DetectionFirst", "ImmersivePlanetIntro.Tests")]

namespace ImmersivePlanetIntro.Tests
{
    // The bridge keeps what it found for the life of the process, so the test that needs the UI
    // mod not loaded yet runs first.
    public sealed class DetectionFirst : ITestCollectionOrderer
    {
        /// <summary>
        /// OrderBy gives the detection collection key 0 and every other collection key 1. Because
        /// the sort is stable, the other collections keep the order they came in.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.EndsWith(nameof(DetectionTests)) ? 0 : 1);
        }
    }

    /// <summary>
    /// Base for every test class. xUnit builds a new instance for each test, so this constructor
    /// and Dispose run around every single test. The constructor captures the console, builds a
    /// fresh HUD and sets the three texts that the expected card strings are built from.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// This is what View() returns when the stock card is fully visible and nothing is drawn
        /// over it.
        /// </summary>
        protected const string NoCard = "stock card alpha 1; no overlay";
        /// <summary>
        /// The real console writer is captured before the constructor redirects output, so Dispose
        /// can restore it.
        /// </summary>
        private readonly TextWriter _stdout = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        protected readonly HUDManager Hud;
        protected readonly Transform Canvas;
        protected readonly Transform StockCard;
        protected BaseUnityPlugin Plugin;

        protected HostTest()
        {
            // The base constructor runs before a derived constructor calls AddPlugin, so the
            // plugin's load message is already captured.
            Console.SetOut(_log);
            Hud = Program.BuildHud();
            Canvas = Hud.playerScreenTexture.canvas.transform;
            // The first child under PlayerInfo's canvas group is the stock card whose CanvasGroup
            // alpha the tests check.
            StockCard = Hud.PlayerInfo.canvasGroup.transform.GetChild(0);
            // The expected card shows this header split at the colon: label "Orbiting:" and name
            // "7-Dune".
            Hud.planetInfoHeaderText.text = "Orbiting: 7-Dune";
            Hud.planetInfoSummaryText.text = "POPULATION: Abandoned";
            Hud.planetRiskLevelText.text = "Risk: B";
        }

        /// <summary>
        /// Both lookups return null while the Y4NGZUI assembly is not loaded. Both members are
        /// static, so they are read and written with a null target.
        /// </summary>
        protected static FieldInfo PlaneField { get { return UiModType("Y4NGZUI.Themes.Immersive.ImmersiveFrame")?.GetField("_plane"); } }
        protected static PropertyInfo Theme { get { return UiModType("Y4NGZCompany.Experience.UITheme.HudThemePackages")?.GetProperty("Active"); } }

        /// <summary>
        /// This counts captured output lines that contain the part. Tests use it to check that a
        /// message appears exactly once over many frames, or not at all.
        /// </summary>
        protected int Lines(string part) { return _log.ToString().Split('\n').Count(line => line.Contains(part)); }
        protected string View() { return Program.View(Canvas, StockCard); }
        /// <summary>
        /// The plugin binds these keys first, so setting Value on the returned entry changes the
        /// plugin's own setting.
        /// </summary>
        protected ConfigEntry<T> Setting<T>(string key, T defaultValue) { return Plugin.Config.Bind("General", key, defaultValue, ""); }
        /// <summary>
        /// This plays on layer 0. A normalizedTime of 1 starts the state at its end, which the exit
        /// test uses to finish the intro at once.
        /// </summary>
        protected void Intro(string state = "PlanetIntro", float normalizedTime = 0f) { Hud.planetIntroAnimator.Play(state, 0, normalizedTime); }

        protected static void Frames(int count)
        {
            // Each frame advances 1/60 s, so 60 frames are one second and 120 frames are two.
            for (int i = 0; i < count; i++) PlayerLoop.RunFrame(1f / 60f);
        }

        private static Type UiModType(string name)
        {
            // Only assemblies already loaded into the domain are searched, matched by simple name.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Y4NGZUI")?.GetType(name);
        }

        public void Dispose()
        {
            // The loop is stopped first. Then the UI mod's static plane and theme are cleared so
            // the next test does not inherit them.
            PlayerLoop.Quit();
            PlaneField?.SetValue(null, null);
            Theme?.SetValue(null, null);
            Console.SetOut(_stdout);
        }
    }

    public sealed class DetectionTests : HostTest
    {
        [Fact]
        public void WithoutTheUiModTheHudIsLeftAloneUntilAProbeFindsIt()
        {
            Plugin = Program.AddPlugin();
            Intro();
            // 150 frames are 2.5 seconds, long enough for repeated checks. Each message must still
            // appear only once.
            Frames(150);
            Assert.Equal(NoCard, View());
            Assert.Null(StockCard.GetComponent(typeof(CanvasGroup)));
            Assert.Equal(1, Lines("Y4NGZUI (com.y4ngz.ui) is not loaded"));
            Assert.Equal(1, Lines("loaded. Y4NGZUI not detected yet"));

            // Once the assembly is loaded, the card appears within 61 frames, just over one
            // second.
            Assembly.Load("Y4NGZUI");
            Frames(61);
            Assert.Equal(1, Lines("Y4NGZUI's Immersive planet card was found"));
            Assert.Contains("cue Entry", View());
        }
    }

    public sealed class PluginTests : HostTest
    {
        public PluginTests()
        {
            // The UI mod is loaded before the plugin is added, so the plugin reports it as
            // detected at load.
            Assembly.Load("Y4NGZUI");
            Plugin = Program.AddPlugin();
        }

        [Fact]
        public void LoadingBindsTheSettingsWithTheirDefaultsAndSaysTheUiModWasDetected()
        {
            // Bind returns the plugin's own entry, so the defaults passed here are not used.
            Assert.True(Setting("Enabled", false).Value);
            Assert.Equal(1f, Setting("Card Scale", 0f).Value);
            Assert.True(Setting("Log Activity", false).Value);
            Assert.Equal(1, Lines("1.0.0 loaded. Y4NGZUI detected."));
        }

        [Theory]
        [InlineData("PlanetIntro")]
        [InlineData("PlanetIntro 0")]
        public void DuringTheIntroTheCardShowsTheHudTextsOverTheHiddenStockCard(string state)
        {
            // Both state names count as the intro.
            Intro(state);
            Frames(30);
            // 1080 / 1440 * 0.93 * Card Scale 1
            Assert.Equal("stock card alpha 0; overlay on the canvas (last), plane scale 0.6975\n    card: HeaderLabel \"Orbiting:\", HeaderName \"7-Dune\", "
                + "Summary \"POPULATION: Abandoned\", RiskLabel \"\", RiskValue \"Risk: B\"; cue Entry; alpha 1", View());
            Assert.Equal(1, Lines("Showing the Immersive planet card"));
            // A text changed mid-intro shows on the card after one more frame.
            Hud.planetRiskLevelText.text = "Risk: A";
            Frames(1);
            Assert.Contains("RiskValue \"Risk: A\"", View());
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AfterTheIntroTheCardPlaysItsExitAndIsReleased(bool stockHasGroup, bool logActivity)
        {
            // When the stock card already has its own group, its alpha of 0.5 is what must come
            // back after release.
            CanvasGroup own = stockHasGroup ? StockCard.gameObject.AddComponent<CanvasGroup>() : null;
            if (stockHasGroup) own.alpha = 0.5f;
            // With Log Activity off, neither the show line nor the release line is written.
            Setting("Log Activity", true).Value = logActivity;
            Intro();
            Frames(1);
            // Jumping to the end of the intro switches the card to its exit cue on the next frame.
            // The stock card stays hidden during the exit.
            Intro("PlanetIntro", 1f);
            Frames(1);
            Assert.Contains("stock card alpha 0; overlay", View());
            Assert.Contains("cue Exit", View());
            // The exit is still playing after 21 frames in total and is over after 23, so the
            // release lands between those frames.
            Frames(20);
            Assert.Contains("cue Exit", View());
            Frames(2);
            Assert.Equal("stock card alpha " + (stockHasGroup ? "0.5" : "1") + "; no overlay", View());
            // The plugin removes a CanvasGroup that it added and keeps one that it found.
            Assert.Same(own, StockCard.GetComponent(typeof(CanvasGroup)));
            // On release the plugin clears the static plane field it had set.
            Assert.Null(PlaneField.GetValue(null));
            Assert.Equal(logActivity ? 1 : 0, Lines("Showing the Immersive planet card"));
            Assert.Equal(logActivity ? 1 : 0, Lines("Released the Immersive planet card"));
        }

        [Theory]
        [InlineData("Enabled turned off")]
        [InlineData("another theme")]
        [InlineData("a new HUD")]
        [InlineData("another theme before the intro")]
        public void TheCardGivesWay(string cause)
        {
            // In this case the card is never shown. The other causes strike one frame after the
            // card appears.
            if (cause == "another theme before the intro") Theme.SetValue(null, "Hairline");
            Intro();
            Frames(1);
            if (cause == "Enabled turned off") Setting("Enabled", true).Value = false;
            if (cause == "another theme") Theme.SetValue(null, "Hairline");
            // A new HUD replaces the one the card was built on, and the old stock card is
            // restored.
            if (cause == "a new HUD") Program.BuildHud();
            Frames(1);
            Assert.Equal(NoCard, View());
            Assert.Null(StockCard.GetComponent(typeof(CanvasGroup)));
        }

        /// <summary>
        /// Each setup makes the build fail. Within 114 frames the warning appears once and nothing
        /// changes on the stock card.
        /// </summary>
        [Theory]
        [InlineData("no canvas", "Could not find the HUD canvas")]
        [InlineData("no stock card", "Could not find the HUD canvas")]
        [InlineData("a plane owned by someone else", "already owns an Immersive frame plane")]
        public void AFailedBuildWarnsOnceLeavesTheStockCardAndWaitsTwoSeconds(string failure, string warning)
        {
            // The originals are kept so they can be put back before the retry.
            ScreenImage screen = Hud.playerScreenTexture;
            GameObject container = Hud.HUDContainer;
            HUDElement playerInfo = Hud.PlayerInfo;
            if (failure == "no canvas")
            {
                Hud.playerScreenTexture = null;
                Hud.HUDContainer = null;
            }
            if (failure == "no stock card")
            {
                // The texts and CinematicGraphics are out of reach, and the animator sits on the HUD container.
                Hud.PlayerInfo = null;
                Hud.planetInfoHeaderText = null;
                // With PlayerInfo and the header gone, the animator's object is the only place the
                // stock card can be looked for.
                Hud.planetIntroAnimator = container.AddComponent<Animator>();
            }
            // When the failure is not the foreign plane, null is written, leaving the field empty.
            RectTransform other = failure == "a plane owned by someone else" ? new GameObject("Plane", typeof(RectTransform)).GetComponent<RectTransform>() : null;
            PlaneField.SetValue(null, other);
            Intro();
            Frames(114);
            Assert.Equal(1, Lines(warning));
            Assert.Equal(NoCard, View());
            Assert.Null(StockCard.GetComponent(typeof(CanvasGroup)));

            Hud.playerScreenTexture = screen;
            Hud.HUDContainer = container;
            Hud.PlayerInfo = playerInfo;
            // The plugin left the foreign plane in place and did not overwrite it.
            Assert.Same(other, PlaneField.GetValue(null));
            PlaneField.SetValue(null, null);
            // After 120 frames in total (two seconds) there is still no card. By 122 frames the
            // retry has built it.
            Frames(6);
            Assert.Equal(NoCard, View());
            Frames(2);
            Assert.Contains("cue Entry", View());
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void TheStockCardIsCinematicGraphicsThenTheTextsCommonAncestorThenTheAnimator(int layout)
        {
            // The texts move out of CinematicGraphics: under a Texts object, or (layout 2) straight
            // under the HUD container, which is never hidden.
            Transform texts = new GameObject("Texts", typeof(RectTransform)).transform;
            texts.SetParent(Hud.PlayerInfo.canvasGroup.transform, false);
            // In layouts 0 and 1 the three texts sit under Texts, a sibling of the stock card. In
            // layout 2 they sit under the HUD container.
            foreach (TextLabel text in new[] { Hud.planetInfoHeaderText, Hud.planetInfoSummaryText, Hud.planetRiskLevelText })
            {
                text.transform.SetParent(layout == 2 ? Hud.HUDContainer.transform : texts, false);
            }
            // Renaming the stock card means CinematicGraphics is not found. The texts' common
            // ancestor (Texts) is used instead, or, in layout 2, the animator.
            if (layout > 0) StockCard.name = "Graphics";
            Intro();
            Frames(1);
            // The layout picks which object must end up at alpha 0: 0 the stock card, 1 Texts, 2
            // the animator's object.
            Transform hidden = new[] { StockCard, texts, Hud.planetIntroAnimator.transform }[layout];
            Assert.Equal(0f, ((CanvasGroup)hidden.GetComponent(typeof(CanvasGroup))).alpha);
        }

        [Fact]
        public void CardScaleHasAFloorAHeaderWithoutAColonIsAllNameAndAFlatCanvasFallsBackToTheScreen()
        {
            // 0.1 is raised to the 0.25 floor.
            Setting("Card Scale", 1f).Value = 0.1f;
            // A header without a colon is trimmed and taken entirely as the name, leaving the
            // label empty.
            Hud.planetInfoHeaderText.text = " Alpha ";
            ((RectTransform)Canvas).sizeDelta = new Vector2(1920f, 1f);
            Intro();
            Frames(1);
            // Screen.height 1080 / 1440 * 0.93 * 0.25
            Assert.Contains("plane scale 0.1744", View());
            Assert.Contains("HeaderLabel \"\", HeaderName \"Alpha\"", View());
        }
    }
}
