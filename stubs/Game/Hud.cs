// Stand-in for the game's HUD, sound manager and walkie-talkies: the tip lines, hold meter, flash filter and ear ringing are held as values.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public enum ScreenShakeType { Small, Big }
public enum CauseOfDeath { Unknown, Gunshots, Inertia }

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI clockNumber;
    public float flashFilter, holdFillAmount;
    public Image holdInteractionFillAmount;
    public CanvasGroup holdInteractionCanvasGroup;
    void Awake() { Instance = this; }
    /// <summary>
    /// DisplayTip and ShakeCamera have empty bodies here, so no tip box appears and the camera
    /// never shakes, unlike the game's HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "") { }
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        for (int i = 0; i < controlTipLines.Length; i++) if (controlTipLines[i] != null) controlTipLines[i].text = allLines != null && i < allLines.Length ? allLines[i] : "";
    }
    public void ClearControlTips() { foreach (TextMeshProUGUI t in controlTipLines) if (t != null) t.text = ""; }
    public void ShakeCamera(ScreenShakeType shakeType) { }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public float earsRingingTimer;
    public AudioMixerGroup[] playerVoiceMixers = new AudioMixerGroup[0];
    void Awake() { Instance = this; }
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioClip[] startTransmissionSFX = new AudioClip[0], stopTransmissionSFX = new AudioClip[0];
}

public class PlayerVoiceIngameSettings : MonoBehaviour { public bool set2D; }
public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }
public class DeadBodyInfo : MonoBehaviour { }
