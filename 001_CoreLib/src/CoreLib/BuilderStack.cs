/*
 * Hashes a string to a 32-bit value, returning 0 for null.
 */
namespace CoreLib {
  sealed internal class BuilderStack {
    internal static uint HideDevice(string text) {
      uint result;
      if (text == null) {
        result = 0u;
      }
      else {
        uint hash = 2166136261u;
        for (int i = 0; i < text.Length; i++) {
          // XOR each UTF-16 code unit into the hash, then multiply by the fixed constant.
          hash = (text[i] ^ hash) * 16777619u;
        }
        result = hash;
      }
      return result;
    }
  }
}
