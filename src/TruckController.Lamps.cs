using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

internal partial class TruckController
{
    private static Material Unlit(Color c)
    {
        // Returns null when the HDRP/Unlit shader is not found, and BuildLampLenses stops on a
        // null head-on material.
        var sh = Shader.Find("HDRP/Unlit");
        if (sh == null) return null;
        var m = new Material(sh);
        m.SetColor("_UnlitColor", c);
        m.color = c;
        HdMat.Opaque(m);
        return m;
    }

    // A thin lens in the housing opening, facing away from the bodywork, flush with it.
    private Renderer Lens(Vector3 m, bool front, Material mat)
    {
        // The collider goes with DestroyImmediate, so it is already gone when this returns.
        var q = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        var col = q.GetComponent<Collider>();
        if (col != null) Object.DestroyImmediate(col);
        q.name = front ? "HeadLens" : "TailLens";
        q.transform.SetParent(_modelRoot, false);
        q.transform.localPosition = SwapYZ(m);
        // A cylinder's axis is Y; the 90-degree X turn lays the flat face along Z.
        q.transform.localRotation = Quaternion.Euler(90f, 0, 0);
        q.transform.localScale = front ? new Vector3(0.17f, 0.012f, 0.17f) : new Vector3(0.11f, 0.012f, 0.11f);
        var mr = q.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.allowOcclusionWhenDynamic = false;
        return mr;
    }

    // The lamp housing, built entirely from primitives, with the lens in it. Position arrives
    // already converted and the assembly faces AWAY from the bodywork.
    private Renderer LampAssembly(Vector3 m, bool front)
    {
        var root = new GameObject(front ? "HeadLamp" : "TailLamp").transform;
        Transform Part(PrimitiveType t, string n, Vector3 pos, Vector3 scale, Material mat)
        {
            var p = GameObject.CreatePrimitive(t);
            var col = p.GetComponent<Collider>();
            if (col != null) Object.DestroyImmediate(col);
            p.name = n;
            p.transform.SetParent(root, false);
            p.transform.localPosition = pos;
            p.transform.localScale = scale;
            // Cylinders turn their face along local Z, which the root's LookRotation points away
            // from the bodywork.
            if (t == PrimitiveType.Cylinder) p.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            var mr = p.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.allowOcclusionWhenDynamic = false;
            return p.transform;
        }
        root.SetParent(_modelRoot, false);
        root.localPosition = SwapYZ(m);
        // Head lamps face +Z and tail lamps face -Z.
        root.localRotation = Quaternion.LookRotation(front ? Vector3.forward : Vector3.back, Vector3.up);
        // Only head lamps are shrunk, to 0.56. Tail lamps keep the part sizes as given.
        if (front) root.localScale = Vector3.one * 0.56f;

        // Materials shared by every part of the lamp.
        var body = MakeMat(new Color(0.05f, 0.05f, 0.05f));
        var trim = MakeMat(new Color(0.62f, 0.63f, 0.6f));
        var grey = MakeMat(new Color(0.4f, 0.4f, 0.38f));
        foreach (var mat in new[] { body, trim, grey })
            if (mat != null)
            {
                // The body gets 0.2 smoothness and no metal; trim and screws get 0.75
                // smoothness and 0.9 metallic.
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", mat == body ? 0.2f : 0.75f);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", mat == body ? 0f : 0.9f);
                HdMat.Opaque(mat);
            }

        // Parts stack outward along Z (bezel 0.012, trim 0.028, lens 0.035, dome 0.04), so each
        // sits in front of the one before.
        Part(PrimitiveType.Cylinder, "Bezel", new Vector3(0, 0, 0.012f), new Vector3(0.19f, 0.014f, 0.19f), body);
        Part(PrimitiveType.Cylinder, "Trim", new Vector3(0, 0, 0.028f), new Vector3(0.158f, 0.006f, 0.158f), trim);
        // The lens starts in its unpowered state.
        var offMat = front ? _headOff : _tailOff;
        var lens = Part(PrimitiveType.Cylinder, "Lens", new Vector3(0, 0, 0.035f), new Vector3(0.138f, 0.008f, 0.138f), offMat);
        var dome = Part(PrimitiveType.Sphere, "LensDome", new Vector3(0, 0, 0.04f), new Vector3(0.128f, 0.128f, 0.035f), offMat);
        // Four screws in the bezel.
        for (int i = 0; i < 4; i++)
        {
            // Screws sit at 45, 135, 225 and 315 degrees on radius 0.084; the first is at about
            // (0.059, 0.059).
            float a = (45f + 90f * i) * Mathf.Deg2Rad;
            Part(PrimitiveType.Sphere, "Screw", new Vector3(Mathf.Cos(a) * 0.084f, Mathf.Sin(a) * 0.084f, 0.024f),
                Vector3.one * 0.012f, grey);
        }

