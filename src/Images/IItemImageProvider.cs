using UnityEngine;

namespace VisualItemSpawner.Images
{
    /// <summary>Provides item images.</summary>
    public interface IItemImageProvider
    {
        /// <summary>
        /// Returns an indexed sprite for the prefab. Variant 0 is the default image.
        /// </summary>
        Sprite GetImage(string prefabId, int variant = 0);
    }

}
