namespace BrineLio.Protocol.Albion;

/// <summary>
/// Internal helpers for reading the dynamically-typed parameter dictionaries Photon
/// events arrive as. Event payloads are plain <c>object</c>-valued dictionaries, and
/// a key may hold either a scalar or an array, which is why the readers here accept
/// both. Shared by the event and the operation decoding of
/// <see cref="AlbionMessageDecoder"/> so neither duplicates the unboxing rules.
/// </summary>
internal static class ParameterReader
{
    /// <summary>Reads an integral value widening to <see cref="long"/>.</summary>
    public static bool TryGetInt64(IReadOnlyDictionary<byte, object> parameters, byte key, out long value)
    {
        if (parameters.TryGetValue(key, out object? raw))
        {
            // Fails when the key holds a non-integral type, such as a float or an array.
            return TryConvertToInt64(raw, out value);
        }

        // Absent key: value is 0 and false is returned, so callers must check the result rather
        // than the value.
        value = 0;
        return false;
    }

    /// <summary>Reads a numeric value widening to <see cref="double"/>.</summary>
    public static bool TryGetDouble(IReadOnlyDictionary<byte, object> parameters, byte key, out double value)
    {
        if (parameters.TryGetValue(key, out object? raw))
        {
            // Integers are accepted too, so a count sent as int still reads as a double.
            return TryConvertToDouble(raw, out value);
        }

        value = 0;
        return false;
    }

    /// <summary>Reads a Guid carried as a 16-byte blob.</summary>
    public static bool TryGetGuid(IReadOnlyDictionary<byte, object> parameters, byte key, out Guid value)
    {
        // Only a blob of exactly 16 bytes counts; a longer packed blob is left to FirstGuidArray.
        if (parameters.TryGetValue(key, out object? raw) && raw is byte[] { Length: 16 } bytes)
        {
            value = new Guid(bytes);
            return true;
        }

        // Guid.Empty on failure; the return value, not the Guid, tells whether anything was read.
        value = Guid.Empty;
        return false;
    }

