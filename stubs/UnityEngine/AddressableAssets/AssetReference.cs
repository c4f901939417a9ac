// Stand-in for Unity's AssetReference / AssetReferenceT: a key (GUID) that loads through Addressables.
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            AssetGUID = guid;
        }

        public string AssetGUID { get; set; } = "";

        public virtual object RuntimeKey => AssetGUID;

        /// <summary>
        /// Any non-empty string counts as a valid key in this stub, unlike Addressables, which also
        /// requires the key to parse as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);

        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() => Addressables.LoadAssetAsync<TObject>(RuntimeKey);

        public override string ToString() => "[" + AssetGUID + "]";
    }

    public class AssetReferenceT<TObject> : AssetReference
        where TObject : Object
    {
        public AssetReferenceT(string guid)
            : base(guid)
        {
        }

        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }
}
