// Stand-in for the Wwise sound engine binding (global namespace): initialised by the host side,
// loads banks from their bytes under new ids and keeps every posted event; it plays nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

public enum AKRESULT
{
    AK_NotImplemented = 0,
    AK_Success = 1,
    AK_Fail = 2,
    AK_InvalidParameter = 31,
    AK_BankNotLoadedYet = 44,
}

public static class AkSoundEngine
{
    private static bool _initialized;
    private static uint _nextBankId = 1;
    private static uint _nextPlayingId = 1;
    private static readonly Dictionary<uint, byte[]> Banks = new Dictionary<uint, byte[]>();
    private static readonly List<(string eventName, ulong gameObjectId, uint playingId)> Posted = new List<(string, ulong, uint)>();

    /// <summary>Host side: the game brings the sound engine up at start.</summary>
    public static AKRESULT Init()
    {
        _initialized = true;
        return AKRESULT.AK_Success;
    }

    /// <summary>Host side: shuts the engine down; loaded banks and the posted list are dropped.</summary>
    public static void Term()
    {
        _initialized = false;
        Banks.Clear();
        Posted.Clear();
    }

    public static bool IsInitialized() => _initialized;

    /// <summary>Events posted so far, in order, with the id of the object and the playing id.</summary>
    public static IReadOnlyList<(string eventName, ulong gameObjectId, uint playingId)> PostedEvents => Posted;

    public static AKRESULT LoadBankMemoryCopy(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
    {
        out_bankID = 0;
        if (!_initialized)
        {
            return AKRESULT.AK_Fail;
        }

        if (in_pInMemoryBankPtr == IntPtr.Zero || in_uInMemoryBankSize == 0)
        {
            return AKRESULT.AK_InvalidParameter;
        }

        byte[] copy = new byte[in_uInMemoryBankSize];
        Marshal.Copy(in_pInMemoryBankPtr, copy, 0, copy.Length);
        out_bankID = _nextBankId++;
        Banks[out_bankID] = copy;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnloadBank(uint in_bankID, IntPtr in_pInMemoryBankPtr)
    {
        if (!_initialized)
        {
            return AKRESULT.AK_Fail;
        }

        return Banks.Remove(in_bankID) ? AKRESULT.AK_Success : AKRESULT.AK_BankNotLoadedYet;
    }

    /// <summary>Posts an event on a game object; returns the playing id, 0 when the engine is down.</summary>
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        return PostEvent(in_pszEventName, in_gameObjectID ? (ulong)in_gameObjectID.GetInstanceID() : ulong.MaxValue);
    }

    /// <summary>Posts an event on an object id (ulong.MaxValue: no object).</summary>
    public static uint PostEvent(string in_pszEventName, ulong in_gameObjectID)
    {
        if (!_initialized || string.IsNullOrEmpty(in_pszEventName))
        {
            return 0;
        }

        uint playingId = _nextPlayingId++;
        Posted.Add((in_pszEventName, in_gameObjectID, playingId));
        return playingId;
    }
}
