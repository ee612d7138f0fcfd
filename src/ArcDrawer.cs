/*
 * Renders a predicted path, given as world points, with two LineRenderers under one hidden
 * GameObject: a camera-facing dashed line through every point and, when the path has an end, a
 * short bar across the last point. Draw builds the objects on first use through EnsureRoot and
 * redraws the dash texture only when the dash-to-gap ratio changes. Hide only disables the
 * renderers, while Destroy releases everything so the next Draw starts over.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MycopunkThrowPreview
{
    /// <summary>
    /// Draws the predicted arc as a dashed line facing the camera, and the landing point as a short, wider
    /// segment. The dash pattern is a one-row texture tiled along the line; both materials are tinted per draw.
    /// </summary>
    internal sealed class ArcDrawer
    {
        private GameObject _root;
        private LineRenderer _line;
        private LineRenderer _marker;      // wider horizontal segment = the landing point
        private Material _lineMaterial;    // dashed: _lineMaterial.mainTexture = the line texture
        private Material _markerMaterial;  // solid Texture2D.whiteTexture
        private Texture2D _dashTexture;
        private const int TextureWidth = 128;
        /// <summary>
        /// Sentinel outside the (0, 1] range of real ratios, so the first Draw after construction
        /// or Destroy always fills the texture.
        /// </summary>
        private float _dashRatio = -1f;

        public void Draw(List<Vector3> points, bool hasEnd, Color color, float thickness, float dashLength, float gapLength)
        {
            var camera = Pigeon.Movement.PlayerLook.LocalCamera;
            // Fewer than two points cannot form a line, so the previous arc is hidden rather than
            // left on screen.
            if (camera == null || points.Count < 2 || !EnsureRoot(camera))
            {
                Hide();
                return;
            }

            // Thickness is in hundredths of a world unit: 2 gives a width of 0.02, and anything
            // below 0.5 is held at 0.005.
            float width = Mathf.Max(0.005f, thickness * 0.01f);
            float dash = Mathf.Max(1f, dashLength);
            float gap = Mathf.Max(0f, gapLength);
            // Fraction of each dash-plus-gap cycle that is drawn: dash 3 and gap 1 give 0.75, so
            // 96 of the 128 pixels are white; a gap of 0 gives 1 and a solid line.
            float ratio = dash / (dash + gap);
            if (!Mathf.Approximately(ratio, _dashRatio))
            {
                _dashRatio = ratio;
                int length = Mathf.Clamp(Mathf.RoundToInt(TextureWidth * ratio), 1, TextureWidth);
                for (int x = 0; x < TextureWidth; x++)
                    _dashTexture.SetPixel(x, 0, x < length ? Color.white : Color.clear);
                _dashTexture.Apply();
            }

            // One dash-and-gap cycle repeats 20 / (dash + gap) times per world unit: dash 3 and
            // gap 1 give 5, one cycle every 0.2 units.
            _line.textureScale = new Vector2(20f / (dash + gap), 1f);

            // Both materials are shared across draws, so the color is pushed into them on every
            // call.
            SetColor(_lineMaterial, color);
            SetColor(_markerMaterial, color);

            _line.startWidth = _line.endWidth = width;
            _line.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
                _line.SetPosition(i, points[i]);
            _line.enabled = true;

            // Set before the early exits below, so a path without an end, or an end behind the
            // camera, leaves the marker hidden.
            _marker.enabled = hasEnd;
            if (!hasEnd) return;

            Vector3 end = points[points.Count - 1];
            // The z of a viewport point is the distance along the camera's forward axis; zero or
            // below means the landing point is at or behind the camera.
            float depth = camera.WorldToViewportPoint(end).z;
            if (depth <= 0f) { _marker.enabled = false; return; }

            // pull the marker a little toward the camera so the surface it lies on does not cut it
            Vector3 towardCamera = camera.transform.position - end;
            if (towardCamera.sqrMagnitude > 0.0001f)
                end += towardCamera.normalized * 0.025f;

            // Height of the view at the marker's depth, so the bar keeps about the same size on
            // screen: a 60 degree field of view at depth 10 gives about 11.55 units.
            float viewHeight = camera.orthographic
                ? camera.orthographicSize * 2f
                : 2f * depth * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);

            // With that 11.55 the bar reaches 0.25 either side of the point and is about 0.09
            // thick, never thinner than the arc or shorter than 0.08 each way.
            float half = Mathf.Max(0.08f, viewHeight * 0.022f);
            float markerWidth = Mathf.Max(width, viewHeight * 0.004f);
            Vector3 across = camera.transform.right * half;
            _marker.startWidth = _marker.endWidth = markerWidth * 2f;
            _marker.SetPosition(0, end - across);
            _marker.SetPosition(1, end + across);
        }

        public void Hide()
        {
            if (_line != null) _line.enabled = false;
            if (_marker != null) _marker.enabled = false;
        }

        /// <summary>Drop the drawer; it is rebuilt on demand (after a scene change, say).</summary>
        public void Destroy()
        {
            if (_root != null)
                Object.Destroy(_root);

            // HideAndDontSave keeps Unity from unloading these with a scene, so they are released
            // here by hand.
            if (_lineMaterial != null)
                Object.Destroy(_lineMaterial);
            if (_markerMaterial != null)
                Object.Destroy(_markerMaterial);
            if (_dashTexture != null)
                Object.Destroy(_dashTexture);

            _root = null;
            _line = _marker = null;
            _lineMaterial = _markerMaterial = null;
            _dashTexture = null;
            // Reset with the texture so the replacement built by the next EnsureRoot is filled
            // before use.
            _dashRatio = -1f;
        }

        private bool EnsureRoot(Camera camera)
        {
            // A LineRenderer destroyed with its scene compares equal to null, so the renderers are
            // rebuilt while existing materials are reused.
            if (_line != null && _marker != null)
                return true;

            // If no shader is found the exception escapes through Draw.
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
                throw new System.InvalidOperationException("No suitable shader for the throw arc.");

            if (_lineMaterial == null)
            {
                // Point filtering keeps dash edges hard, and Repeat wrap lets the pattern tile
                // along the line.
                _dashTexture = new Texture2D(TextureWidth, 1, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                _lineMaterial = CreateMaterial(shader, _dashTexture);
                _markerMaterial = CreateMaterial(shader, Texture2D.whiteTexture);
            }

            _root = new GameObject("MycoThrowArc") { hideFlags = HideFlags.DontSave };
            int layer = 0;
            // Lowest layer set in the culling mask; if bits 0 to 30 are all clear the loop stops
            // at 31.
            while (layer < 31 && (camera.cullingMask & (1 << layer)) == 0)
                layer++;
            _root.layer = layer;  // the first layer the camera renders

            _line = _root.AddComponent<LineRenderer>();
            Configure(_line, _lineMaterial);
            _line.textureMode = LineTextureMode.Tile;

            var markerObject = new GameObject("Landing marker center") { layer = layer };
            markerObject.transform.SetParent(_root.transform, false);
            _marker = markerObject.AddComponent<LineRenderer>();
            Configure(_marker, _markerMaterial);
            _marker.positionCount = 2;
            _marker.numCapVertices = 4;
            _marker.sortingOrder = 1;

            return true;
        }

        private static Material CreateMaterial(Shader shader, Texture texture)
        {
            var material = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 3000
            };

            // Both the built-in _MainTex and URP's _BaseMap are set, since which one exists
            // depends on the shader found.
            if (material.HasProperty("_MainTex"))
                material.SetTexture("_MainTex", texture);

            if (material.HasProperty("_BaseMap"))
                material.SetTexture("_BaseMap", texture);

            if (material.HasProperty("_Surface"))
                material.SetFloat("_Surface", 1f);          // URP Transparent

            if (material.HasProperty("_SrcBlend"))
                material.SetFloat("_SrcBlend", 5f);         // SrcAlpha

            if (material.HasProperty("_DstBlend"))
                material.SetFloat("_DstBlend", 10f);        // OneMinusSrcAlpha

            if (material.HasProperty("_ZWrite"))
                material.SetFloat("_ZWrite", 0f);

            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            return material;
        }

        private static void SetColor(Material material, Color color)
        {
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);

            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);
        }

        private static void Configure(LineRenderer line, Material material)
        {
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = line.endColor = Color.white;  // the material carries the color
            line.enabled = false;
        }
    }
}
