/*
 * Turns an integer id into a cached string. The id is XORed with a fixed constant to get a slot.
 * That slot's stored characters are XORed one by one with a key built from the executing
 * assembly's public key token. The result is kept in a static array, so later calls for the same
 * slot return the stored string without decoding again. The static constructor builds the key
 * before the first DecodeEntry call runs. Because the key comes from the assembly's identity, the
 * decoded text depends on the key the assembly is signed with.
 */
using System;
using System.Reflection;

namespace StringTables
{
    internal sealed class StringPoolOne
    {
        /// <summary>
        /// One slot per switch case, 0 through 91. A null slot has not been decoded yet. An index
        /// outside 0..91 throws IndexOutOfRangeException at the lookup in DecodeEntry, before the
        /// switch is reached.
        /// </summary>
        private static readonly string[] cache = new string[92];
        /// <summary>
        /// Decoding key with one char per byte of the public key token. It is set only in the
        /// static constructor and read by every DecodeEntry call.
        /// </summary>
        private static readonly Char[] keyChars;

        /// <summary>
        /// Runs once, before the first DecodeEntry call, so keyChars is always set when decoding
        /// starts.
        /// </summary>
        static StringPoolOne()
        {
            // The token is normally eight bytes for a strong-named assembly. The key length, and
            // with it the cycle of key positions used in decoding, therefore follows the signing
            // key.
            byte[] public_key = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
            Int32 public_key_length = public_key.Length;
            Char[] key = new Char[public_key_length];
            for (Int32 i = 0; i < public_key_length; ++i)
            {
                Int32 b = public_key[i] & 0xFF;
                // Spreads each byte over twelve bits. For b = 0xAB, b << 4 = 0xAB0, and 0xAB0 ^
                // 0x0AB = 0xA1B. The largest result, 0xFF0 ^ 0x0FF = 0xF0F, still fits in a Char.
                key[i] = (Char)(b ^ (b << 4));
            }
            keyChars = key;
        }

