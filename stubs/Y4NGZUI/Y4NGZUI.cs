// Stand-in for the Y4NGZUI UI mod: the selected HUD theme, the Immersive frame's plane and the
// visor planet card, with only the members that the plugin reaches through reflection. The card is
// an object on the plane whose text children, Animator and CanvasGroup show what it was told.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Y4NGZCompany.Experience.UITheme
{
    public static class HudThemePackages
    {
        // The selected HUD theme; null while the base game HUD is selected.
        public static string Active { get; set; }
    }
}

namespace Y4NGZUI.Themes.Immersive
{
    public static class ImmersiveFrame
    {
        // The plane that Immersive cards are drawn on.
        public static RectTransform _plane;
    }

    public enum PlanetCardCue
    {
        Entry = 0,
        Exit = 1
    }

    public abstract class VisorFrameAttachment
    {
        protected GameObject Root { get; private set; }

        // Builds the attachment's object on the frame's plane and adds it to the open ones. The
        // anchor is the element it stands for; the stand-in does not place the card by it.
        public static void Open(VisorFrameAttachment attachment, Transform anchor, List<VisorFrameAttachment> open)
        {
            RectTransform plane = ImmersiveFrame._plane;
            if (plane == null) throw new InvalidOperationException("The Immersive frame has no plane.");
            attachment.Root = new GameObject(attachment.GetType().Name, typeof(RectTransform), typeof(CanvasGroup), typeof(Animator));
            attachment.Root.transform.SetParent(plane, false);
            attachment.Build();
            open.Add(attachment);
        }

        protected abstract void Build();
    }

    public sealed class VisorFramePlanetCardAttachment : VisorFrameAttachment
    {
        private readonly Dictionary<string, TextLabel> _texts = new Dictionary<string, TextLabel>();

        protected override void Build()
        {
            foreach (string name in new[] { "HeaderLabel", "HeaderName", "Summary", "RiskLabel", "RiskValue" })
            {
                GameObject text = new GameObject(name, typeof(RectTransform), typeof(TextLabel));
                text.transform.SetParent(Root.transform, false);
                _texts[name] = text.GetComponent<TextLabel>();
            }
        }

        public void SetHeader(string label, string name)
        {
            _texts["HeaderLabel"].text = label;
            _texts["HeaderName"].text = name;
        }

        public void SetSummary(string text) { _texts["Summary"].text = text; }

        public void SetRisk(string label, string value)
        {
            _texts["RiskLabel"].text = label;
            _texts["RiskValue"].text = value;
        }

        // The cue plays as the Animator state of its name.
        public void Play(PlanetCardCue cue) { Root.GetComponent<Animator>().Play(cue.ToString(), 0, 0f); }

        public void SetLayerAlpha(float alpha) { Root.GetComponent<CanvasGroup>().alpha = alpha; }

        public void Dispose() { UnityEngine.Object.Destroy(Root); }
    }
}
