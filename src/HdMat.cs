/*
 * Sets up a Unity material as an HDRP Lit opaque or transparent surface by writing shader
 * properties, keywords and render queue, then runs HDRP's own material validation if reflection
 * finds it. The lookup happens on the first Validate call, and its result, found or not, is cached
 * in static fields for every later call. Each setup method validates last, so validation sees the
 * values already written.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>
    /// HDRP Lit material setup. HDRP's ValidateMaterial derives keywords and passes from
    /// these properties; it is reflected from HDRP and used when available.
    /// </summary>
    internal static class HdMat
    {
        private static MethodInfo _validate;
        private static bool _looked;

        private static void Validate(Material m)
        {
            // The lookup is tried only once; a null result is also kept, so a missing HDRP type is
            // never searched for again.
            if (!_looked)
            {
                _looked = true;
                _validate = Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime")
                    ?.GetMethod("ValidateMaterial", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Material) }, null);
                Plugin.Log.LogInfo(_validate != null ? "HDRP material validation available." : "HDRP HDMaterial.ValidateMaterial not found; materials set up by hand.");
            }
            // Invoke wraps errors from the target method, so the inner exception's message is
            // logged when present; a failure only logs a warning.
            try { _validate?.Invoke(null, new object[] { m }); }
            catch (Exception e) { Plugin.Log.LogWarning("ValidateMaterial(" + m.name + "): " + (e.InnerException ?? e).Message); }
        }

        internal static void Opaque(Material m, bool doubleSided = true)
        {
            // A null material returns before any property is set or the HDRP lookup runs.
            if (m == null) return;
            if (doubleSided)
            {
                // Cull mode 0 means no culling, so back faces draw; when doubleSided is false the
                // existing cull settings stay.
                m.SetFloat("_DoubleSidedEnable", 1); m.SetFloat("_CullMode", 0); m.SetFloat("_CullModeForward", 0);
                m.SetFloat("_DoubleSidedNormalMode", 1);
                m.EnableKeyword("_DOUBLESIDED_ON");
            }
            m.SetFloat("_SurfaceType", 0f); // 0 = Opaque (Lit)
            m.SetFloat("_ZWrite", 1f);
            Validate(m);
        }

        internal static void Transparent(Material m, float alpha)
        {
            if (m == null) return;
            // Only the alpha of _BaseColor is replaced; the RGB stays as it was.
            var c = m.GetColor("_BaseColor"); c.a = alpha; m.SetColor("_BaseColor", c);
            m.SetFloat("_SurfaceType", 1f); // 1 = Transparent (Lit)
            m.SetFloat("_BlendMode", 0f);   // alpha blend
            m.SetFloat("_EnableFogOnTransparent", 0f);
            m.SetFloat("_DoubleSidedEnable", 1); m.SetFloat("_CullMode", 0); m.SetFloat("_CullModeForward", 0);
            // No refraction and no depth writes for the transparent pass.
            m.SetFloat("_RefractionModel", 0f);
            m.SetFloat("_TransparentZWrite", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_BLENDMODE_ALPHA");
            m.EnableKeyword("_DOUBLESIDED_ON");
            // 3000 is Unity's Transparent queue, so this draws after opaque geometry.
            m.renderQueue = 3000;
            Validate(m);
        }
    }
}
