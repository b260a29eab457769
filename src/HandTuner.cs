using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

/// <summary>
/// Hand poses for each truck control (ignition, gun, horn...), kept as offsets
/// along the vehicle's own right, up and forward axes, with wrist angles, grip
/// and hold time.
///
/// There is also an on-screen editor with arrow buttons that move the hand only
/// while a button is held; it is switched off, and the poses come from the
/// built-in table below.
/// </summary>
internal static class HandTuner
{
    // The in-game editor is sealed off rather than deleted, so whoever tunes the
    // poses next can turn it back on and copy the values into the table below.
    private const bool EditorEnabled = false;

    internal sealed class Pose
    {
        public string Name;
        public string Label;
        public bool Left;
        public Vector3 Offset;
        public Vector3 Rot;
        /// <summary>Body pose rather than a hand.</summary>
        public bool Body;
        /// <summary>
        /// DefOffset, DefHold and DefGrip are set only when the pose is created and Load never
        /// touches them, so a reset returns to these constructor values, not to the Baked table.
        /// </summary>
        public Vector3 DefOffset;
        public float Hold = 0.7f; // seconds the hand stays on the control.
        public float Grip;
        public float DefHold;
        public float DefGrip;
    }

    /// <summary>
    /// List order is the index stored in _sel; ByName points at the same objects, so an edit
    /// through either is seen by both.
    /// </summary>
    internal static readonly List<Pose> Poses = new List<Pose>();
    private static readonly Dictionary<string, Pose> ByName = new Dictionary<string, Pose>();

    internal static bool Editing;
    private static int _sel;

    // --- values adopted from a tuning session (the old in-game editor wrote these) ---
    // One line per feature: name = offsetX, offsetY, offsetZ, hold, grip,
    // rotX, rotY, rotZ. To change a value, edit it here and rebuild.
    private static readonly string[] Baked =
    {
        "WheelL = 0, 0.024, -0.093, 0, 0.047, -4, 0, 46",
        "WheelR = -0.028, 0.015, -0.07, 0, 0.313, 0, 0, -51",
        "Gear = 0.018, 0.059, -0.1, 0.8, 0.9, 0, 0, 0",
        "Transfer = 0, 0.002, 0, 0.7, 0.8, 0, 0, 0",
        "Ignition = 0.065, 0.029, 0.167, 0.7, 0.464, 25, -15, 71",
        "Lights = 0.06, -0.002, 0, 0.7, 0.5, 17, -26, 46",
        "ParkBrake = 0.167, -0.085, 0.274, 0.7, 0.204, 0, 0, 0",
        "Wipers = -0.001, 0.19, 0, 0.7, 0.387, 10, -14, 11",
        "Horn = 0, 0, 0, 0, 0.2, 0, 0, 0",
        "Hatch = -0.039, 0.074, 0, 0.6, 0.18, -28, 61, 0",
        "GunL = -0.026, -0.001, -0.105, 0, 0, -25, 0, 4",
        "GunR = 0.033, 0.064, -0.127, 0, 0, 0, 0, 2",
        "3P_WheelL = -0.082, 0.078, -0.096, 0, 0.8, 0, 0, 0",
        "3P_WheelR = 0, 0, 0, 0, 0.85, 0, 0, 0",
        "3P_Gear = 0, 0, 0, 0.85, 0.9, 0, 0, 0",
        "3P_Transfer = 0, 0, 0, 0.7, 0.8, 0, 0, 0",
        "3P_Ignition = 0, 0, 0, 0.7, 0.55, 0, 0, 0",
        "3P_Lights = 0, 0, 0, 0.7, 0.5, 0, 0, 0",
        "3P_ParkBrake = 0, 0, 0, 0.7, 0.9, 0, 0, 0",
        "3P_Wipers = 0, 0, 0, 0.7, 0.45, 0, 0, 0",
        "3P_Horn = 0, 0, 0, 0, 0.2, 0, 0, 0",
        "3P_Hatch = 0, 0, 0, 0.6, 0.9, 0, 0, 0",
        "3P_GunL = 0, -0.055, -0.117, 0, 0.96, 0, 0, -2",
        "3P_GunR = 0, 0, 0, 0, 0.9, 0, 0, 0",
        "3P_SeatBody = 0, -0.341, 0, 0, 0, 0, 0, 0",
        "3P_GunnerBody = 0.021, -0.024, 0, 0, 0, 0, 0, 0",
    };

