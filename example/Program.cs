// The host's part, through the stand-ins: loads the UI mod as BepInEx does (unless started with
// --without-ui-mod), builds a base game HUD, adds the plugin, plays the planet intro and steps
// frames, printing the plugin's log and, at each change, what a player would see.
// Arguments: [--without-ui-mod] [header] [summary] [risk]
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        string[] texts = args.Where(a => a != "--without-ui-mod").ToArray();
        // BepInEx loads a soft dependency before the plugin that names it.
        if (texts.Length == args.Length) Assembly.Load("Y4NGZUI");

        HUDManager hud = BuildHud();
        Transform canvas = hud.playerScreenTexture.canvas.transform;
        Transform stockCard = hud.PlayerInfo.canvasGroup.transform.GetChild(0);
        AddPlugin();

        hud.planetInfoHeaderText.text = texts.Length > 0 ? texts[0] : "Orbiting: Alpha";
        hud.planetInfoSummaryText.text = texts.Length > 1 ? texts[1] : "Weather: Clear";
        hud.planetRiskLevelText.text = texts.Length > 2 ? texts[2] : "C";
        string seen = null;
        hud.planetIntroAnimator.Play("PlanetIntro", 0, 0f);
        for (int frame = 0; frame < 180; frame++)
        {
            // The intro ends after two seconds; the animator reaches the end of its pass.
            if (frame == 120) hud.planetIntroAnimator.Play("PlanetIntro", 0, 1f);
            PlayerLoop.RunFrame(1f / 60f);
            string view = View(canvas, stockCard);
            if (view != seen) Console.WriteLine("t=" + Time.time.ToString("0.000") + "s " + view);
            seen = view;
        }
        PlayerLoop.Quit();
    }

    // A base game HUD: a 1920 by 1080 root canvas holding the HUD container, PlayerInfo's canvas
    // group with the stock card CinematicGraphics and its three planet texts, the player screen
    // and the planet intro animator.
    internal static HUDManager BuildHud()
    {
        GameObject canvas = new GameObject("HUDCanvas", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        HUDManager hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.HUDContainer = Child("HUDContainer", canvas.transform);
        GameObject playerInfo = Child("PlayerInfo", hud.HUDContainer.transform, typeof(CanvasGroup));
        hud.PlayerInfo = new HUDElement { canvasGroup = playerInfo.GetComponent<CanvasGroup>() };
        Transform stockCard = Child("CinematicGraphics", playerInfo.transform).transform;
        hud.planetInfoHeaderText = Child("HeaderText", stockCard, typeof(TextLabel)).GetComponent<TextLabel>();
        hud.planetInfoSummaryText = Child("SummaryText", stockCard, typeof(TextLabel)).GetComponent<TextLabel>();
        hud.planetRiskLevelText = Child("RiskText", stockCard, typeof(TextLabel)).GetComponent<TextLabel>();
        hud.playerScreenTexture = Child("PlayerScreen", hud.HUDContainer.transform, typeof(ScreenImage)).GetComponent<ScreenImage>();
        hud.planetIntroAnimator = Child("PlanetIntro", hud.HUDContainer.transform, typeof(Animator)).GetComponent<Animator>();
        return hud;
    }

    // BepInEx adds each plugin class of a plugin assembly to its manager object.
    internal static BaseUnityPlugin AddPlugin()
    {
        Type plugin = Assembly.Load("ImmersivePlanetIntro").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(plugin);
    }

    private static GameObject Child(string name, Transform parent, params Type[] components)
    {
        GameObject child = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        child.transform.SetParent(parent, false);
        return child;
    }

    internal static string View(Transform canvas, Transform stockCard)
    {
        // A player sees the product of the CanvasGroup alphas at and above the stock card.
        float alpha = 1f;
        for (Transform t = stockCard; t != null; t = t.parent)
        {
            CanvasGroup group = (CanvasGroup)t.GetComponent(typeof(CanvasGroup));
            if (group != null) alpha *= group.alpha;
        }
        string view = "stock card alpha " + alpha;
        Transform overlay = Enumerable.Range(0, canvas.childCount).Select(canvas.GetChild).FirstOrDefault(t => t.name == "ImmersivePlanetIntro_Overlay");
        if (overlay == null) return view + "; no overlay";
        Transform plane = overlay.GetChild(0);
        view += "; overlay on the canvas" + (canvas.GetChild(canvas.childCount - 1) == overlay ? " (last)" : "") + ", plane scale " + plane.localScale.x.ToString("0.####");
        if (plane.childCount == 0) return view + "; no card";
        GameObject card = plane.GetChild(0).gameObject;
        int cue = card.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash;
        return view + "\n    card: " + string.Join(", ", Enumerable.Range(0, card.transform.childCount).Select(card.transform.GetChild)
                .Select(t => t.name + " \"" + t.gameObject.GetComponent<TextLabel>().text + "\""))
            + "; cue " + (new[] { "Entry", "Exit" }.FirstOrDefault(c => Animator.StringToHash(c) == cue) ?? "none")
            + "; alpha " + card.GetComponent<CanvasGroup>().alpha;
    }
}