        /// <summary>
        /// Returns the decoded string for id. The caller passes the XORed form of the slot number,
        /// not the slot number itself.
        /// </summary>
        internal static String DecodeEntry(Int32 id)
        {
            // XOR is its own inverse, so a caller wanting slot s passes s ^ 0x64B7B825 and gets s
            // back here. For slot 0 the caller passes 0x64B7B825 itself.
            Int32 index = id ^ 0x64B7B825;
            String @string = cache[index];
            // Only an undecoded slot goes through the switch and the XOR loop. Later calls return
            // the cached string directly.
            if (@string == null)
            {
                // Each case supplies the stored, still-encoded characters for one slot. Decoding
                // happens after the switch for whichever case matched.
                switch (index)
                {
                    case 0: @string = ""; break;
                    case 1: @string = "ஐ3ૈള"; break;
                    case 2: @string = ""; break;
                    case 3: @string = ""; break;
                    case 4: @string = ""; break;
                    case 5: @string = ""; break;
                    case 6: @string = ""; break;
                    case 7: @string = "کଌ௦M"; break;
                    case 8: @string = ""; break;
                    case 9: @string = "\u0B9B#ૄ"; break;
                    case 10: @string = "നࣁ\u0DE1"; break;
                    case 11: @string = ""; break;
                    case 12: @string = ""; break;
                    case 13: @string = ""; break;
                    case 14: @string = ""; break;
                    case 15: @string = ""; break;
                    case 16: @string = ""; break;
                    case 17: @string = ""; break;
                    case 18: @string = ""; break;
                    case 19: @string = "ૃബࣔ"; break;
                    case 20: @string = "\u0DF0۔\u0B00௧Vુ"; break;
                    case 21: @string = ""; break;
                    case 22: @string = ""; break;
                    case 23: @string = "ں\u0B59ஸ\t૬"; break;
                    case 24: @string = ""; break;
                    case 25: @string = "\u0B84'ૄ"; break;
                    case 26: @string = ""; break;
                    case 27: @string = ""; break;
                    case 28: @string = ""; break;
                    case 29: @string = ""; break;
                    case 30: @string = ""; break;
                    case 31: @string = ""; break;
                    case 32: @string = ""; break;
                    case 33: @string = ""; break;
                    case 34: @string = ""; break;
                    case 35: @string = ""; break;
                    case 36: @string = ""; break;
                    case 37: @string = ""; break;
                    case 38: @string = ""; break;
                    case 39: @string = "ڴ୪\u0B81"; break;
                    case 40: @string = ""; break;
                    case 41: @string = ""; break;
                    case 42: @string = ""; break;
                    case 43: @string = "ઢ"; break;
                    case 44: @string = "\u0DF5ګଊ"; break;
                    case 45: @string = ""; break;
                    case 46: @string = ""; break;
                    case 47: @string = ""; break;
                    case 48: @string = ""; break;
                    case 49: @string = ""; break;
                    case 50: @string = ""; break;
                    case 51: @string = ""; break;
                    case 52: @string = "\u0DF5ګ୯"; break;
                    case 53: @string = ""; break;
                    case 54: @string = ""; break;
                    case 55: @string = ""; break;
                    case 56: @string = ""; break;
                    case 57: @string = "அ\t૬ഃ࣒\u0DD7ڎ"; break;
                    case 58: @string = ""; break;
                    case 59: @string = "\u0AD1വ࣎෯"; break;
                    case 60: @string = ""; break;
                    case 61: @string = "࣐ෳڿ"; break;
                    case 62: @string = ""; break;
                    case 63: @string = ""; break;
                    case 64: @string = "(ે഼"; break;
                    case 65: @string = "ஓSલൊࢰ"; break;
                    case 66: @string = "ിࢵංۉଈ"; break;
                    case 67: @string = "ે൏ࢷආۉ"; break;
                    case 68: @string = "ෳہଌ௦V"; break;
                    case 69: @string = "ࣄඃۉଈ௦"; break;
                    case 70: @string = "\u0B7C௮V"; break;
                    case 71: @string = "ڶ୪ஐ"; break;
                    case 72: @string = "#ય൏ࢰආ"; break;
                    case 73: @string = "ஓKશ൏ࢰ"; break;
                    case 74: @string = "ാࢲආۉ"; break;
                    case 75: @string = "ુ൏ࢰ\u0D80ۉ୯\u0B8C"; break;
                    case 76: @string = "ෳ۔ଌ௧V"; break;
                    case 77: @string = "ࣄඅڡ"; break;
                    case 78: @string = "୫ஆSષൊࣕ෬"; break;
                    case 79: @string = "ڲ\u0B7Cக"; break;
                    case 80: @string = ""; break;
                    case 81: @string = ""; break;
                    case 82: @string = ""; break;
                    case 83: @string = "\u0AB1഼࣒"; break;
                    case 84: @string = ""; break;
                    case 85: @string = "࣍\u0DF9ڪ"; break;
                    case 86: @string = ""; break;
                    case 87: @string = ""; break;
                    case 88: @string = ""; break;
                    case 89: @string = "ச#ૃ഼"; break;
                    case 90: @string = "഻ࣰෂڌୋ௶Tર"; break;
                    case 91: @string = ""; break;
                    default: @string = null; break;
                }
                // Works on a char array copy, since a String cannot be changed in place.
                Char[] chars = @string.ToCharArray();
                Int32 chars_length = chars.Length;
                Char[] key = keyChars;
                Int32 key_length = key.Length;
                for (Int32 i = 0; i < chars_length; ++i)
                    chars[i] = (Char)(chars[i] ^ key[(i + id) % key_length]);
                @string = new String(chars);
                // Storing the decoded string lets the null check above skip this work on the next
                // call for the same slot.
                cache[index] = @string;
            }
            return @string;
        }
    }
}