    /// <summary>
    /// Null whenever the editor is closed, even though Poses is filled.
    /// </summary>
    internal static Pose Current => Editing && Poses.Count > 0 ? Poses[_sel] : null;

    private static void Add(string name, string label, bool left, float grip, float hold = 0.7f)
    {
        var p = new Pose { Name = name, Label = label, Left = left, Grip = grip, Hold = hold, DefGrip = grip, DefHold = hold };
        Poses.Add(p);
        // The indexer overwrites silently, so a duplicate name would leave both entries in Poses
        // while lookups find only the later one.
        ByName[name] = p;
    }

    /// <summary>
    /// Runs once, before the first use of the class; every Add must come before Load.
    /// </summary>
    static HandTuner()
    {
        // The offsets here are moved along the vehicle's own axes (right, up,
        // forward), which is what makes them land on a button no matter how the
        // truck is turned.
        Add("WheelL", "핸들 (왼손)", true, 0.85f, 0);
        Add("WheelR", "핸들 (오른손)", false, 0.85f, 0);
        Add("Gear", "기어 레버 (오른손)", false, 0.9f, 0.85f);
        Add("Transfer", "보조변속기 (오른손)", false, 0.8f);
        Add("Ignition", "시동 스위치 (왼손)", true, 0.55f);
        Add("Lights", "라이트 스위치 (왼손)", true, 0.5f);
        Add("ParkBrake", "주차 브레이크 (왼손)", true, 0.9f);
        Add("Wipers", "와이퍼 (왼손)", true, 0.45f);
        Add("Horn", "경적 (오른손)", false, 0.2f, 0);
        Add("Hatch", "해치 손잡이 (오른손)", false, 0.9f, 0.6f);
        Add("GunL", "기관총 손잡이 (왼손)", true, 0.9f, 0);
        Add("GunR", "기관총 손잡이 (오른손)", false, 0.9f, 0);

        // Third-person set: the same features as seen on another player's body,
        // plus two body poses for the seat and the hatch.
        foreach (var f in new List<Pose>(Poses))
            Add("3P_" + f.Name, "[3인칭] " + f.Label, f.Left, f.DefGrip, f.DefHold);
        // Body poses are added after the copy loop, because copying them would create "3P_3P_"
        // twins.
        AddBody("3P_SeatBody", "[3인칭] 좌석에 앉은 몸", new Vector3(0, -0.34f, 0));
        AddBody("3P_GunnerBody", "[3인칭] 해치에 선 몸", Vector3.zero);

        // Baked lines whose name has not been added yet are skipped, so this must stay last.
        Load();
    }

    private static void AddBody(string name, string label, Vector3 def)
    {
        // Hold 0 keeps Hold(name) on its 0.7 fallback, and the editor hides the hold slider.
        var p = new Pose { Name = name, Label = label, Body = true, Hold = 0, DefHold = 0, Offset = def, DefOffset = def };
        Poses.Add(p);
        ByName[name] = p;
    }

    // Apply reads these, so the mod uses exactly what was tuned.
    internal static Pose Get(string name) => name != null && ByName.TryGetValue(name, out var p) ? p : null;
    internal static Vector3 Offset(string name) => Get(name)?.Offset ?? Vector3.zero;
    /// <summary>
    /// A zero or negative hold means "not set" and gives 0.7; the wheel, horn and gun poses rely on
    /// this.
    /// </summary>
    internal static float Hold(string name) { var p = Get(name); return p != null && p.Hold > 0 ? p.Hold : 0.7f; }
    /// <summary>
    /// The 0.7 fallback applies only to unknown names; a known pose with Grip 0, such as GunL,
    /// returns 0.
    /// </summary>
    internal static float Grip(string name) => Get(name)?.Grip ?? 0.7f;
    internal static Vector3 Rot(string name) => Get(name)?.Rot ?? Vector3.zero;

