/*
 * Runs a change on an object and returns that same object.
 */
using System;

namespace FenvaRen.App;

internal static class Extras
{
    public static T With<T>(this T item, Action<T> change)
    {
        change(item);
        return item;
    }
}
