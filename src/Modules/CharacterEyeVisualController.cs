/*
 * Recolors one character's eye pixels in its body texture and can add a separate right-eye overlay
 * so the two eyes show different colours. Update runs at most every 0.15 s. It first calls
 * EnsureBodyMaterial, which caches the body renderer, mesh, material, original _MainTex and a CPU
 * copy of its pixels. It then asks CharacterEyeColorModule for the wanted colours and re-applies
 * only what changed. The right eye is a small mesh cut from the body mesh and drawn by a child
 * SkinnedMeshRenderer on the same bones with its own material and texture. Every texture,
 * material, mesh and object created here is destroyed when the cache is rebuilt, when
 * heterochromia turns off, or in OnDestroy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EncounterQoL.Modules
{
    internal sealed class CharacterEyeVisualController : MonoBehaviour
    {
        private VisEquipment _vis;
        private SkinnedMeshRenderer _body;
        private Mesh _sourceMesh;
        private Material _bodyMaterial;
        private Texture _baseTexture;
        /// <summary>
        /// Unmodified pixels of _baseTexture. Each recolor starts from a copy of this, so colours
        /// never stack on earlier tints.
        /// </summary>
        private Color32[] _basePixels;
        /// <summary>
        /// Recolored copy of the base texture that is assigned to the body material when the left
        /// colour is not "Blue".
        /// </summary>
        private Texture2D _customTexture;
        private GameObject _rightEyeObject;
        private SkinnedMeshRenderer _rightEyeRenderer;
        private Mesh _rightEyeMesh;
        private Material _rightEyeMaterial;
        private Texture2D _rightEyeTexture;
        /// <summary>
        /// Body mesh the right-eye mesh was cut from; a different body mesh forces a rebuild.
        /// </summary>
        private Mesh _rightEyeSourceMesh;
        private int _materialInstanceId;
        /// <summary>
        /// Last applied normalized colours; null means "not applied yet" and forces the next Update
        /// to re-apply.
        /// </summary>
        private string _lastColor;
        private string _lastRightColor;
        private bool _lastHeterochromia;
        /// <summary>
        /// Unscaled time before which Update does nothing, so pausing or time scaling does not stop
        /// the polling.
        /// </summary>
        private float _nextUpdate;

        /// <summary>
        /// Clearing the cached colours and the timer makes the next Update re-apply both eyes at
        /// once.
        /// </summary>
        internal void Initialize(VisEquipment vis)
        {
            _vis = vis;
            _lastColor = null;
            _lastRightColor = null;
            _lastHeterochromia = false;
            _nextUpdate = 0f;
        }

        private void Update()
        {
            if (_vis == null)
            {
                // Falls back to a VisEquipment on the same object when Initialize was never
                // called. Without one, the component stays idle and retries each frame.
                _vis = GetComponent<VisEquipment>();
                if (_vis == null)
                {
                    return;
                }
            }

            if (Time.unscaledTime < _nextUpdate)
            {
                return;
            }

            // The next check happens 0.15 s later, whatever happens below.
            _nextUpdate = Time.unscaledTime + 0.15f;
            EnsureBodyMaterial();
            // Any failure to find the body, texture or readable pixels skips this tick. The next
            // tick retries because EnsureBodyMaterial only keeps its cache when the pixels were
            // read.
            if (_bodyMaterial == null || _baseTexture == null || _basePixels == null || _sourceMesh == null)
            {
                return;
            }

            string leftColor;
            string rightColor;
            bool heterochromia;
            CharacterEyeColorModule.GetDesiredEyeData(_vis, out leftColor, out rightColor, out heterochromia);

            bool leftColorChanged = _lastColor != leftColor;
            if (leftColorChanged)
            {
                ApplyEyeColor(leftColor);
            }

            if (heterochromia)
            {
                bool rightVisualCreated = EnsureRightEyeVisual();
                // The right eye must also be refreshed when only the left colour changed, because
                // ApplyRightEyeColor first copies every property, _MainTex included, from the body
                // material.
                if (rightVisualCreated || leftColorChanged || _lastRightColor != rightColor || !_lastHeterochromia)
                {
                    ApplyRightEyeColor(rightColor);
                }

                if (_rightEyeRenderer != null && _body != null)
                {
                    // Mirrors the body's visibility each tick so the overlay hides with the body.
                    _rightEyeRenderer.enabled = _body.enabled;
                }
            }
            else
            {
                DestroyRightEyeVisual();
            }

            // Stored after the right-eye work so a switch from off to on is seen as a change on
            // the first tick with heterochromia.
            _lastHeterochromia = heterochromia;
        }

        private void EnsureBodyMaterial()
        {
            SkinnedMeshRenderer body = _vis.m_bodyModel;
            if (body == null || body.sharedMesh == null)
            {
                return;
            }

            // Renderer.materials, unlike sharedMaterials, hands back this renderer's own material
            // instances, so texture swaps below affect only this character. Only the first slot is
            // used.
            Material[] sharedMaterials = body.materials;
            if (sharedMaterials == null || sharedMaterials.Length == 0 || sharedMaterials[0] == null)
            {
                return;
            }

            Material sharedMaterial = sharedMaterials[0];
            Mesh sharedMesh = body.sharedMesh;
            int materialInstanceId = sharedMaterial.GetInstanceID();
            // The cache is kept only when the renderer, mesh, material and its instance ID all
            // match and pixels were read successfully. Otherwise everything derived from the old
            // material is rebuilt.
            if (_body == body &&
                _sourceMesh == sharedMesh &&
                _bodyMaterial == sharedMaterial &&
                _materialInstanceId == materialInstanceId &&
                _baseTexture != null &&
                _basePixels != null)
            {
                return;
            }

            // Both destroys run while _bodyMaterial still points to the old material, so
            // DestroyCustomTexture can put the old base texture back on it.
            DestroyRightEyeVisual();
            DestroyCustomTexture();
            _body = body;
            _sourceMesh = sharedMesh;
            _bodyMaterial = sharedMaterial;
            _materialInstanceId = materialInstanceId;
            _baseTexture = sharedMaterial.GetTexture("_MainTex");
            _basePixels = null;
            _lastColor = null;
            _lastRightColor = null;
            if (_baseTexture == null)
            {
                return;
            }

            // May leave _basePixels null if reading fails, which keeps Update returning early.
            _basePixels = ReadTexturePixels(_baseTexture);
        }

        private void ApplyEyeColor(string colorName)
        {
            string normalizedColor = CharacterEyeColorModule.NormalizeEyeColor(colorName);
            // "Blue" means the unmodified base texture: it is put back and the custom copy is
            // dropped instead of being recolored.
            if (normalizedColor == "Blue")
            {
                if (_bodyMaterial != null && _baseTexture != null)
                {
                    _bodyMaterial.SetTexture("_MainTex", _baseTexture);
                }

                DestroyCustomTexture();
                _lastColor = normalizedColor;
                return;
            }

            if (_baseTexture == null || _basePixels == null)
            {
                return;
            }

            // The custom texture is reused across colour changes and recreated only when it is
            // missing or the base size changed.
            if (_customTexture == null ||
                _customTexture.width != _baseTexture.width ||
                _customTexture.height != _baseTexture.height)
            {
                DestroyCustomTexture();
                _customTexture = CreateTextureCopyShell(_baseTexture, "EncounterQoL_Eyes_" + GetInstanceID());
            }

            if (_customTexture == null)
            {
                return;
            }

            Color32[] pixels = CopyBasePixels();
            Color targetColor = CharacterEyeColorModule.GetTargetColor(normalizedColor);
            RecolorEyePixels(pixels, _baseTexture.width, _baseTexture.height, targetColor);
            _customTexture.SetPixels32(pixels);
            // Uploads the CPU pixels to the GPU without generating mipmaps and keeps the texture
            // readable for later SetPixels32 calls.
            _customTexture.Apply(false, false);
            _bodyMaterial.SetTexture("_MainTex", _customTexture);
            _lastColor = normalizedColor;
        }

        /// <summary>
        /// Returns true only when a new overlay was built. An existing valid overlay and any
        /// failure both return false, so the caller can tell when a fresh colour must be applied.
        /// </summary>
        private bool EnsureRightEyeVisual()
        {
            if (_body == null || _sourceMesh == null || _bodyMaterial == null)
            {
                return false;
            }

            if (_rightEyeRenderer != null &&
                _rightEyeMesh != null &&
                _rightEyeMaterial != null &&
                _rightEyeSourceMesh == _sourceMesh)
            {
                return false;
            }

            DestroyRightEyeVisual();
            Mesh rightEyeMesh = BuildRightEyeMesh(_sourceMesh);
            if (rightEyeMesh == null)
            {
                return false;
            }

            GameObject rightEyeObject = new GameObject("EncounterQoL_RightEye");
            rightEyeObject.layer = _body.gameObject.layer;
            // Parenting to the body with an identity local transform keeps the overlay in the
            // body's space, matching the copied vertex positions.
            rightEyeObject.transform.SetParent(_body.transform, false);
            rightEyeObject.transform.localPosition = Vector3.zero;
            rightEyeObject.transform.localRotation = Quaternion.identity;
            rightEyeObject.transform.localScale = Vector3.one;

            SkinnedMeshRenderer rightEyeRenderer = rightEyeObject.AddComponent<SkinnedMeshRenderer>();
            // The material is cloned from the body material so the shader and settings match. Its
            // texture is set later by ApplyRightEyeColor.
            Material rightEyeMaterial = new Material(_bodyMaterial);
            rightEyeMaterial.name = "EncounterQoL_RightEyeMaterial";
            rightEyeRenderer.sharedMesh = rightEyeMesh;
            rightEyeRenderer.sharedMaterial = rightEyeMaterial;
            // Sharing the body's bones and root bone lets the copied bone weights and bind poses
            // deform the overlay exactly like the body.
            rightEyeRenderer.bones = _body.bones;
            rightEyeRenderer.rootBone = _body.rootBone;
            rightEyeRenderer.updateWhenOffscreen = _body.updateWhenOffscreen;
            rightEyeRenderer.localBounds = _body.localBounds;
            rightEyeRenderer.probeAnchor = _body.probeAnchor;
            // Shadows are off so the overlay adds no second shadow on top of the body's.
            rightEyeRenderer.shadowCastingMode = ShadowCastingMode.Off;
            rightEyeRenderer.receiveShadows = false;
            rightEyeRenderer.enabled = _body.enabled;

            _rightEyeObject = rightEyeObject;
            _rightEyeRenderer = rightEyeRenderer;
            _rightEyeMesh = rightEyeMesh;
            _rightEyeMaterial = rightEyeMaterial;
            _rightEyeSourceMesh = _sourceMesh;
            _lastRightColor = null;
            return true;
        }

        /// <summary>
        /// Keeps only triangles whose centre has positive mesh-space x and whose three UVs all fall
        /// in the IsEyeUvCandidate bands. The result is copied into a new skinned mesh with its own
        /// compact vertex indices. It returns null on mismatched vertex data or when the selection
        /// is not exactly two triangles.
        /// </summary>
        private Mesh BuildRightEyeMesh(Mesh source)
        {
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            Vector4[] tangents = source.tangents;
            Vector2[] uv = source.uv;
            Vector2[] uv2 = source.uv2;
            Color[] colors = source.colors;
            BoneWeight[] weights = source.boneWeights;
            // UVs and bone weights must line up one-to-one with vertices. Without that, the
            // indexing below could read the wrong vertex or go out of range.
            if (vertices == null || uv == null || vertices.Length == 0 || vertices.Length != uv.Length ||
                weights == null || weights.Length != vertices.Length)
            {
                return null;
            }

            List<int> selectedTriangleIndices = new List<int>();
            for (int subMeshIndex = 0; subMeshIndex < source.subMeshCount; subMeshIndex++)
            {
                int[] triangles = source.GetTriangles(subMeshIndex);
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int index0 = triangles[i];
                    int index1 = triangles[i + 1];
                    int index2 = triangles[i + 2];
                    Vector3 center = (vertices[index0] + vertices[index1] + vertices[index2]) / 3f;
                    if (center.x <= 0f || !IsEyeUvCandidate(uv[index0]) || !IsEyeUvCandidate(uv[index1]) || !IsEyeUvCandidate(uv[index2]))
                    {
                        continue;
                    }

                    selectedTriangleIndices.Add(index0);
                    selectedTriangleIndices.Add(index1);
                    selectedTriangleIndices.Add(index2);
                }
            }

            // Exactly six indices, two triangles, are accepted; any other count yields no overlay
            // rather than a partial or oversized one.
            if (selectedTriangleIndices.Count != 6)
            {
                return null;
            }

            Dictionary<int, int> vertexMap = new Dictionary<int, int>();
            List<Vector3> newVertices = new List<Vector3>();
            List<Vector3> newNormals = new List<Vector3>();
            List<Vector4> newTangents = new List<Vector4>();
            List<Vector2> newUv = new List<Vector2>();
            List<Vector2> newUv2 = new List<Vector2>();
            List<Color> newColors = new List<Color>();
            List<BoneWeight> newWeights = new List<BoneWeight>();
            List<int> newTriangles = new List<int>();
            bool hasNormals = normals != null && normals.Length == vertices.Length;
            bool hasTangents = tangents != null && tangents.Length == vertices.Length;
            bool hasUv2 = uv2 != null && uv2.Length == vertices.Length;
            bool hasColors = colors != null && colors.Length == vertices.Length;

            for (int i = 0; i < selectedTriangleIndices.Count; i++)
            {
                int sourceIndex = selectedTriangleIndices[i];
                int mappedIndex;
                // Vertices shared by both triangles are copied once. For example, indices
                // 10,11,12,10,12,13 become 0,1,2,0,2,3.
                if (!vertexMap.TryGetValue(sourceIndex, out mappedIndex))
                {
                    mappedIndex = newVertices.Count;
                    vertexMap[sourceIndex] = mappedIndex;
                    Vector3 outwardOffsetVertex = vertices[sourceIndex];
                    if (hasNormals)
                    {
                        // A tiny push along the normal keeps the copy just outside the body
                        // triangles at the same spot, so it does not fight them for depth.
                        outwardOffsetVertex += normals[sourceIndex] * 0.000002f;
                    }

                    newVertices.Add(outwardOffsetVertex);
                    if (hasNormals)
                    {
                        newNormals.Add(normals[sourceIndex]);
                    }
                    if (hasTangents)
                    {
                        newTangents.Add(tangents[sourceIndex]);
                    }
                    newUv.Add(uv[sourceIndex]);
                    if (hasUv2)
                    {
                        newUv2.Add(uv2[sourceIndex]);
                    }
                    if (hasColors)
                    {
                        newColors.Add(colors[sourceIndex]);
                    }
                    newWeights.Add(weights[sourceIndex]);
                }

                newTriangles.Add(mappedIndex);
            }

            Mesh rightEyeMesh = new Mesh();
            rightEyeMesh.name = "EncounterQoL_RightEyeMesh_" + source.name;
            rightEyeMesh.SetVertices(newVertices);
            if (hasNormals)
            {
                rightEyeMesh.SetNormals(newNormals);
            }
            if (hasTangents)
            {
                rightEyeMesh.SetTangents(newTangents);
            }
            rightEyeMesh.SetUVs(0, newUv);
            if (hasUv2)
            {
                rightEyeMesh.SetUVs(1, newUv2);
            }
            if (hasColors)
            {
                rightEyeMesh.SetColors(newColors);
            }
            rightEyeMesh.boneWeights = newWeights.ToArray();
            // Bind poses come from the source unchanged because the copied bone weights still
            // index the body's bones.
            rightEyeMesh.bindposes = source.bindposes;
            rightEyeMesh.SetTriangles(newTriangles, 0);
            rightEyeMesh.RecalculateBounds();
            return rightEyeMesh;
        }

        /// <summary>
        /// Accepts one x band and two y bands. The second y band is the first mirrored about 0.5 (1
        /// - 0.09765625 to 1 - 0.07421875), so matching UVs are found whichever vertical direction
        /// they use.
        /// </summary>
        private static bool IsEyeUvCandidate(Vector2 value)
        {
            if (value.x < 0.45703125f || value.x > 0.5f)
            {
                return false;
            }

            return (value.y >= 0.07421875f && value.y <= 0.09765625f) ||
                   (value.y >= 0.90234375f && value.y <= 0.92578125f);
        }

        private void ApplyRightEyeColor(string colorName)
        {
            if (_rightEyeMaterial == null || _baseTexture == null || _basePixels == null)
            {
                return;
            }

            string normalizedColor = CharacterEyeColorModule.NormalizeEyeColor(colorName);
            // Resyncs the overlay material with the body material first, so shader settings
            // changed on the body carry over before the texture is replaced.
            _rightEyeMaterial.CopyPropertiesFromMaterial(_bodyMaterial);
            if (normalizedColor == "Blue")
            {
                DestroyRightEyeTexture();
                _rightEyeMaterial.SetTexture("_MainTex", _baseTexture);
                _lastRightColor = normalizedColor;
                return;
            }

            // Unlike the left eye, a new texture is created on every non-blue apply, after the
            // previous one is destroyed.
            DestroyRightEyeTexture();
            _rightEyeTexture = CreateTextureCopyShell(_baseTexture, "EncounterQoL_RightEye_" + GetInstanceID());
            if (_rightEyeTexture == null)
            {
                return;
            }

            Color32[] pixels = CopyBasePixels();
            Color targetColor = CharacterEyeColorModule.GetTargetColor(normalizedColor);
            RecolorEyePixels(pixels, _baseTexture.width, _baseTexture.height, targetColor);
            _rightEyeTexture.SetPixels32(pixels);
            _rightEyeTexture.Apply(false, false);
            _rightEyeMaterial.SetTexture("_MainTex", _rightEyeTexture);
            _lastRightColor = normalizedColor;
        }

        private Color32[] CopyBasePixels()
        {
            // A fresh copy, so recoloring never alters the cached _basePixels.
            Color32[] pixels = new Color32[_basePixels.Length];
            Array.Copy(_basePixels, pixels, _basePixels.Length);
            return pixels;
        }

        /// <summary>
        /// Returns a blank RGBA32 texture of the source size, without mipmaps, that samples like
        /// the source. Its pixels are filled in by the caller.
        /// </summary>
        private static Texture2D CreateTextureCopyShell(Texture source, string name)
        {
            if (source == null)
            {
                return null;
            }

            Texture2D texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = name
            };
            texture.wrapMode = source.wrapMode;
            texture.filterMode = source.filterMode;
            texture.anisoLevel = source.anisoLevel;
            return texture;
        }

        /// <summary>
        /// Tints only strongly blue pixels inside a fixed rectangle, keeping alpha and part of each
        /// pixel's brightness. For a 1024×1024 texture: x runs 468 to 512, and the top-based rows
        /// 76 to 100 become bottom-based y 923 to 947, because pixel arrays start at the bottom
        /// row.
        /// </summary>
        private static void RecolorEyePixels(Color32[] pixels, int width, int height, Color target)
        {
            int xMin = Mathf.Clamp(Mathf.RoundToInt(width * 0.45703125f), 0, width - 1);
            int xMax = Mathf.Clamp(Mathf.RoundToInt(width * 0.50000000f), 0, width - 1);
            int yFromTopMin = Mathf.Clamp(Mathf.RoundToInt(height * 0.07421875f), 0, height - 1);
            int yFromTopMax = Mathf.Clamp(Mathf.RoundToInt(height * 0.09765625f), 0, height - 1);
            int yMin = height - 1 - yFromTopMax;
            int yMax = height - 1 - yFromTopMin;

            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    int index = y * width + x;
                    Color32 pixel = pixels[index];
                    float r = pixel.r;
                    float g = pixel.g;
                    float b = pixel.b;
                    // A pixel counts only if blue is at least 175 and clearly above red and green.
                    // For example, (100,120,200) passes: 200 > 130 and 200 > 138.
                    bool isBrightPupilPixel = b >= 175f && b > r * 1.3f && b > g * 1.15f;
                    if (!isBrightPupilPixel)
                    {
                        continue;
                    }

                    float max = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b)) / 255f;
                    // The brightest channel scales the tint between 90% and 100%. For
                    // (100,120,200), max = 0.784 gives 0.978, so a pure red target becomes
                    // (249,0,0).
                    float brightness = Mathf.Lerp(0.9f, 1.0f, max);
                    byte tintR = (byte)Mathf.Clamp(Mathf.RoundToInt(target.r * 255f * brightness), 0, 255);
                    byte tintG = (byte)Mathf.Clamp(Mathf.RoundToInt(target.g * 255f * brightness), 0, 255);
                    byte tintB = (byte)Mathf.Clamp(Mathf.RoundToInt(target.b * 255f * brightness), 0, 255);
                    pixels[index] = new Color32(tintR, tintG, tintB, pixel.a);
                }
            }
        }

        /// <summary>
        /// Copies the texture into a temporary render target and reads it back. This yields pixels
        /// even when the source is not CPU-readable. Returns null if any step throws.
        /// </summary>
        private static Color32[] ReadTexturePixels(Texture source)
        {
            RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture prev = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                readable.Apply();
                return readable.GetPixels32();
            }
            catch
            {
                return null;
            }
            finally
            {
                // Always restores the previously active render target and frees the temporary
                // objects, on success or failure.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(temp);
                if (readable != null)
                {
                    Destroy(readable);
                }
            }
        }

        private void DestroyCustomTexture()
        {
            if (_customTexture != null)
            {
                // The base texture is put back only if the material still shows the custom copy,
                // so a texture assigned elsewhere is left alone.
                if (_bodyMaterial != null && _baseTexture != null &&
                    _bodyMaterial.GetTexture("_MainTex") == _customTexture)
                {
                    _bodyMaterial.SetTexture("_MainTex", _baseTexture);
                }

                Destroy(_customTexture);
                _customTexture = null;
            }
        }

        private void DestroyRightEyeTexture()
        {
            if (_rightEyeTexture != null)
            {
                Destroy(_rightEyeTexture);
                _rightEyeTexture = null;
            }
        }

        private void DestroyRightEyeVisual()
        {
            DestroyRightEyeTexture();
            if (_rightEyeObject != null)
            {
                Destroy(_rightEyeObject);
                _rightEyeObject = null;
            }

            // The renderer is a component of _rightEyeObject, so destroying the object already
            // removes it; only the reference is cleared.
            _rightEyeRenderer = null;
            if (_rightEyeMaterial != null)
            {
                Destroy(_rightEyeMaterial);
                _rightEyeMaterial = null;
            }
            if (_rightEyeMesh != null)
            {
                Destroy(_rightEyeMesh);
                _rightEyeMesh = null;
            }

            _rightEyeSourceMesh = null;
            // Cleared so a newly built overlay always gets its colour applied.
            _lastRightColor = null;
        }

        /// <summary>
        /// Releases the overlay and custom texture and puts the base texture back on the body
        /// material.
        /// </summary>
        private void OnDestroy()
        {
            DestroyRightEyeVisual();
            DestroyCustomTexture();
        }
    }
}
