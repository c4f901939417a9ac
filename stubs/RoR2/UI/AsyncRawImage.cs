// Stand-in for the game's lazily loaded UI image: shows a sprite given directly, or else the one an
// addressable reference loads, on the RawImage beside it.
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class AsyncRawImage : MonoBehaviour
    {
        public RawImage rawImage;

        public Sprite sprite { get; private set; }

        public void SetAssetOrDirectReference(AssetReferenceT<Sprite> assetReference, Sprite directReference)
        {
            sprite = directReference;
            if (!sprite && assetReference != null && assetReference.RuntimeKeyIsValid())
            {
                sprite = assetReference.LoadAssetAsync().WaitForCompletion();
            }

            RawImage target = rawImage ? rawImage : GetComponent<RawImage>();
            if (target)
            {
                target.texture = sprite ? sprite.texture : null;
            }
        }
    }
}
