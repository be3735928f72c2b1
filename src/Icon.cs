/*
 * Builds a 128-pixel menu sprite for a piece. It copies the chosen mesh renderers onto a temporary
 * stage 8000 units up, frames them with a temporary camera and directional light that see only
 * layer 31, and reads the render back into a texture. The finally block releases the stage,
 * camera, light and render texture whether rendering succeeds or throws. A null result means no
 * icon: no graphics device, no usable mesh, or an exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelneRex
{
    internal static class Icon
    {
        private const int Layer = 31;
        private const int Size = 128;

        // Renders a menu icon from the given visual parts on a temporary stage far from the world.
        internal static Sprite Render(GameObject piece, string key, List<MeshRenderer> iconParts)
        {
            // A Null graphics device means nothing can render, as on a headless run, so no icon is
            // produced.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return null;
            }

            GameObject stage = null;
            GameObject camObject = null;
            GameObject light = null;
            RenderTexture rt = null;
            // The active render texture is saved so finally can restore it after ReadPixels
            // changes it.
            RenderTexture previous = RenderTexture.active;
            try
            {
                stage = new GameObject("TelneRex_IconStage");
                stage.transform.position = new Vector3(0f, 8000f, 0f);

                Bounds? bounds = null;
                // Each part's transform relative to the piece root is rebuilt under the stage, so
                // the piece's own world position and rotation drop out and only its internal
                // layout remains.
                Matrix4x4 rootToLocal = piece.transform.worldToLocalMatrix;
                foreach (MeshRenderer part in iconParts)
                {
                    MeshFilter mf = part.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }

                    Matrix4x4 m = rootToLocal * part.transform.localToWorldMatrix;
                    GameObject p = new GameObject("icon_part") { layer = Layer };
                    p.transform.SetParent(stage.transform, false);
                    p.transform.localPosition = m.GetColumn(3);
                    p.transform.localRotation = m.rotation;
                    p.transform.localScale = m.lossyScale;
                    p.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer mr = p.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = part.sharedMaterials;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    // The bounds grow to enclose every copied renderer; they are world-space
                    // bounds around the stage.
                    Bounds b = mr.bounds;
                    if (!bounds.HasValue) bounds = b; else { Bounds grow = bounds.Value; grow.Encapsulate(b); bounds = grow; }
                }

                if (!bounds.HasValue)
                {
                    return null;
                }
                Bounds fit = bounds.Value;

                // The camera looks from the front, slightly right and above; for the two listed
                // keys the z part is negated so it looks from the opposite side.
                Vector3 direction = new Vector3(0.45f, 0.25f, 1f).normalized;
                if (key == "vf_a_postern_door" || key == "village_staddle_granary_compact")
                {
                    direction.z = -direction.z;
                }

                camObject = new GameObject("TelneRex_IconCam");
                Camera cam = camObject.AddComponent<Camera>();
                // Kept disabled so it renders only on the explicit Render call below.
                cam.enabled = false;
                cam.cullingMask = unchecked((int)0x80000000); // only the icon layer (31)
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.fieldOfView = 30f;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                // The camera backs off until the bounding sphere fits the 30° field of view, plus
                // 2 percent. For radius 1, 1 / sin 15° ≈ 3.86, times 1.02 ≈ 3.94; the near clip
                // becomes 1.94 and the far clip 5.94.
                float radius = fit.extents.magnitude;
                float distance = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
                cam.transform.position = fit.center + direction * distance;
                cam.transform.LookAt(fit.center);
                cam.nearClipPlane = Mathf.Max(0.05f, distance - radius * 2f);
                cam.farClipPlane = distance + radius * 2f;

                light = new GameObject("TelneRex_IconLight");
                Light sun = light.AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.cullingMask = unchecked((int)0x80000000);
                sun.intensity = 1.3f;
                sun.color = new Color(1f, 0.97f, 0.92f);
                light.transform.rotation = Quaternion.LookRotation(-new Vector3(-0.4f, 0.8f, 0.6f).normalized);

                rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
                // Apply with makeNoLongerReadable set uploads the pixels and drops the CPU copy,
                // so the texture cannot be read back afterwards.
                tex.Apply(false, true);
                tex.name = "vrh_icon_" + key;
                cam.targetTexture = null;
                Sprite sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "vrh_icon_" + key;
                return sprite;
            }
            catch (Exception exception)
            {
                // Menu-only fallback: never break registration over the thumbnail.
                Plugin.Warn("icon for " + key + " could not be rendered (" + exception.GetType().Name + "); it keeps the vanilla icon.");
                return null;
            }
            finally
            {
                // The texture and sprite are returned to the caller; only the stage, camera, light
                // and render texture are cleaned up here.
                RenderTexture.active = previous;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (stage != null) UnityEngine.Object.DestroyImmediate(stage);
                if (camObject != null) UnityEngine.Object.DestroyImmediate(camObject);
                if (light != null) UnityEngine.Object.DestroyImmediate(light);
            }
        }
    }
}
