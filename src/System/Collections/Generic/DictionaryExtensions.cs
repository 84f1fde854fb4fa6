/*
 * Adds lookup-with-fallback and add-if-absent helpers to Dictionary, each built on one lookup call
 * followed by at most one write.
 */
namespace System.Collections.Generic;

public static class DictionaryExtensions
{
    public static TValue GetValueOrDefault<TKey, TValue>(
        this Dictionary<TKey, TValue> dictionary,
        TKey key,
        TValue defaultValue = default)
    {
        return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }

    public static bool TryAdd<TKey, TValue>(
        this Dictionary<TKey, TValue> dictionary,
        TKey key,
        TValue value)
    {
        // An existing key keeps its value and yields false; only a missing key is written, so the
        // indexer below never overwrites.
        if (dictionary.ContainsKey(key))
            return false;

        dictionary[key] = value;
        return true;
    }
}
