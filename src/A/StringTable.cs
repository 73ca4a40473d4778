/*
 * Loads a byte table once in the static constructor and reads length-prefixed UTF-16 strings from
 * it by offset. The resource name is kept base64-encoded, decoded as UTF-8, opened with
 * GetManifestResourceStream and handed with 97 to THE.I, whose result becomes data.
 */
namespace A
{
    using System;
    using System.IO;
    using System.Text;

    internal class StringTable
    {
        internal static readonly byte[] data;

        static StringTable() {
            if (StringTable.data == null) {
                string text = "RGV2aWNlTWFuYWdlbWVudCQ=";
                byte[] bytes = Convert.FromBase64String(text);
                text = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                Stream manifestResourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(text);
                StringTable.data = THE.I(97L, manifestResourceStream);
            }
        }

        /// <summary>
        /// The big-endian prefix is 1, 2 or 4 bytes, chosen by the first byte's top bits: 0 gives a
        /// 7-bit length, 10 a 14-bit length, 11 a 30-bit length. Length counts bytes, not
        /// characters. Example: prefix 0x81 0x02 gives (0x01&lt;&lt;8)|0x02 = 258 bytes, 129
        /// characters. A zero length returns string.Empty, and results are interned so repeated
        /// offsets share one instance.
        /// </summary>
        internal static string Get(int offset) {
            int length = 0;
            if ((StringTable.data[offset] & 128) == 0) {
                length = StringTable.data[offset];
                offset++;
            } else if ((StringTable.data[offset] & 64) == 0) {
                length = (StringTable.data[offset] & -129) << 8;
                length |= StringTable.data[offset + 1];
                offset += 2;
            } else {
                length = (StringTable.data[offset] & -193) << 24;
                length |= StringTable.data[offset + 1] << 16;
                length |= StringTable.data[offset + 2] << 8;
                length |= StringTable.data[offset + 3];
                offset += 4;
            }
            if (length < 1) {
                return string.Empty;
            }
            string value = Encoding.Unicode.GetString(StringTable.data, offset, length);
            return string.Intern(value);
        }

    }
}
