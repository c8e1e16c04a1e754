namespace VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;

using System.Collections.Generic;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

/// <summary>Provides extension methods for <see cref="IDictionary{TKey, TValue}" /> instances.</summary>
public static class DictionaryExtensions
{
    /// <summary>Gets the value of the specified key or the specified default value if a value with the specified key doesn't exist.</summary>
    /// <typeparam name="TKey">The type of the keys of <paramref name="dictionary" />.</typeparam>
    /// <typeparam name="TValue">The type of the values of <paramref name="dictionary" />.</typeparam>
    /// <param name="dictionary">The dictionary to search for the specified <paramref name="key" /> value.</param>
    /// <param name="key">The key of the value to get.</param>
    /// <param name="defaultValue">The default value to return if a value with the specified key doesn't exist.</param>
    /// <returns>The value of the specified key or the specified default value if a value with the specified key doesn't exist.</returns>
    /// <exception cref="System.ArgumentNullException">
    ///   <para><paramref name="dictionary" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
    {
        // Only the dictionary is required; a null key is handled below instead of throwing.
        ArgumentChecker.CheckNull(dictionary, "dictionary");
        // TryGetValue throws on a null key, so the null test comes first and a null key returns
        // defaultValue like any missing key.
        return (key != null) && dictionary.TryGetValue(key, out var result) ? result : defaultValue;
    }
}
