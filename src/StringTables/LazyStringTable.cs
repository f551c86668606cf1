/*
 * Decodes a fixed table of 79 character-encoded strings on demand and caches each result, so
 * callers pass an integer id and get back a plain string. The static constructor runs before the
 * first lookup and builds a key from the executing assembly's public key token, along with an
 * empty cache. GetString maps the id to a slot, returns the cached string if there is one, and
 * otherwise XORs the slot's encoded characters against the key. It then stores the result in that
 * slot. Both the key and the cache are static, so every caller shares them.
 */
namespace StringTables {
    internal sealed class LazyStringTable {
        /// <summary>
        /// Holds one char per public key token byte, so its length equals the token length, and it
        /// is set once in the static constructor.
        /// </summary>
        private static readonly char[] key;

        /// <summary>
        /// Has one slot per switch case, indexed by the same value the switch uses; a null slot
        /// means that entry has not been decoded yet.
        /// </summary>
        private static readonly string[] cache;

        /// <summary>
        /// Callers pass the id already XORed with the constant below, so only ids that map back to
        /// an index from 0 to 78 reach a stored entry.
        /// </summary>
        internal static string GetString(int id) {
            // For example, an id of 0x64B7B828 gives index 3. An index outside the cache length
            // throws at the array read just below, before the switch runs, so the default branch
            // is never reached for such ids.
            int index = id ^ 0x64B7B825;
            string cached;
            // A hit returns the same string instance each time and skips both the switch and the
            // decode loop.
            if ((cached = cache[index]) != null)
                return cached;
            string encoded;
            switch (index) {
            default: encoded = null; break;
            case 0: encoded = ""; break;
            case 1: encoded = ""; break;
            case 2: encoded = ""; break;
            case 3: encoded = "\u0AD2൚ࢲඃ"; break;
            case 4: encoded = ""; break;
            case 5: encoded = ""; break;
            case 6: encoded = ""; break;
            case 7: encoded = ""; break;
            case 8: encoded = ""; break;
            case 9: encoded = "ஒ+ુൗࣇඇ"; break;
            case 10: encoded = ""; break;
            case 11: encoded = ""; break;
            case 12: encoded = ""; break;
            case 13: encoded = ""; break;
            case 14: encoded = ""; break;
            case 15: encoded = "ڸ୮ஂFૄൗࢱංی\u0B7B"; break;
            case 16: encoded = "%ૣഔ࣯ෘ"; break;
            case 17: encoded = ""; break;
            case 18: encoded = ""; break;
            case 19: encoded = ""; break;
            case 20: encoded = ""; break;
            case 21: encoded = ""; break;
            case 22: encoded = ""; break;
            case 23: encoded = ""; break;
            case 24: encoded = "%ૃഩࣉ\u0DF9"; break;
            case 25: encoded = ""; break;
            case 26: encoded = ""; break;
            case 27: encoded = ""; break;
            case 28: encoded = ""; break;
            case 29: encoded = ""; break;
            case 30: encoded = ""; break;
            case 31: encoded = "ڽ\u0B51\u0B9B'ૅിࢠඁ"; break;
            case 32: encoded = ""; break;
            case 33: encoded = ""; break;
            case 34: encoded = "ി࣏\u0DE5ۙ\u0B0D௦\""; break;
            case 35: encoded = ""; break;
            case 36: encoded = "ගۗ\u0B7C\u0B98!"; break;
            case 37: encoded = ""; break;
            case 38: encoded = ""; break;
            case 39: encoded = ""; break;
            case 40: encoded = ""; break;
            case 41: encoded = ""; break;
            case 42: encoded = ""; break;
            case 43: encoded = ""; break;
            case 44: encoded = ""; break;
            case 45: encoded = ""; break;
            case 46: encoded = ""; break;
            case 47: encoded = ""; break;
            case 48: encoded = ""; break;
            case 49: encoded = ""; break;
            case 50: encoded = ""; break;
            case 51: encoded = ""; break;
            case 52: encoded = ""; break;
            case 53: encoded = "࣐ෳڷ୬\u0B97>"; break;
            case 54: encoded = ""; break;
            case 55: encoded = "ڲଉ௦V\u0AC6"; break;
            case 56: encoded = ""; break;
            case 57: encoded = "\u0B98/ૉവ࣎"; break;
            case 58: encoded = ""; break;
            case 59: encoded = "\u0AC6ോࣘ"; break;
            case 60: encoded = ""; break;
            case 61: encoded = "ࣄ\u0D84ڡୋ"; break;
            case 62: encoded = "\u0B7C\u0BE5"; break;
            case 63: encoded = ""; break;
            case 64: encoded = ""; break;
            case 65: encoded = "\u0B9D)\u0AC6഻࣋"; break;
            case 66: encoded = "റ࣯ිژ\u0B53"; break;
            case 67: encoded = "\u0A82"; break;
            case 68: encoded = ""; break;
            case 69: encoded = ""; break;
            case 70: encoded = ""; break;
            case 71: encoded = ""; break;
            case 72: encoded = ""; break;
            case 73: encoded = ""; break;
            case 74: encoded = ""; break;
            case 75: encoded = ""; break;
            case 76: encoded = ""; break;
            case 77: encoded = ""; break;
            case 78: encoded = ""; break;
            }

            int length;
            // The output has exactly as many chars as the encoded entry, because each char is
            // decoded on its own with no padding or framing.
            char[] decoded = new char[length = encoded.Length];
            char[] keyChars = key;
            int keyLength = keyChars.Length;
            for (int i = 0; i < length; i++)
                decoded[i] = (char) (encoded[i] ^ keyChars[(i + id) % keyLength]);
            cached = new string(decoded);
            // Writing to the cache without a lock means two threads can decode the same entry at
            // once. Each writes an equal string, and the last write stays.
            cache[index] = cached;
            return cached;
        }

        /// <summary>
        /// The runtime runs this before GetString first touches key or cache, so neither field is
        /// ever read uninitialised.
        /// </summary>
        static  LazyStringTable() {
            byte[] tokenBytes;
            char[] chars;
            int count = (tokenBytes = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken()).Length;
            chars = new char[count];
            for (int i = 0; i < count; i++) {
                int value = tokenBytes[i] & 0xff;
                // The shift binds tighter than the XOR, so this is value ^ (value << 4), which
                // gives a char from 0 to 0xFFF. For example, byte 0x12 gives 0x12 ^ 0x120 = 0x132.
                chars[i] = (char) (value ^ value << 4);
            }

            key = chars;
            // Its size of 79 matches the switch cases 0 through 78. Adding an entry means raising
            // this size in step.
            cache = new string[79];
        }
    }
}
