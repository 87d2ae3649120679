using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Suggests creation names from context and remembers them for the current designer session.
/// </summary>
internal sealed class CreationNameSession
{
    private readonly Dictionary<string, Func<string>> _lastNames = [];

    public string Suggest(string type, string defaultName, Func<string, bool> exists,
        bool useDefaultName = false, bool incrementEmbeddedNumber = false)
    {
        string? result = useDefaultName || !_lastNames.TryGetValue(type, out Func<string>? getLastName) ? null : getLastName();
        string? candidate = !string.IsNullOrWhiteSpace(result) ? Increment(result, incrementEmbeddedNumber) : defaultName;
        while (exists(candidate))
            candidate = Increment(candidate, incrementEmbeddedNumber);
        return candidate;
    }

    /// <summary>
    /// Picks the start name for an input channel. An explicit <paramref name="explicitName"/>
    /// wins over <paramref name="defaultName"/> and over the remembered name; the result is
    /// still made unique against <paramref name="exists"/>.
    /// </summary>
    public string SuggestForChannel(string type, string defaultName, string? explicitName,
        Func<string, bool> exists)
    {
        bool useDefaultName = !string.IsNullOrWhiteSpace(explicitName);
        return Suggest(type, useDefaultName ? explicitName! : defaultName, exists,
            useDefaultName, false);
    }

    public void Remember(string type, string createdName) => Remember(type, () => createdName);

    public void Remember(string type, Func<string> currentName) => _lastNames[type] = currentName;

    public void Clear() => _lastNames.Clear();

    private static string Increment(string name, bool incrementEmbeddedNumber)
    {
        // Skip trailing text to find an embedded number
        int endOfText = name.Length;
        if (incrementEmbeddedNumber)
        {
            while (endOfText > 0)
            {
                var c = name[endOfText - 1];
                if (c >= '0' && c <= '9')
                    break;
                endOfText--;
            }

            if (endOfText == 0)
                return name + '1';
        }

        int startOfNumber = endOfText;
        while (startOfNumber > 0)
        {
            var c = name[startOfNumber - 1];
            if (c < '0' || c > '9')
                break;
            startOfNumber--;
        }

        if (startOfNumber == endOfText)
            return name + '1';

        string number = name.Substring(startOfNumber, endOfText - startOfNumber);
        BigInteger incrementedNumber = BigInteger.Parse(number, CultureInfo.InvariantCulture) + 1;
        string paddedNumber = incrementedNumber.ToString(CultureInfo.InvariantCulture).PadLeft(number.Length, '0');
        return name[..startOfNumber] + paddedNumber + name[endOfText..];
    }
}