        (front ? _headLensR : _tailLensR).Add(lens.GetComponent<Renderer>());
        // The flat lens is listed here and the dome is listed by the caller, so each lamp adds two
        // renderers and the logged counts are twice the lamp count.
        return dome.GetComponent<Renderer>();
    }

    // The lens assemblies plus lights: red lamps are light sources of their own, and the cabin
    // gets its own lights, both copied from the game's headlight.
    private void BuildLampLenses()
    {
        // The flag is set first, so a build that stops early is not retried every frame by
        // UpdateLamps.
        _lampsBuilt = true;
        _headOn = Unlit(new Color(1f, 0.97f, 0.85f) * 3f);
        _headOff = Unlit(new Color(0.55f, 0.55f, 0.5f));
        _tailOn = Unlit(new Color(1f, 0.05f, 0.03f) * 3f);
        _tailOff = Unlit(new Color(0.28f, 0.03f, 0.02f));
        if (_headOn == null) return;
        foreach (var m in HeadLens) _headLensR.Add(LampAssembly(m, true));
        foreach (var m in TailLens) _tailLensR.Add(LampAssembly(m, false));

        if (_headLights != null && _headLights.Length > 0 && _headLights[0] != null)
        {
            foreach (var m in TailLens)
            {
                var go = Instantiate(_headLights[0].gameObject, _modelRoot, false); // NOT worldPositionStays: that kept world coordinates
                go.name = "TailLight";
                // Each red light sits 0.06 below its lens before SwapYZ converts the position.
                go.transform.localPosition = SwapYZ(m - new Vector3(0, 0.06f, 0));
                // Pointed BACK, not UP: a spot aimed at the sky hits nothing.
                go.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                var lt = go.GetComponent<Light>();
                if (lt == null) { Destroy(go); continue; }
                lt.color = new Color(1f, 0.08f, 0.05f);
                // 6% of the first headlight's stored intensity, or of the clone's own intensity
                // when none is stored.
                lt.intensity = _headIntensity != null && _headIntensity.Length > 0 ? _headIntensity[0] * 0.06f : lt.intensity * 0.06f;
                lt.range = 7f;
                if (lt.type == LightType.Spot) lt.spotAngle = 120f;
                lt.shadows = LightShadows.None;
                // Starts inactive; UpdateLamps turns it on with the light mode.
                go.SetActive(false);
                _tailLights.Add(lt);
            }
        }

        // Two cabin lights, upper panel and dash. They light with the ENGINE, and the config
        // setting scales them.
        if (_headLights != null && _headLights.Length > 0 && _headLights[0] != null
            && Plugin.CabinLight.Value > 0f)
        {
            var cabin = new[]
            {
                (new Vector3(0, 0.05f, 1.42f), 3.2f),     // the upper panel
                (new Vector3(0, -1.55f, 1.3f), 2.6f),     // the dashboard
            };
            foreach (var (m, range) in cabin)
            {
                var go = Instantiate(_headLights[0].gameObject, _modelRoot, false);
                go.name = "CabinLight";
                go.transform.localPosition = SwapYZ(m);
                go.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                var lt = go.GetComponent<Light>();
                if (lt == null) { Destroy(go); continue; }
                lt.color = new Color(1f, 0.93f, 0.8f);
                lt.intensity = (_headIntensity != null && _headIntensity.Length > 0 ? _headIntensity[0] : lt.intensity)
                    * 0.035f * Plugin.CabinLight.Value;
                // For example, the upper panel gets 3.2 × 0.6 = 1.92, times S.
                lt.range = range * S * 0.6f;
                if (lt.type == LightType.Spot) lt.spotAngle = 165f;
                lt.shadows = LightShadows.None;
                go.SetActive(false);
                _cabinLights.Add(go);
            }
        }

        if (_headlights != null) _headlights.transform.localPosition = L(0, 2.10f, 0.84f);
        Plugin.Log.LogInfo($"Lamps: {_headLensR.Count} head lenses, {_tailLensR.Count} tail lenses, {_tailLights.Count} red lights.");
    }

    // Cabin lights follow the engine; lenses and red lights follow the light mode, dark when
    // the truck is destroyed. Headlenses stay dark in blackout.
    private void UpdateLamps()
    {
        // Lamps are built lazily on the first update.
        if (!_lampsBuilt) BuildLampLenses();
        bool cabinOn = EngineOn && !Destroyed;
        if (cabinOn != _cabinOn)
        {
            _cabinOn = cabinOn;
            foreach (var go in _cabinLights)
                if (go != null) go.SetActive(cabinOn);
        }

        // A destroyed truck is treated as lights Off.
        var state = Destroyed ? LightMode.Off : Lights;
        // Materials and red lights change only when the state changes, not every frame.
        if (state == _lampState) return;
        _lampState = state;
        bool on = state != LightMode.Off;
        bool blackout = state == LightMode.Blackout;
        foreach (var r in _headLensR)
            if (r != null) r.sharedMaterial = on && !blackout ? _headOn : _headOff;
        foreach (var r in _tailLensR)
            if (r != null) r.sharedMaterial = on ? _tailOn : _tailOff;
        foreach (var lt in _tailLights)
            if (lt != null) lt.gameObject.SetActive(on);
    }
}