    private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "GJ_MilitaryTruck.hands.cfg");

    // --- save / load ---

    private static void Load()
    {
        try
        {
            foreach (var raw in Baked)
            {
                var line = raw.Trim();
                // A line may give fewer fields; only the leading ones are applied. For example
                // "Horn = 0, 0, 0" sets only Offset.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                // Unknown names are ignored rather than created.
                var p = Get(line.Substring(0, eq).Trim());
                if (p == null) continue;
                var v = line.Substring(eq + 1).Split(',');
                if (v.Length >= 3) p.Offset = new Vector3(ParseFloat(v[0]), ParseFloat(v[1]), ParseFloat(v[2]));
                if (v.Length >= 4) p.Hold = ParseFloat(v[3]);
                if (v.Length >= 5) p.Grip = ParseFloat(v[4]);
                // With 6 or 7 fields, Rot is left as it was.
                if (v.Length >= 8) p.Rot = new Vector3(ParseFloat(v[5]), ParseFloat(v[6]), ParseFloat(v[7]));
            }
            Plugin.Log.LogInfo("Hand poses: built-in.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Hand poses: " + e.Message); }
    }

    /// <summary>
    /// InvariantCulture makes "0.024" parse the same on comma-decimal systems. A bad number throws,
    /// which ends Load at that line: earlier lines stay applied and later poses keep constructor
    /// values.
    /// </summary>
    private static float ParseFloat(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);

    /// <summary>
    /// "0.###" rounds to three decimals and drops trailing zeros, so 0.1234 is written as "0.123"
    /// and 2 as "2".
    /// </summary>
    private static string FormatFloat(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

    private static void Save(bool quiet = false)
    {
        try
        {
            // Field order must match what Load parses: offset x, y, z, hold, grip, then rot x, y,
            // z.
            var lines = new List<string> { "# GJ_MilitaryTruck hand poses: name = offsetX(right), offsetY(up), offsetZ(forward) [m], hold [s], grip [0..1], wrist pitch, yaw, twist [deg]. Edit in game with F6." };
            foreach (var p in Poses)
                lines.Add($"{p.Name} = {FormatFloat(p.Offset.x)}, {FormatFloat(p.Offset.y)}, {FormatFloat(p.Offset.z)}, {FormatFloat(p.Hold)}, {FormatFloat(p.Grip)}, {FormatFloat(p.Rot.x)}, {FormatFloat(p.Rot.y)}, {FormatFloat(p.Rot.z)}");
            File.WriteAllLines(FilePath, lines);
            if (!quiet) Plugin.Log.LogInfo("Hand poses saved to " + FilePath + ".");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Hand poses not saved: " + e.Message); }
    }

    // --- editing ---

    internal static void Update(PlayerControllerB player)
    {
        // Each update closes the editor if it is open, so it never stays up.
        if (Editing) Close();
    }

    private static PlayerControllerB _player;

    private static void Open(PlayerControllerB p)
    {
        Editing = true;
        _player = p;
        if (p != null) p.disableLookInput = true;
    }

    private static void Close()
    {
        Editing = false;
        if (_player != null) _player.disableLookInput = false;
        // Back to normal, so the rest of the game is playable.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    // --- UI ---

    internal static void OnGUI()
    {
        if (!Editing) return;
        // GUI.skin is only usable inside OnGUI, so the styles are built on the first call here,
        // not in the constructor.
        if (_title == null)
        {
            _title = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
            _title.normal.textColor = Color.white;
            _lbl = new GUIStyle(GUI.skin.label) { fontSize = 15 };
            _lbl.normal.textColor = Color.white;
            _btn = new GUIStyle(GUI.skin.button) { fontSize = 15 };
            _btnSelected = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold };
            _btnSelected.normal.textColor = _btnSelected.hover.textColor = new Color(1, 0.75f, 0.2f);
        }

        var p = Poses[_sel];

        // Scrolls, so on a small screen the bottom buttons are still reachable.
        float h = Mathf.Min(760f, Screen.height - 110f);
        // On a 720-pixel-high screen h is 610, so the box spans y 90 to 700 and leaves 20 pixels
        // below.
        GUILayout.BeginArea(new Rect(20, 90, 490, h), GUI.skin.box);
        _scroll = GUILayout.BeginScrollView(_scroll, false, true);
        GUILayout.Label("손 위치 편집", _title);
        GUILayout.Label("기능을 고르면 그 손이 거기 가 있어요. 화살표 버튼을 누르고 있으면 움직여요.", _lbl);

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("1인칭 (내 손)", _third ? _btn : _btnSelected, GUILayout.Height(30))) { _third = false; SelectFirst(); }
        if (GUILayout.Button("3인칭 (다른 사람 몸)", _third ? _btnSelected : _btn, GUILayout.Height(30))) { _third = true; SelectFirst(); }
        GUILayout.EndHorizontal();
        if (_third)
            GUILayout.Label("3인칭: 차에 탄 다른 플레이어를 보면서 맞추세요. 고른 동작으로 그 사람 손이 가 있어요.", _lbl);

        // Choose which feature to move.
        GUILayout.Space(4);
        GUILayout.Label("왼손", _lbl);
        Row(true);
        GUILayout.Label("오른손", _lbl);
        Row(false);
        if (_third)
        {
            GUILayout.Label("몸 위치 (다른 사람 몸이 뜨거나 천장에 닿으면)", _lbl);
            BodyRow();
        }

        GUILayout.Space(8);
        // Offsets are stored in metres and shown in centimetres, so 0.024 reads "2.4".
        GUILayout.Label($"<b>{p.Label}</b>   좌우 {p.Offset.x * 100:0.0} · 위아래 {p.Offset.y * 100:0.0} · 앞뒤 {p.Offset.z * 100:0.0} cm", RichLbl());

        // Arrow buttons. The offset is measured along the vehicle's own axes
        // (right, up, forward), so the arrows mean "left / right / up / down /
        // nearer / farther" relative to the truck no matter how it is turned.
        // While a button is held the hand moves; letting go stops it.
        var dir = Vector3.zero;
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        if (GUILayout.RepeatButton("▲ 위", _btn, GUILayout.Width(110), GUILayout.Height(34))) dir.y += 1;
        GUILayout.Space(12);
        if (GUILayout.RepeatButton("앞으로 ↗", _btn, GUILayout.Width(110), GUILayout.Height(34))) dir.z += 1;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        if (GUILayout.RepeatButton("◀ 왼쪽", _btn, GUILayout.Width(110), GUILayout.Height(34))) dir.x -= 1;
        if (GUILayout.RepeatButton("오른쪽 ▶", _btn, GUILayout.Width(110), GUILayout.Height(34))) dir.x += 1;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        if (GUILayout.RepeatButton("▼ 아래", _btn, GUILayout.Width(110), GUILayout.Height(34))) dir.y -= 1;
        GUILayout.Space(12);
        if (GUILayout.RepeatButton("뒤로 ↙", _btn, GUILayout.Width(110), GUILayout.Height(34))) dir.z -= 1;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        _fine = GUILayout.Toggle(_fine, " 천천히 움직이기", _lbl);

        // OnGUI runs several times per frame (layout, input, repaint); moving only on Repaint
        // applies the step once per frame. At 60 fps the normal speed of 0.15 m/s moves 2.5 mm per
        // frame, and fine mode moves 0.5 mm.
        if (Event.current.type == EventType.Repaint && dir != Vector3.zero)
            p.Offset += dir * (_fine ? 0.03f : 0.15f) * Time.deltaTime;

        GUILayout.Space(6);
        // Body poses have only an offset, so no wrist, grip or hold controls are shown.
        if (!p.Body)
        {
            GUILayout.Label($"손목 위아래  {p.Rot.x:0}°", _lbl);
            // Angles snap to whole degrees: pitch and yaw within ±90, twist within ±180.
            p.Rot.x = Mathf.Round(GUILayout.HorizontalSlider(p.Rot.x, -90, 90));
            GUILayout.Label($"손목 좌우  {p.Rot.y:0}°", _lbl);
            p.Rot.y = Mathf.Round(GUILayout.HorizontalSlider(p.Rot.y, -90, 90));
            GUILayout.Label($"손 비틀기  {p.Rot.z:0}°", _lbl);
            p.Rot.z = Mathf.Round(GUILayout.HorizontalSlider(p.Rot.z, -180, 180));
            GUILayout.Label($"손가락 쥐기  {p.Grip * 100:0}%", _lbl);
            p.Grip = GUILayout.HorizontalSlider(p.Grip, 0f, 1f);
            // The slider's minimum is 0.2, so it is shown only for a nonzero hold; otherwise
            // opening it would turn a 0 hold into 0.2.
            if (p.Hold > 0)
            {
                GUILayout.Label($"손을 대고 있는 시간  {p.Hold:0.0}초", _lbl);
                // Rounds to 0.1 s, so 1.27 becomes 1.3.
                p.Hold = Mathf.Round(GUILayout.HorizontalSlider(p.Hold, 0.2f, 3f) * 10) / 10f;
            }
        }

        GUILayout.Space(8);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("이 기능 초기화", _btn, GUILayout.Height(32)))
        {
            // Rotation has no stored default and always resets to zero.
            p.Offset = p.DefOffset;
            p.Rot = Vector3.zero;
            p.Hold = p.DefHold;
            p.Grip = p.DefGrip;
        }
        if (GUILayout.Button("저장하고 닫기 (F6)", _btn, GUILayout.Height(32))) Close();
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    private static GUIStyle _title, _btn, _btnSelected, _lbl, _rich;
    private static Vector2 _scroll;
    private static bool _fine;
    private static bool _third;

    private static float _nextAutoSave;
    private static Vector3 _hold;

    private static GUIStyle RichLbl() => _rich ?? (_rich = new GUIStyle(_lbl) { richText = true });

    /// <summary>
    /// The "3P_" prefix alone decides which set a pose belongs to.
    /// </summary>
    private static bool InSet(Pose p) => p.Name.StartsWith("3P_") == _third;

    private static void SelectFirst()
    {
        // If no pose matches the set, _sel keeps its previous value.
        for (int i = 0; i < Poses.Count; i++)
            if (InSet(Poses[i])) { _sel = i; return; }
    }

    private static void BodyRow()
    {
        GUILayout.BeginHorizontal();
        for (int i = 0; i < Poses.Count; i++)
        {
            // No InSet check is needed, since every body pose is in the third-person set.
            if (!Poses[i].Body) continue;
            // Strip the "[3인칭] " marker, same as the hand rows.
            if (GUILayout.Button(Poses[i].Label.Replace("[3인칭] ", ""), i == _sel ? _btnSelected : _btn, GUILayout.Height(30))) _sel = i;
        }
        GUILayout.EndHorizontal();
    }

    private static void Row(bool left)
    {
        GUILayout.BeginHorizontal();
        int n = 0;
        for (int i = 0; i < Poses.Count; i++)
        {
            if (Poses[i].Body) continue;
            if (Poses[i].Left != left) continue;
            if (!InSet(Poses[i])) continue;
            if (GUILayout.Button(Poses[i].Label.Replace(left ? " (왼손)" : " (오른손)", "").Replace("[3인칭] ", ""), i == _sel ? _btnSelected : _btn, GUILayout.Height(30))) _sel = i;
            // Starts a new row after every third button.
            if (++n % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
        }
        GUILayout.EndHorizontal();
    }
}