    /// <summary>Reads a non-empty string.</summary>
    public static bool TryGetString(IReadOnlyDictionary<byte, object> parameters, byte key, out string value)
    {
        // An empty string is reported as missing, the same as an absent key.
        if (parameters.TryGetValue(key, out object? raw) && raw is string { Length: > 0 } text)
        {
            value = text;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>The length of a packed-array parameter, or <see langword="null"/> when the parameter is absent or not an array.</summary>
    public static int? ArrayLength(IReadOnlyDictionary<byte, object> parameters, byte key)
    {
        // A byte[] is rejected because a 16-byte blob is a single GUID, so a GUID parameter yields
        // null rather than a length of 16.
        if (parameters.TryGetValue(key, out object? raw) && raw is Array array and not byte[]) // a byte[] is a single GUID, not a packed array
        {
            return array.Length;
        }

        return null;
    }

    /// <summary>Element <paramref name="index"/> of an array parameter, or its scalar value when the parameter is not an array; <see langword="null"/> when the parameter is absent or the index is out of range.</summary>
    public static object? ElementOrScalar(IReadOnlyDictionary<byte, object> parameters, byte key, int index)
    {
        if (!parameters.TryGetValue(key, out object? raw))
        {
            return null;
        }

        if (raw is not Array array)
        {
            // A scalar is returned for every index, letting one value stand for all rows of a
            // packed array.
            return raw;
        }

        // An index past the end yields null instead of throwing, so callers can walk several
        // arrays of different lengths with one index.
        return index < array.Length ? array.GetValue(index) : null;
    }

    /// <summary>
    /// Whether a string parameter is shaped like an Albion character name rather than a
    /// protocol type tag: 3-16 ASCII letters/digits.
    /// </summary>
    public static bool LooksLikeCharacterName(string text)
        => text.Length is >= 3 and <= 16 && text.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Every parameter value in key order, skipping the reserved keys 252 and 253.
    /// </summary>
    private static IEnumerable<object> ByKey(IReadOnlyDictionary<byte, object> parameters)
        => parameters
            .Where(entry => entry.Key is not (252 or 253))
            .OrderBy(entry => entry.Key)
            .Select(entry => entry.Value);

    /// <summary>An equipment loadout stored as an array parameter of up to 10 slots.</summary>
    public static Equipment? Equipment(IReadOnlyDictionary<byte, object> parameters, byte key)
    {
        // A string[] is not a loadout; an empty array also yields null rather than an all-zero
        // loadout.
        if (parameters.GetValueOrDefault(key) is not Array array || array.Length == 0 || array is string[])
        {
            return null;
        }

        // Anything past the tenth element is ignored; an array of 3 gives three slots.
        int[] slots = new int[Math.Min(array.Length, 10)];
        for (int slot = 0; slot < slots.Length; slot++)
        {
            // Non-integral, zero, negative or larger-than-int values all become 0, so a slot of -1
            // or 5000000000 reads as empty.
            slots[slot] = TryConvertToInt64(array.GetValue(slot), out long value) && value is > 0 and <= int.MaxValue
                ? (int)value
                : 0;
        }

        return BrineLio.Protocol.Albion.Equipment.FromSlots(slots);
    }

    /// <returns>The first non-empty string array (or object array holding only strings) whose
    /// every element is shaped like a character name.</returns>
    public static string[]? FirstStringArray(IReadOnlyDictionary<byte, object> parameters)
        => ByKey(parameters)
            .Select(value => value switch
            {
                string[] strings => strings,
                object[] { Length: > 0 } items when items.All(item => item is string) => items.Cast<string>().ToArray(),
                _ => null,
            })
            .FirstOrDefault(strings => strings is { Length: > 0 } && strings.All(LooksLikeCharacterName));

    /// <returns>The first parameter holding exactly <paramref name="length"/> Guids, either as an
    /// array of 16-byte blobs or as one packed blob of <c>16 * length</c> bytes.</returns>
    public static Guid[]? FirstGuidArray(IReadOnlyDictionary<byte, object> parameters, int length)
        => ByKey(parameters)
            .Select(value => value switch
            {
                object[] items when items.Length == length && items.All(item => item is byte[] { Length: 16 })
                    => items.Select(item => new Guid((byte[])item)).ToArray(),
                byte[] packed when length > 0 && packed.Length == 16 * length
                    => Enumerable.Range(0, length).Select(index => new Guid(packed.AsSpan(16 * index, 16))).ToArray(),
                _ => null,
            })
            .FirstOrDefault(guids => guids is not null);

    /// <returns>The <i>first</i> string shaped like an Albion character name, in key order.</returns>
    public static string? FirstCharacterName(IReadOnlyDictionary<byte, object> parameters)
        => ByKey(parameters).OfType<string>().FirstOrDefault(LooksLikeCharacterName);

    /// <returns>The <i>first</i> 16-byte blob, in key order, decoded as a Guid.</returns>
    public static Guid? FirstGuid(IReadOnlyDictionary<byte, object> parameters)
        => ByKey(parameters).OfType<byte[]>()
            .Where(bytes => bytes.Length == 16)
            .Select(bytes => (Guid?)new Guid(bytes))
            .FirstOrDefault();

    /// <summary>Converts a boxed integral value of up to 32 bits, or a <see cref="long"/>, to <see cref="long"/>.</summary>
    public static bool TryConvertToInt64(object? raw, out long value)
    {
        // A ulong is not matched and fails, since values above long.MaxValue would not fit; a uint
        // always fits and widens unchanged.
        switch (raw)
        {
            case byte number:
                value = number;
                return true;
            case sbyte number:
                value = number;
                return true;
            case short number:
                value = number;
                return true;
            case ushort number:
                value = number;
                return true;
            case int number:
                value = number;
                return true;
            case uint number:
                value = number;
                return true;
            case long number:
                value = number;
                return true;
            // Decimal, floating-point, string, null and array values all fail here with value 0.
            default:
                value = 0;
                return false;
        }
    }

    /// <summary>Converts a boxed floating-point or integral value to <see cref="double"/>.</summary>
    public static bool TryConvertToDouble(object? raw, out double value)
    {
        switch (raw)
        {
            case float number:
                value = number;
                return true;
            case double number:
                value = number;
                return true;
            default:
                // Delegating keeps one set of integral rules; on failure integer is 0, so value is
                // 0 too.
                bool converted = TryConvertToInt64(raw, out long integer);
                value = integer;
                return converted;
        }
    }
}
