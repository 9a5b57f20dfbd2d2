namespace Forge.Engine.Crypto;

/// <summary>
/// The hash of a file name, through a 256-entry lookup table.
/// </summary>
public static class FileNameHash
{
    public static uint Compute(string text, ReadOnlySpan<byte> lut)
    {
        if (lut.Length != 256)
        {
            throw new ArgumentException("the hash table holds 256 entries", nameof(lut));
        }

        uint hash = 0;
        foreach (char ch in text)
        {
            // a character beyond the table has no entry in it
            if (ch > 0xFF)
            {
                // Any character above 0xFF throws, so a name with such a character cannot be
                // hashed.
                throw new ArgumentException($"'{ch}' is outside the hash table", nameof(text));
            }

            // Every operation wraps modulo 2³² in unchecked uint arithmetic. An empty text gives
            // hash 0, and so the final result 0.
            uint tmp = 1025u * (lut[ch] + hash);
            hash = (tmp >> 6) ^ tmp;
        }

        // This is a final mixing step after the loop over the characters.
        var h = 9u * hash;
        return 32769u * ((h >> 11) ^ h);
    }
}
