/*
 * Shows death announcements one at a time as a red banner near the top of the game's HUD. Enqueue
 * buffers text, and Tick, called repeatedly with a display duration and font size, hides an
 * expired banner and then shows the next queued message. The banner is a clone of the game's
 * center message text, made on first use, and it is styled through reflection by property name so
 * it works with whichever text component type that field holds. Failures delay the next attempt
 * instead of throwing to the caller.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using System.Reflection;
using UnityEngine;

namespace ValheimDeathBan
{
    internal sealed class DeathAnnouncementUi : IDisposable
    {
        private readonly ManualLogSource _log;
        private readonly Queue<string> _messages = new Queue<string>();
        private Component _label;
        /// <summary>
        /// Real-time timestamps: _until ends the current banner, and _retryAt blocks new attempts
        /// after a failure.
        /// </summary>
        private float _until, _retryAt;
        private bool _fontWarning;
        internal DeathAnnouncementUi(ManualLogSource log) { _log = log; }
        internal void Enqueue(string text) { if (_messages.Count >= 100) _messages.Dequeue(); _messages.Enqueue(text); }
        internal void Tick(float seconds, float fontSize)
        {
            // While a banner is still inside its display window nothing else happens, so each
            // message stays up for its full duration.
            if (_label != null && Time.realtimeSinceStartup < _until) return;
            if (_label != null) _label.gameObject.SetActive(false);
            if (_messages.Count == 0 || Time.realtimeSinceStartup < _retryAt) return;
            try
            {
                // A missing HUD, field or canvas is retried after one second; an exception is
                // retried after ten.
                if (_label == null && !CreateLabel()) { _retryAt = Time.realtimeSinceStartup + 1f; return; }
                // Example: size 80 gives auto-size limits of 40 to 80 and a banner height of
                // max(180, 240) = 240.
                fontSize = Mathf.Clamp(fontSize, 16f, 120f);
                Set("fontSizeMin", fontSize * .5f); Set("fontSizeMax", fontSize); Set("fontSize", fontSize);
                RectTransform rect = _label.GetComponent<RectTransform>();
                if (rect != null) rect.sizeDelta = new Vector2(0f, Mathf.Max(180f, fontSize * 3f));
                // Peeking before dequeuing keeps the message queued if setting the text throws, so
                // a later retry shows it.
                Set("text", _messages.Peek()); _messages.Dequeue();
                _label.gameObject.SetActive(true);
                Component renderer = _label.GetComponent("CanvasRenderer");
                renderer?.GetType().GetMethod("SetColor", new[] { typeof(Color) })?.Invoke(renderer, new object[] { Color.white });
                // Moving to the last sibling draws the banner above the other elements under the
                // same parent.
                _label.transform.SetAsLastSibling();
                _until = Time.realtimeSinceStartup + seconds;
            }
            catch (Exception ex) { _retryAt = Time.realtimeSinceStartup + 10f; _log.LogWarning("Death banner UI failed: " + ex.GetType().Name); }
        }
        private bool CreateLabel()
        {
            if (MessageHud.instance == null) return false;
            Component source = typeof(MessageHud).GetField("m_messageCenterText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(MessageHud.instance) as Component;
            if (source == null) return false;
            Transform parent = source.transform.parent;
            while (parent != null && parent.GetComponent("Canvas") == null) parent = parent.parent;
            if (parent == null) return false;
            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            clone.name = "ValheimDeathBanAnnouncement";
            _label = clone.GetComponent(source.GetType());
            RectTransform rect = clone.GetComponent<RectTransform>();
            // Anchored to the top edge, spanning 5% to 95% of the width, hanging 60 units down
            // with a 180-unit height.
            rect.anchorMin = new Vector2(.05f, 1f); rect.anchorMax = new Vector2(.95f, 1f);
            rect.pivot = new Vector2(.5f, 1f); rect.sizeDelta = new Vector2(0f, 180f); rect.anchoredPosition = new Vector2(0f, -60f);
            rect.localScale = Vector3.one;
            Set("richText", false); Set("raycastTarget", false); Set("enableAutoSizing", true); Set("fontSizeMin", 30f); Set("fontSizeMax", 60f); Set("fontSize", 60f);
            Set("color", new Color(1f, .12f, .12f, 1f)); Set("alpha", 1f); Set("outlineColor", Color.black); Set("outlineWidth", .18f);
            // Enum.Parse throws if the name is absent from the enum; Tick's catch turns that into
            // a ten-second retry.
            PropertyInfo alignment = _label.GetType().GetProperty("alignment"); if (alignment != null) alignment.SetValue(_label, Enum.Parse(alignment.PropertyType, "Center"), null);
            PropertyInfo font = _label.GetType().GetProperty("font");
            UnityEngine.Object norse = null;
            if (font != null) foreach (UnityEngine.Object candidate in Resources.FindObjectsOfTypeAll(font.PropertyType)) if (candidate.name.Equals("Valheim-Norsebold", StringComparison.OrdinalIgnoreCase)) { norse = candidate; break; }
            if (norse != null) font.SetValue(_label, norse, null);
            PropertyInfo style = _label.GetType().GetProperty("fontStyle"); if (style != null) style.SetValue(_label, Enum.Parse(style.PropertyType, "Bold"), null);
            if (norse == null && !_fontWarning) { _fontWarning = true; _log.LogWarning("Norse font asset not found; death banner uses the game's message font."); }
            clone.SetActive(false);
            return true;
        }
        /// <summary>
        /// Missing or read-only properties are skipped without error, so component types lacking a
        /// setting still work.
        /// </summary>
        private void Set(string property, object value) { PropertyInfo p = _label.GetType().GetProperty(property); if (p != null && p.CanWrite) p.SetValue(_label, value, null); }
        public void Dispose() { _messages.Clear(); if (_label != null) UnityEngine.Object.Destroy(_label.gameObject); _label = null; }
    }
}
