using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // Pulls discrete cabin pieces out of the Cruiser prefab so they can become standalone
    // (non-network) props on the truck.
    internal static class CruiserParts
    {
        // Copy a renderer + only its own components, so colliders/triggers/scripts are left behind.
        internal static GameObject CloneVisual(GameObject src, string name, bool keepLights = false)
        {
            if (src == null) return null;
            GameObject holder = new GameObject("GJ_CloneHolder");
            holder.SetActive(false); // no Awake/Start fires while we strip it
            GameObject clone = Object.Instantiate(src, holder.transform, false);
            clone.name = name;

            // Strip the visuals of trigger pieces: interaction triggers, trigger colliders and objects
            // named as triggers. With keepLights, lights and flares are left alone.
            foreach (Component c in clone.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // With keepLights, components are matched by type name, so any type whose name
                // contains "Light" or "Flare" is kept.
                if (keepLights && (c is Light || c.GetType().Name.Contains("Light") || c.GetType().Name.Contains("Flare"))) continue;
                bool isTrigger = c is InteractTrigger ||
                                 (c is Collider col && col.isTrigger) ||
                                 c.gameObject.name.ToLowerInvariant().Contains("trigger");
                if (isTrigger)
                {
                    // Only the trigger object's own renderer and mesh filter go here. The trigger
                    // component itself is removed in the passes below.
                    foreach (Renderer r in c.GetComponents<Renderer>()) Object.DestroyImmediate(r);
                    foreach (MeshFilter mf in c.GetComponents<MeshFilter>()) Object.DestroyImmediate(mf);
                }
            }
            // Drop renderers that are switched off.
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                if (!r.enabled) Object.DestroyImmediate(r);
            // Strip every other component that isn't a transform, mesh or animator, over a few passes.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (Component c in clone.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    // A Transform can never be removed. Meshes and animators are the visual part
                    // being kept.
                    if (c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer || c is Animator)
                        continue;

                    if (keepLights && (c is Light || c.GetType().Name.Contains("Light") || c.GetType().Name.Contains("Flare")))
                        continue;

                    Object.DestroyImmediate(c);
                }
            }

            // The clone is returned inactive. The caller decides when it appears. It is made
            // inactive before it leaves the inactive holder, so its kept scripts don't wake.
            clone.SetActive(false);
            // The clone is detached with its world pose kept before the holder is destroyed, so it
            // does not go down with the holder.
            clone.transform.SetParent(null, true);
            Object.Destroy(holder);
            return clone;
        }

        // World bounds from all renderers (used to compute an offset-area hitbox).
        internal static Bounds RenderBounds(GameObject go)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            // With no renderers, a 0.15 cube at the object's position is returned.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.15f);
            // Starting from the first renderer rather than an empty Bounds keeps the world origin
            // out of the result.
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }
    }
}
