/*
 * Runs an action with a depth counter raised, so SideEffectsSuppressed stays true throughout,
 * across nested calls and even if the action throws.
 */
using System;

namespace GalvoLia;

internal static class ItemFlow
{
    private static int _depth;

    public static bool SideEffectsSuppressed => _depth > 0;

    public static void RunSuppressed(Action action)
    {
        _depth++;
        try
        {
            action();
        }
        finally
        {
            _depth--;
        }
    }
}
