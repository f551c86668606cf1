/*
 * Keeps a second on-demand table of 83 encoded strings, using the same scheme: an id is XORed with
 * a constant to pick a slot, decoded once against a key and kept for later calls. The key is built
 * in the static constructor from the executing assembly's public key token, with each byte widened
 * to a char and mixed with a shifted copy of itself. The cache starts empty, and each lookup fills
 * one slot. The XOR constant is the same as in LazyStringTable, so the same id selects the same
 * slot number in both classes, but the two tables differ in size and content.
 */
namespace StringTables {
    internal sealed class LazyStringTableAlt {
        /// <summary>
        /// Built once from the public key token bytes, with one char per byte, and shared by every
        /// call.
        /// </summary>
        private static readonly char[] key;

        /// <summary>
        /// Slot i caches the decoded text for switch case i. A slot stays null until its first
        /// lookup.
        /// </summary>
        private static readonly string[] cache;

        internal static string GetString(int id) {
            // For example, id 0x64B7B825 XOR 0x64B7B825 gives index 0. Valid indexes run from 0 to
            // 82, and any other index throws at the cache read here.
            int index = id ^ 0x64B7B825;
            string cached;
            // Once an entry is decoded, every later call for the same id returns the stored
            // instance without running the loop again.
            if ((cached = cache[index]) != null)
                return cached;
            string encoded;
            // Only the index chooses the entry here. The original id still matters in the decode
            // loop below.
            switch (index) {
            default: encoded = null; break;
            case 0: encoded = ""; break;
            case 1: encoded = ""; break;
            case 2: encoded = ""; break;
            case 3: encoded = "નൔࢪ"; break;
            case 4: encoded = "\u0DFEۙଊ\u0BE3"; break;
            case 5: encoded = ""; break;
            case 6: encoded = "\u0B12௸+ે഼"; break;
            case 7: encoded = ""; break;
            case 8: encoded = ""; break;
            case 9: encoded = ""; break;
            case 10: encoded = ""; break;
            case 11: encoded = ""; break;
            case 12: encoded = ""; break;
            case 13: encoded = ""; break;
            case 14: encoded = "\u0B79\u0B802"; break;
            case 15: encoded = ""; break;
            case 16: encoded = ""; break;
            case 17: encoded = "க\u0007૬ക࣮"; break;
            case 18: encoded = ""; break;
            case 19: encoded = ""; break;
            case 20: encoded = ""; break;
            case 21: encoded = ""; break;
            case 22: encoded = ""; break;
            case 23: encoded = "ں\u0B79அ/્"; break;
            case 24: encoded = "7\u0AD4ൗ࣒ඃۈ"; break;
            case 25: encoded = ""; break;
            case 26: encoded = ""; break;
            case 27: encoded = ""; break;
            case 28: encoded = ""; break;
            case 29: encoded = "ࢷඁۉ୭\u0B8C"; break;
            case 30: encoded = ""; break;
            case 31: encoded = "ۙ"; break;
            case 32: encoded = "Lબഷ࣒\u0DE1"; break;
            case 33: encoded = ""; break;
            case 34: encoded = ""; break;
            case 35: encoded = "\u0ACFശࣔආ"; break;
            case 36: encoded = "ගۗ\u0B7B\u0B84T"; break;
            case 37: encoded = ""; break;
            case 38: encoded = ""; break;
            case 39: encoded = ""; break;
            case 40: encoded = ""; break;
            case 41: encoded = ""; break;
            case 42: encoded = ""; break;
            case 43: encoded = ""; break;
            case 44: encoded = "ගۗ\u0B7B\u0B841"; break;
            case 45: encoded = ""; break;
            case 46: encoded = ""; break;
            case 47: encoded = ""; break;
            case 48: encoded = ""; break;
            case 49: encoded = ""; break;
            case 50: encoded = ""; break;
            case 51: encoded = ""; break;
            case 52: encoded = ""; break;
            case 53: encoded = ""; break;
            case 54: encoded = "\u0B12௸\u0016૧ജ"; break;
            case 55: encoded = ""; break;
            case 56: encoded = "-ળോࢰෲ"; break;
            case 57: encoded = "\u0BFCHૌിࣆ"; break;
            case 58: encoded = ""; break;
            case 59: encoded = "\u0AC6൏ࢰ"; break;
            case 60: encoded = "ගۗୗத\0"; break;
            case 61: encoded = ""; break;
            case 62: encoded = "\u0B7C\u0BE4.૱"; break;
            case 63: encoded = ""; break;
            case 64: encoded = "\"રഢ"; break;
            case 65: encoded = "ஓK\u0AB1ൊࢰ"; break;
            case 66: encoded = "ിࢭඃۈଈ"; break;
            case 67: encoded = ""; break;
            case 68: encoded = "ගۗ୳ஒ%"; break;
            case 69: encoded = ""; break;
            case 70: encoded = ""; break;
            case 71: encoded = ""; break;
            case 72: encoded = "Lબഷ࣏\u0DE5"; break;
            case 73: encoded = ""; break;
            case 74: encoded = ""; break;
            case 75: encoded = ""; break;
            case 76: encoded = ""; break;
            case 77: encoded = ""; break;
            case 78: encoded = ""; break;
            case 79: encoded = "ڸୈ\u0BA2\u0013૱൚ࢷඃڪ"; break;
            case 80: encoded = ""; break;
            case 81: encoded = ""; break;
            case 82: encoded = ""; break;
            }

            int length;
            // Decoding keeps the length, so an N-char entry yields an N-char string.
            char[] decoded = new char[length = encoded.Length];
            char[] keyChars = LazyStringTableAlt.key;
            int keyLength = keyChars.Length;
            for (int i = 0; i < length; i++)
                decoded[i] = (char) (encoded[i] ^ keyChars[(i + id) % keyLength]);
            cached = new string(decoded);
            // This cache write has no lock. Concurrent first calls for the same id may each decode
            // and store equal text, and later calls read whichever write landed last.
            cache[index] = cached;
            return cached;
        }

        /// <summary>
        /// The runtime runs this static constructor once, before the first access to key or cache.
        /// Both fields are readonly, so they can only be assigned here.
        /// </summary>
        static  LazyStringTableAlt() {
            byte[] tokenBytes;
            char[] chars;
            // The token comes from the assembly that contains this class, so the key is tied to
            // how that assembly is signed.
            int count = (tokenBytes = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken()).Length;
            chars = new char[count];
            for (int i = 0; i < count; i++) {
                int value = tokenBytes[i] & 0xff;
                // Each byte from 0 to 255 becomes value ^ (value << 4), which lies in 0 to 0xFFF.
                // For example, 0x01 becomes 0x11 and 0xFF becomes 0xF0F.
                chars[i] = (char) (value ^ value << 4);
            }

            key = chars;
            // Its size of 83 covers switch cases 0 through 82. It must grow if new cases are
            // added.
            cache = new string[83];
        }
    }
}
