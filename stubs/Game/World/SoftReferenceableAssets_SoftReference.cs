// Stand-in for the game, written for this plug-in: SoftReference.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that holds the asset itself.</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T Asset;

        public SoftReference(T asset)
        {
            Asset = asset;
        }

        public bool IsValid => Asset != null;

        /// <summary>The asset is held here, so it is always loaded.</summary>
        public void Load()
        {
        }

        public string Name => Asset != null ? Asset.name : "";
    }
}
