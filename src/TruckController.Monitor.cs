/*
 * Shows the ship's map targets on a radar screen in the truck. RadarTargets reads the map screen's
 * target list by reflection, and _monTarget picks an entry from it. BuildMonitor builds the screen
 * quad, a dark off material and an on material that shows a 384×384 render texture.
 * MakeMonitorCamera clones the map camera to render into that texture, so BuildMonitor has to run
 * first for _monRT to exist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

internal partial class TruckController
{
    /// <summary>
    /// Null if the ship, its map screen or the reflected field is missing, or if the value is not a
    /// List&lt;TransformAndName&gt;.
    /// </summary>
    private static List<TransformAndName> RadarTargets =>
        StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null && FRadarTargets != null
            ? FRadarTargets.GetValue(StartOfRound.Instance.mapScreen) as List<TransformAndName> : null;
    internal string MonitorTargetName
    {
        get
        {
            var list = RadarTargets;
            if (list == null || list.Count == 0) return "-";
            // Clamping keeps a stale index readable after the list shrinks: it shows the last
            // entry instead of throwing.
            int i = Mathf.Clamp(_monTarget, 0, list.Count - 1);
            return list[i] != null && !string.IsNullOrEmpty(list[i].name) ? list[i].name : "-";
        }
    }

    private void NextMonitorTarget()
    {
        var list = RadarTargets;
        int n = list != null ? list.Count : 0;
        if (n == 0) return;
        // Advancing wraps around, and the modulo also pulls a stale index back into range. With 3
        // targets, index 2 goes to 0, and a stored 5 also goes to 0.
        SetMonitorTarget((_monTarget + 1) % n, true);
    }

    internal void SetMonitorTarget(int index, bool send)
    {
        // Negative indexes become 0, but the upper end is left unbounded here; the getter clamps
        // it on read. With send false the index changes without a network message.
        _monTarget = Mathf.Max(0, index);
        if (send) TruckNet.SendMonitor(_monTarget);
        if (_oneShotAudio != null && _tune.Vc != null && _tune.Vc.gearStickAudios != null && _tune.Vc.gearStickAudios.Length > 0)
            _oneShotAudio.PlayOneShot(_tune.Vc.gearStickAudios[0], 0.25f);
    }

    // The screen: a quad plus a render texture the camera shoots into it.
    private void BuildMonitor()
    {
        _monBuilt = true;
        var scr = GameObject.CreatePrimitive(PrimitiveType.Quad);
        scr.name = "RadarScreen";
        Object.Destroy(scr.GetComponent<Collider>());
        scr.transform.SetParent(transform, false);
        scr.transform.localPosition = L(ScreenCenter);
        scr.transform.localRotation = Quaternion.identity;
        scr.transform.localScale = new Vector3(ScreenW * S, ScreenH * S, 1);
        _monScreen = scr.GetComponent<MeshRenderer>();
        _monScreen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Monitor OFF is a dark material; the RT is created now, the camera comes later.
        // Switching on and off is a material swap only.
        var sh = Shader.Find("HDRP/Unlit");
        _monOff = new Material(sh) { name = "GJ_RadarOff" };
        _monOff.SetColor("_UnlitColor", new Color(0.02f, 0.03f, 0.02f));
        HdMat.Opaque(_monOff);
        // A square 384×384 target with a 24-bit depth buffer.
        _monRT = new RenderTexture(384, 384, 24) { name = "GJ_HMMWV_Radar" };
        _monOn = new Material(sh) { name = "GJ_RadarOn" };
        _monOn.SetColor("_UnlitColor", Color.white);
        _monOn.SetTexture("_UnlitColorMap", _monRT);
        HdMat.Opaque(_monOn);
        _monScreen.sharedMaterial = _monOff;
    }

    // The map camera of the ship, cloned: same targets, same top-down framing.
    private bool MakeMonitorCamera()
    {
        ManualCameraRenderer map = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
        Camera src = null;
        if (map != null)
        {
            var mt = new HarmonyLib.Traverse(map);
            // The camera is looked for in the mapCamera field first and falls back to cam.
            src = mt.Field("mapCamera").GetValue<Camera>() ?? mt.Field("cam").GetValue<Camera>();
        }
        if (src == null) return false;
        var go = Object.Instantiate(src.gameObject);
        go.name = "GJ_HMMWV_RadarCamera";
        // The clone's child objects are removed.
        foreach (Transform child in go.transform) Object.Destroy(child.gameObject);
        // Only the camera and its HDRP data stay on the clone.
        foreach (var b in go.GetComponents<Behaviour>())
            if (!(b is Camera) && b.GetType().Name != "HDAdditionalCameraData") Object.Destroy(b);
        _monCam = go.GetComponent<Camera>();
        _monCam.targetTexture = _monRT;
        // Left disabled, so the clone does not render on its own.
        _monCam.enabled = false;
        go.transform.rotation = src.transform.rotation;
        Plugin.Log.LogInfo($"HMMWV radar camera made from '{src.name}'.");
        return true;
    }
}
