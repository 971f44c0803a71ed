/*
 * Creates one hidden, scene-persistent kernel at game load that owns the vinyl worker and wrap
 * editor, pumps the worker every frame and disposes it on quit. Other code plugs in through the
 * static delegates and reaches the kernel through instance. Static helpers load layer and preview
 * textures from Resources under config-defined folder prefixes and prepare preview materials.
 */
using System;
using UnityEngine;
namespace VinylSystem
{
    public class VinylSystemKernel : MonoBehaviour
    {
        public delegate bool TryGetRawLayerAction(int id, out string texturePath, out string flippedTexturePath, out Color[] defaultColors, out int[] defaultMaterialProps);
        public static VinylSystemKernel instance { get; private set; }
        public static TryGetRawLayerAction onTryGetRawLayerAction;
        public static Func<VinylLayer, bool> isValidLayer;
        public static Action requestCompressionQualityMode;
        public IVinylWorker worker { get; private set; }
        public VinylWrapEditor editor { get; private set; }
        /// <summary>
        /// AddComponent runs Awake at once, so worker and editor already exist by the time instance
        /// is assigned.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static private void Initialize()
        {
            var gameObject = new GameObject("VinylsSystemKernel") { hideFlags = HideFlags.HideAndDontSave };
            instance = gameObject.AddComponent<VinylSystemKernel>();
        }
        void Awake()
        {
            worker = new VinylWorker();
            editor = new VinylWrapEditor();
            // Only a handler assigned before this point is invoked; a later assignment is not
            // replayed.
            requestCompressionQualityMode?.Invoke();
        }
        void OnApplicationQuit()
        {
            // Destroying the object triggers OnDestroy, which disposes the worker.
            Destroy(instance.gameObject);
        }
        void OnDestroy()
        {
            if (worker != null)
            {
                worker.Dispose();
                worker = null;
            }
            if (editor != null)
                editor = null;
        }
        void Update()
        {
            worker.Update();
        }
        public static Texture2D LoadTexture(string texturePath)
            => Resources.Load<Texture2D>(VinylSystemConfig.config.texturesLocation + texturePath);
        public static Texture2D LoadPreviewTexture(string texturePath)
            => Resources.Load<Texture2D>(VinylSystemConfig.config.previewsLocation + texturePath);
        public static void SetupPreviewMaterial(Material material, Color[] colors)
        {
            // Any count above one switches the shader to its three-color variant; an empty array
            // disables it and sets no colors.
            if (colors.Length > 1)
                material.EnableKeyword("LIVERY_UI_LAYER_3COLORS");
            else
                material.DisableKeyword("LIVERY_UI_LAYER_3COLORS");
            // Each color index must exist in UIColorPropertyIDs.
            for (var i = 0; i < colors.Length; i++)
                material.SetColor(VinylSystemConfig.UIColorPropertyIDs[i], colors[i]);
        }
        public static Material CreatePreviewMaterial()
            => Instantiate(VinylSystemConfig.config.previewMaterial);
    }
}
