// Stand-in for Unity's Addressables: loads answer at once with the object the host side registered
// under the key; an unknown key (or one of another type) fails with a null result.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Host side: makes obj the answer for key.</summary>
        public static void Register(string key, Object obj) => Assets[key] = obj;

        /// <summary>Host side: forgets every registered asset.</summary>
        public static void Clear() => Assets.Clear();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string text = key?.ToString();
            if (text != null && Assets.TryGetValue(text, out Object found) && found is TObject result)
            {
                return new AsyncOperationHandle<TObject>(result, AsyncOperationStatus.Succeeded, null);
            }

            var error = new InvalidKeyException($"No asset of type {typeof(TObject).Name} registered under key '{text}'.");
            return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed, error);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
        }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(string message)
            : base(message)
        {
        }
    }
}
