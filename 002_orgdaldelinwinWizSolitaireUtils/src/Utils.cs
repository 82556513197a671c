using System;
using System.IO;

namespace org.daldelin.win.WizSolitaire.Utils {
    class Utils {

        /// <summary>
        /// Read a big endian integer from a BinaryReader
        /// </summary>
        /// <param name="reader">BinaryReader</param>
        /// <returns>Integer from stream</returns>
        internal static int ReadIntBE(BinaryReader reader) {
            // Bytes are reversed on little-endian hosts, so 00 00 01 02 reads as 258. Near the end
            // of the stream fewer bytes come back and the conversion throws.
            byte[] value = reader.ReadBytes(4);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(value);
            }
            return BitConverter.ToInt32(value, 0);
        }

        /// <summary>
        /// Read a big endian short from a BinaryReader
        /// </summary>
        /// <param name="reader">BinaryReader</param>
        /// <returns>Short from stream</returns>
        internal static short ReadShortBE(BinaryReader reader) {
            // Same as ReadIntBE for two bytes: 01 02 reads as 258.
            byte[] value = reader.ReadBytes(2);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(value);
            }
            return BitConverter.ToInt16(value, 0);
        }
    }
}
