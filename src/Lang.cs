/*
 * Picks English or Korean for the plugin's messages: T returns one of two given strings according
 * to Ko, which follows the configured language or, on auto, a cached detection result. Detection
 * runs lazily inside the Ko getter, so it only moves forward while something asks for text.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // Korean or English message text for the plugin's own on-screen/popup text. On auto it checks
    // every two seconds whether a HUD font or a TMP fallback font can draw Hangul (or the clock shows
    // Hangul), and settles on Korean once one can; until then it uses English.
    internal static class Lang
    {
        /// <summary>
        /// Earliest unscaled time the next Hangul check may run.
        /// </summary>
        private static float _nextCheck;
        private static bool _loggedEn;
        /// <summary>
        /// -1 means undecided and 1 means Korean; once set to 1 it is never reset, so checks stop,
        /// while English results keep checking.
        /// </summary>
        private static int _auto = -1;

        internal static bool Ko
        {
            get
            {
                // A missing config entry behaves like auto.
                var pref = Plugin.Language != null ? Plugin.Language.Value : TextLanguage.Auto;
                if (pref == TextLanguage.Korean) return true;
                if (pref == TextLanguage.English) return false;
                if (_auto < 0 && Time.unscaledTime >= _nextCheck)
                {
                    _nextCheck = Time.unscaledTime + 2f;
                    var hud = HUDManager.Instance;
                    if (hud != null)
                    {
                        var ko = false;
                        try
                        {
                            if (hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null)
                                ko |= HasHangul(hud.controlTipLines[0].font);
                            if (hud.clockNumber != null)
                            {
                                ko |= HasHangul(hud.clockNumber.font);
                                // Hangul already showing on the clock counts as proof even when
                                // the font check fails.
                                if (hud.clockNumber.text != null && Hangul(hud.clockNumber.text)) ko = true;
                            }
                            if (TMP_Settings.fallbackFontAssets != null)
                                foreach (var f in TMP_Settings.fallbackFontAssets) ko |= HasHangul(f);
                        }
                        catch { }
                        if (ko) _auto = 1;
                        // English is logged once, and Korean is logged only once because _auto
                        // becomes 1.
                        if (ko || !_loggedEn)
                        {
                            _loggedEn = true;
                            Plugin.Log.LogInfo("HMMWV text language: " + (ko ? "Korean" : "English") + " (auto).");
                        }
                    }
                }
                return _auto == 1;
            }
        }

        private static bool HasHangul(TMP_FontAsset f)
        {
            // The true argument also searches fallback fonts; an exception counts as no Hangul.
            try { return f != null && f.HasCharacter('가', true); } catch { return false; }
        }

        private static bool Hangul(string s)
        {
            foreach (var c in s)
                if (c >= 0xAC00 && c <= 0xD7A3) return true;
            return false;
        }

        internal static string T(string en, string ko)
        {
            return Ko ? ko : en;
        }
    }
}
