/*
 * Decodes strings for a second, 66-slot table by the same steps as StringPoolOne. The id is XORed
 * with the same constant to find a slot. The slot's stored characters are XORed with a key derived
 * from the executing assembly's public key token. The decoded result is cached in a static array.
 * This class keeps its own key and cache fields, built independently but from the same token by
 * the same formula. Ids passed to DecodeEntryAlt must map to slots 0 through 65.
 */
using System;
using System.Reflection;

namespace StringTables
{
    internal sealed class StringPoolTwo
    {
        /// <summary>
        /// Slots 0 through 65, matching the switch cases. A null slot has not been decoded yet. An
        /// index outside that range throws IndexOutOfRangeException at the lookup in
        /// DecodeEntryAlt.
        /// </summary>
        private static readonly string[] cache = new string[66];
        /// <summary>
        /// Built once by the static constructor from the same token and formula as StringPoolOne,
        /// so both pools hold equal key characters.
        /// </summary>
        private static readonly Char[] keyChars;

        /// <summary>
        /// The runtime finishes this constructor before the first DecodeEntryAlt call, so the key
        /// is ready whenever decoding begins.
        /// </summary>
        static StringPoolTwo()
        {
            byte[] public_key = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
            Int32 public_key_length = public_key.Length;
            Char[] key = new Char[public_key_length];
            for (Int32 i = 0; i < public_key_length; ++i)
            {
                Int32 b = public_key[i] & 0xFF;
                // Same twelve-bit spread as StringPoolOne: b = 0x1F gives 0x1F0 ^ 0x01F = 0x1EF.
                key[i] = (Char)(b ^ (b << 4));
            }
            keyChars = key;
        }

        /// <summary>
        /// Takes the XORed form of a slot number and returns that slot's decoded text, decoding it
        /// only on the first request.
        /// </summary>
        internal static String DecodeEntryAlt(Int32 id)
        {
            // Uses the same constant as StringPoolOne. Slot 65 (0x41) is therefore requested with
            // id 0x64B7B864, since 0x25 ^ 0x41 = 0x64.
            Int32 index = id ^ 0x64B7B825;
            String @string = cache[index];
            if (@string == null)
            {
                // Each case holds the encoded characters for one slot. The XOR loop below decodes
                // whichever case matched.
                switch (index)
                {
                    case 0: @string = ""; break;
                    case 1: @string = ""; break;
                    case 2: @string = ""; break;
                    case 3: @string = ""; break;
                    case 4: @string = ""; break;
                    case 5: @string = "࣐\u0D80یଓ"; break;
                    case 6: @string = "୰௶Tલ"; break;
                    case 7: @string = ""; break;
                    case 8: @string = "0યശࣕ෮ۙଉ"; break;
                    case 9: @string = ""; break;
                    case 10: @string = ""; break;
                    case 11: @string = ""; break;
                    case 12: @string = "\u0DF0۔\u0B0D௧Vુ"; break;
                    case 13: @string = ""; break;
                    case 14: @string = ""; break;
                    case 15: @string = ""; break;
                    case 16: @string = ""; break;
                    case 17: @string = ""; break;
                    case 18: @string = ""; break;
                    case 19: @string = ""; break;
                    case 20: @string = "\u0DF7گ୬"; break;
                    case 21: @string = ""; break;
                    case 22: @string = ""; break;
                    case 23: @string = ""; break;
                    case 24: @string = ""; break;
                    case 25: @string = "க\u0007૬ക࣮"; break;
                    case 26: @string = ""; break;
                    case 27: @string = ""; break;
                    case 28: @string = ""; break;
                    case 29: @string = ""; break;
                    case 30: @string = ""; break;
                    case 31: @string = "ں\u0B79அ/્"; break;
                    case 32: @string = "#\u0ADAൗ࣐ඃۉ\u0B0D"; break;
                    case 33: @string = ""; break;
                    case 34: @string = ""; break;
                    case 35: @string = ""; break;
                    case 36: @string = ""; break;
                    case 37: @string = ""; break;
                    case 38: @string = ""; break;
                    case 39: @string = ""; break;
                    case 40: @string = ""; break;
                    case 41: @string = ""; break;
                    case 42: @string = ""; break;
                    case 43: @string = ""; break;
                    case 44: @string = ""; break;
                    case 45: @string = "࣍\u0DFB"; break;
                    case 46: @string = "ଘ"; break;
                    case 47: @string = ""; break;
                    case 48: @string = ""; break;
                    case 49: @string = "\u0B98/ૉവ࣎"; break;
                    case 50: @string = "ാࢶආ"; break;
                    case 51: @string = "ેൗࢴආۉ"; break;
                    case 52: @string = "ෳ۔୨௧"; break;
                    case 53: @string = "ࣅඛۈ"; break;
                    case 54: @string = "\u0B7B\u0BE1Vવൊࣗ෬"; break;
                    case 55: @string = "ڪ୨\u0BE5Sલ"; break;
                    case 56: @string = ""; break;
                    case 57: @string = "\u0B9D)\u0AC6഻࣋"; break;
                    case 58: @string = "ഹࣆ\u0DE0"; break;
                    case 59: @string = "\u0ACA\u0D49ࣄ"; break;
                    case 60: @string = "ෲں\u0B7A\u0BE4"; break;
                    case 61: @string = ""; break;
                    case 62: @string = ""; break;
                    case 63: @string = "ڸୈ\u0BA2\u0013૱൚ࢵංڪ"; break;
                    case 64: @string = ""; break;
                    case 65: @string = ""; break;
                    default: @string = null; break;
                }
                Char[] chars = @string.ToCharArray();
                Int32 chars_length = chars.Length;
                Char[] key = keyChars;
                Int32 key_length = key.Length;
                for (Int32 i = 0; i < chars_length; ++i)
                    chars[i] = (Char)(chars[i] ^ key[(i + id) % key_length]);
                @string = new String(chars);
                // Later calls for this slot return the stored string from the null check above
                // without rerunning the loop.
                cache[index] = @string;
            }
            return @string;
        }
    }
}
