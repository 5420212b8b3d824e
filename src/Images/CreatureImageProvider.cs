namespace VisualItemSpawner.Images
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using VisualItemSpawner.Catalog;

    /// <summary>
    /// Renders every creature in <see cref="CreatureCatalog"/> into a small icon by posing its prefab in an
    /// off-screen camera.
    /// </summary>
    public sealed class CreatureImageProvider
    {
        private const int ImageSize = 128;

        /// <summary>Where stages are placed, far outside any play area and underground.</summary>
        private static readonly Vector3 StagePosition = new Vector3(8000f, -8000f, 8000f);

        private readonly CreatureCatalog m_catalog;
        /// <summary>
        /// Keyed by creature id. Only successful renders are stored, so a failed id is rendered
        /// again on every request, but counted once.
        /// </summary>
        private readonly Dictionary<string, Sprite> m_cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Holds the texture behind each cached sprite so Clear can destroy both.
        /// </summary>
        private readonly Dictionary<string, Texture2D> m_textures = new Dictionary<string, Texture2D>();
        private readonly List<string> m_failures = new List<string>();
        private readonly HashSet<string> m_failedIds = new HashSet<string>();
        /// <summary>
        /// Rises once per render and is never reset, so each stage sits 64 units further along z
        /// than the one before.
        /// </summary>
        private int m_stageSlot;

        public CreatureImageProvider(CreatureCatalog catalog)
        {
            m_catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        /// <summary>How many creatures could not be rendered on this pass.</summary>
        public int FailedCount => m_failedIds.Count;

        /// <summary>Renders and caches a creature, or returns the cached sprite. Null when not found.</summary>
        public Sprite GetImage(string creatureId)
        {
            if (string.IsNullOrEmpty(creatureId))
            {
                return null;
            }

            // A cache hit skips rendering, so a sprite that is already cached never spawns a
            // stage.
            if (TryGetImage(creatureId, out Sprite rendered))
            {
                return rendered;
            }

            Sprite created = Render(creatureId);
            if (created != null)
            {
                m_cache[creatureId] = created;
            }

            return created;
        }

        /// <summary>Returns a picture the cache already holds, without rendering a new one or spawning a stage.</summary>
        public bool TryGetImage(string creatureId, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrEmpty(creatureId))
            {
                return false;
            }

            if (m_cache.TryGetValue(creatureId, out Sprite cached) && cached != null)
            {
                sprite = cached;
                return true;
            }

            return false;
        }

        /// <summary>Destroys rendered sprites and textures but keeps the catalog reference.</summary>
        public void Clear()
        {
            foreach (Sprite sprite in m_cache.Values)
            {
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite);
                }
            }

            foreach (Texture2D texture in m_textures.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            m_cache.Clear();
            m_textures.Clear();
        }

        public void Dispose()
        {
            Clear();
            m_failures.Clear();
            m_failedIds.Clear();
        }

        /// <summary>How many creature pictures are missing for an English warning, or a confirmation when complete.</summary>
        public string DescribeFailures()
        {
            // FailedCount can exceed the listed names, because NoteFailure stores at most 40 ids.
            if (FailedCount == 0)
            {
                return "creature pictures: every creature rendered";
            }

            return $"creature pictures: {FailedCount} could not be rendered" +
                (m_failures.Count > 0 ? ", including " + string.Join(", ", m_failures) : "");
        }

        private Sprite Render(string creatureId)
        {
            GameObject prefab = m_catalog.FindPrefab(creatureId);
            if (prefab == null)
            {
                NoteFailure(creatureId);
                return null;
            }

            // Disabled before being populated so no Awake fires while the copy is being prepared.
            GameObject stage = new GameObject("VIS_CreatureStage")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // The stage is inactive before the prefab is copied under it, so the copy's components
            // do not wake until Prepare has disabled the ones that would act.
            stage.SetActive(false);
            stage.transform.position = StagePosition + new Vector3(0f, 0f, m_stageSlot++ * 64f);

            GameObject cameraObject = null;
            RenderTexture target = null;
            // The flag's prior value is restored in finally, so a failed render leaves it as it
            // was found.
            bool previousInit = ZNetView.m_forceDisableInit;
            try
            {
                // Suppressing ZNetView initialisation keeps the copy from registering as a networked object.
                ZNetView.m_forceDisableInit = true;

                GameObject instance = UnityEngine.Object.Instantiate(prefab, stage.transform, false);
                instance.name = "VIS_CreatureStageInstance";
                Prepare(instance);
                // The stage is activated only after Prepare has run, so the disabled components
                // stay off when it wakes.
                stage.SetActive(true);

                Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
                if (renderers.Length == 0)
                {
                    NoteFailure(creatureId);
                    return null;
                }

                Bounds bounds = Measure(renderers);

                cameraObject = new GameObject("VIS_CreatureCamera")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                Camera camera = cameraObject.AddComponent<Camera>();
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.06f, 0.06f, 0.07f, 1f);
                camera.fieldOfView = 35f;
                camera.nearClipPlane = 0.01f;
                Light light = cameraObject.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.4f;

                // Fit the subject: pull back far enough that its largest extent fits the frame, plus its depth,
                // from a three-quarter angle slightly below the subject.
                float tallest = Mathf.Max(bounds.extents.y, 0.1f);
                float widest = Mathf.Max(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.1f);
                float half = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
                float distance = Mathf.Max(tallest, widest) / Mathf.Tan(half);
                float depth = bounds.extents.magnitude;
                float finalDistance = distance + depth;

                Vector3 direction = new Vector3(0.35f, -0.25f, 1f).normalized;
                camera.transform.position = bounds.center + direction * finalDistance;
                camera.transform.rotation = Quaternion.LookRotation(bounds.center - camera.transform.position);
                // The far plane reaches past the subject by twice its bounding radius, so its back
                // is not clipped.
                camera.farClipPlane = finalDistance + depth * 2f;

                target = new RenderTexture(ImageSize, ImageSize, 24)
                {
                    name = "VIS_CreatureRenderTexture",
                    hideFlags = HideFlags.HideAndDontSave
                };
                target.Create();
                camera.targetTexture = target;
                // Disabled so the camera draws only on the explicit Render call that follows, not
                // every frame.
                camera.enabled = false;
                camera.Render();

                Texture2D texture = new Texture2D(ImageSize, ImageSize, TextureFormat.RGBA32, false)
                {
                    name = "VIS_CreatureTexture",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // ReadPixels copies from the active render texture, so this must be set first. It
                // is reset to null in finally.
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0f, 0f, ImageSize, ImageSize), 0, 0);
                texture.Apply();

                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, ImageSize, ImageSize),
                    new Vector2(0.5f, 0.5f),
                    ImageSize);
                sprite.name = "VIS_CreatureIcon";
                sprite.hideFlags = HideFlags.HideAndDontSave;
                // Only the texture is recorded here. GetImage caches the sprite, so Clear can
                // later destroy both.
                m_textures[creatureId] = texture;
                return sprite;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[VisualItemSpawner] creature thumbnail failed for {creatureId}: {ex}");
                NoteFailure(creatureId);
                return null;
            }
            finally
            {
                // The cleanup order matters: unbind the render texture before releasing and
                // destroying it. DestroyImmediate is used because these objects are created and
                // thrown away in the same call.
                RenderTexture.active = null;
                ZNetView.m_forceDisableInit = previousInit;
                if (target != null)
                {
                    target.Release();
                    UnityEngine.Object.DestroyImmediate(target);
                }

                if (cameraObject != null)
                {
                    UnityEngine.Object.DestroyImmediate(cameraObject);
                }

                UnityEngine.Object.DestroyImmediate(stage);
            }
        }

        /// <summary>
        /// Bounds of everything drawn. Particle, trail and line renderers are excluded where possible so a burning
        /// creature does not frame itself as a fireball, but they are counted when nothing else would frame it at all.
        /// </summary>
        private static Bounds Measure(Renderer[] renderers)
        {
            bool any = false;
            Bounds bounds = default;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
                {
                    continue;
                }

                if (!any)
                {
                    bounds = renderer.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            if (any)
            {
                return bounds;
            }

            // This second pass runs only when every renderer was a particle, trail or line
            // renderer. The caller has ensured the array is not empty.
            for (int i = 0; i < renderers.Length; i++)
            {
                if (i == 0)
                {
                    bounds = renderers[i].bounds;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }

            return bounds;
        }

        private void NoteFailure(string creatureId)
        {
            // Each id counts once. The name list is capped at 40 to bound the log line, but the
            // count keeps rising past that.
            if (m_failedIds.Add(creatureId) && m_failures.Count < 40)
            {
                m_failures.Add(creatureId);
            }
        }

        /// <summary>
        /// Stops the copy from moving or acting. Disabling the brain, the character and the network view leaves
        /// only a still image to render.
        /// </summary>
        private static void Prepare(GameObject instance)
        {
            MonoBehaviour[] behaviours = instance.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                // Only these component types are disabled. Every other behaviour on the copy stays
                // enabled.
                if (behaviour is ZNetView || behaviour is BaseAI || behaviour is MonsterAI || behaviour is Tameable ||
                    behaviour is Character || behaviour is Humanoid || behaviour is Projectile)
                {
                    behaviour.enabled = false;
                }
            }
        }
    }
}
