/*
 * Tests Lang.T, which returns its English or Korean argument according to Plugin.Language; with
 * Auto it settles on Korean once the HUD clock shows Hangul. Also tests that Sfx.TopSwitch builds
 * a clip once and returns the cached instance afterwards.
 */
using System.Reflection;
using ELNEVEX.MilitaryTruck;
using TMPro;
using UnityEngine;
using Xunit;

public class LangSfxTests
{
    [Fact]
    public void LanguageSettingPicksTheTextAndAutoSettlesOnKoreanWhenTheHudClockShowsHangul()
    {
        Host.Load();
        TextLanguage before = Plugin.Language.Value;
        var hud = new GameObject("HUD").AddComponent<HUDManager>();
        try
        {
            Plugin.Language.Value = TextLanguage.English;
            Assert.Equal("Open", Lang.T("Open", "열기"));
            Plugin.Language.Value = TextLanguage.Korean;
            Assert.Equal("열기", Lang.T("Open", "열기"));

            Plugin.Language.Value = TextLanguage.Auto;
            hud.clockNumber = hud.gameObject.AddComponent<TextMeshProUGUI>();
            hud.clockNumber.text = "8:00 AM";
            // After 150 frames with an English clock, Auto still gives English.
            FrameLoop.Step(150);
            Assert.Equal("Open", Lang.T("Open", "열기"));
            hud.clockNumber.text = "오전 8:00";
            Assert.True(FrameLoop.StepUntil(() => Lang.Ko, 300));
        }
        finally
        {
            // Puts the private static _auto back to -1 through reflection, so the language settled
            // here does not carry into other tests.
            typeof(Lang).GetField("_auto", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            Plugin.Language.Value = before;
            Object.Destroy(hud.gameObject);
            FrameLoop.Step();
        }
    }

    [Fact]
    public void SoundsAreSynthesisedOnceAndCachedUnderTheirNames()
    {
        AudioClip on = Sfx.TopSwitch(0, true);
        Assert.Equal("GJ_pwr_on", on.name);
        // 0.42 s of mono sound at 44100 Hz is 18522 samples.
        Assert.Equal((1, 44100, (int)(0.42f * 44100)), (on.channels, on.frequency, on.samples));
        var data = new float[on.samples];
        on.GetData(data, 0);
        Assert.Contains(data, s => s != 0f);
        // The clip is not silent, and it ends on an exact zero.
        Assert.Equal(0f, data[data.Length - 1]);
        // A second call with the same arguments returns the same object; a different flag gives a
        // different clip.
        Assert.Same(on, Sfx.TopSwitch(0, true));
        Assert.NotSame(on, Sfx.TopSwitch(0, false));
    }
}
