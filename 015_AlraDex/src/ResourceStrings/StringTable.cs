/*
 * Holds thirty UTF-8 strings packed into one byte array and decodes each one on first use. The
 * static constructor creates thirty null Cache slots and restores every byte of EncodedData in
 * place. Each TextN accessor returns its Cache slot, or calls Read with a fixed offset and length
 * to decode and store the string. The segments sit end to end: each offset equals the previous
 * offset plus its length, so the last one ends at byte 1559. Text25 to Text29 supply the key and
 * colours for IconFactory.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ResourceStrings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// The static constructor restores this array in place. After that it holds plain UTF-8
        /// bytes, and Read takes them at each accessor's offset.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// There is one slot per accessor, indexed by the N in TextN. A null slot means that string
        /// has not been decoded yet.
        /// </summary>
        internal static string[] Cache;

        /// <summary>
        /// Decodes length bytes starting at offset and stores the result at Cache[index], so later
        /// calls to the same accessor skip decoding. The caller must pass the index of its own
        /// slot, or another accessor would return this string.
        /// </summary>
        private static string Read(int index, int offset, int length)
        {
            // Offsets and lengths count bytes, not characters. A segment with multi-byte
            // characters yields a shorter string, and a boundary placed inside a multi-byte
            // sequence would decode as replacement characters.
            string text = Encoding.UTF8.GetString(EncodedData, offset, length);
            Cache[index] = text;
            return text;
        }

        /// <summary>
        /// Text0 starts at byte 0, and each following accessor starts where the one before it ends.
        /// For example, Text1 starts at 0 + 23 = 23 and Text2 at 23 + 14 = 37.
        /// </summary>
        public static string Text0() { return Cache[0] ?? Read(0, 0, 23); }
        public static string Text1() { return Cache[1] ?? Read(1, 23, 14); }
        public static string Text2() { return Cache[2] ?? Read(2, 37, 13); }
        public static string Text3() { return Cache[3] ?? Read(3, 50, 23); }
        public static string Text4() { return Cache[4] ?? Read(4, 73, 50); }
        public static string Text5() { return Cache[5] ?? Read(5, 123, 121); }
        /// <summary>
        /// This is the longest segment, 813 bytes from 244, so Text7 starts at 244 + 813 = 1057.
        /// </summary>
        public static string Text6() { return Cache[6] ?? Read(6, 244, 813); }
        public static string Text7() { return Cache[7] ?? Read(7, 1057, 62); }
        public static string Text8() { return Cache[8] ?? Read(8, 1119, 7); }
        public static string Text9() { return Cache[9] ?? Read(9, 1126, 8); }
        public static string Text10() { return Cache[10] ?? Read(10, 1134, 32); }
        public static string Text11() { return Cache[11] ?? Read(11, 1166, 5); }
        public static string Text12() { return Cache[12] ?? Read(12, 1171, 13); }
        public static string Text13() { return Cache[13] ?? Read(13, 1184, 12); }
        /// <summary>
        /// Takes 117 bytes from 1196, so Text15 follows at 1196 + 117 = 1313.
        /// </summary>
        public static string Text14() { return Cache[14] ?? Read(14, 1196, 117); }
        public static string Text15() { return Cache[15] ?? Read(15, 1313, 15); }
        public static string Text16() { return Cache[16] ?? Read(16, 1328, 4); }
        public static string Text17() { return Cache[17] ?? Read(17, 1332, 15); }
        public static string Text18() { return Cache[18] ?? Read(18, 1347, 3); }
        /// <summary>
        /// Takes 119 bytes from 1350, ending at 1469 where Text20 begins.
        /// </summary>
        public static string Text19() { return Cache[19] ?? Read(19, 1350, 119); }
        public static string Text20() { return Cache[20] ?? Read(20, 1469, 16); }
        public static string Text21() { return Cache[21] ?? Read(21, 1485, 6); }
        public static string Text22() { return Cache[22] ?? Read(22, 1491, 14); }
        public static string Text23() { return Cache[23] ?? Read(23, 1505, 5); }
        public static string Text24() { return Cache[24] ?? Read(24, 1510, 7); }
        /// <summary>
        /// IconFactory.GetIcon reads this as the key it passes to RibbonIcons.Get.
        /// </summary>
        public static string Text25() { return Cache[25] ?? Read(25, 1517, 14); }
        /// <summary>
        /// Text26 to Text29 are parsed by ColorConverter in IconFactory.MakeIcon, so each must
        /// decode to a colour string that ColorConverter accepts. All four are 7 bytes long.
        /// </summary>
        public static string Text26() { return Cache[26] ?? Read(26, 1531, 7); }
        public static string Text27() { return Cache[27] ?? Read(27, 1538, 7); }
        public static string Text28() { return Cache[28] ?? Read(28, 1545, 7); }
        /// <summary>
        /// This is the last segment, bytes 1552 to 1558. An accessor added after it would start at
        /// 1559 and need slot 30, which Cache does not have.
        /// </summary>
        public static string Text29() { return Cache[29] ?? Read(29, 1552, 7); }

        /// <summary>
        /// Runs once, before the first access to any static member, so Cache and the restored bytes
        /// exist before any accessor reads them.
        /// </summary>
        static StringTable()
        {
            // The thirty slots match Text0 to Text29. A larger index throws
            // IndexOutOfRangeException.
            Cache = new string[30];
            // The stored bytes differ from the UTF-8 text, and the loop below reverses that before
            // any decode happens.
            EncodedData = new byte[]
            {
                122, 52, 120, 23, 126, 23, 125, 44, 114, 25, 128, 113, 28, 119, 26, 117, 6, 107, 8, 105, 3, 111, 8, 109, 40, 99, 0, 97, 7, 103, 12, 101, 55, 91, 61, 88, 12, 204, 227, 224, 239, 226, 238, 229, 213, 226, 229, 247, 249, 243, 72, 6, 78, 33, 76, 37, 67, 18, 64, 43, 156, 71, 46, 69, 84, 59, 84, 57, 94, 63, 81, 61, 86, 177, 133, 153, 164, 174, 169, 203, 185, 148, 149, 148, 159, 145, 152, 174, 151, 146, 130, 146, 158, 217, 183, 154, 167, 166, 169, 167, 170, 188, 226, 142, 173, 174, 173, 160, 168, 163, 151, 160, 187, 169, 187, 177, 157, 176, 177, 176, 179, 189, 180, 1, 72, 7, 110, 5, 151, 251, 150, 9, 254, 144, 252, 147, 242, 155, 241, 160, 246, 157, 244, 149, 26, 235, 130, 233, 128, 239, 128, 237, 130, 227, 141, 225, 130, 13, 20, 228, 139, 219, 183, 217, 182, 222, 141, 221, 188, 211, 186, 33, 214, 181, 213, 132, 202, 174, 201, 156, 62, 207, 166, 205, 172, 195, 172, 193, 166, 199, 169, 197, 222, 75, 184, 209, 78, 190, 237, 188, 231, 179, 213, 177, 218, 183, 212, 73, 90, 171, 203, 169, 202, 175, 201, 93, 162, 201, 160, 204, 166, 201, 164, 202, 154, 241, 152, 249, 110, 159, 241, 157, 242, 99, 144, 250, 150, 242, 148, 248, 139, 217, 136, 236, 142, 206, 141, 214, 131, 210, 129, 211, 135, 215, 132, 224, 122, 30, 136, 121, 22, 126, 45, 125, 24, 115, 16, 112, 36, 118, 40, 133, 106, 9, 152, 105, 1, 111, 2, 109, 9, 99, 5, 145, 116, 28, 100, 42, 90, 53, 88, 49, 95, 14, 92, 55, 162, 83, 58, 81, 56, 87, 56, 85, 42, 75, 37, 73, 42, 93, 39, 189, 67, 18, 64, 42, 70, 34, 68, 39, 58, 91, 200, 57, 83, 63, 92, 205, 50, 88, 48, 84, 54, 90, 53, 103, 42, 78, 214, 217, 46, 97, 44, 71, 34, 78, 32, 79, 214, 39, 73, 36, 73, 27, 126, 25, 115, 31, 114, 225, 226, 18, 71, 16, 68, 23, 122, 21, 107, 10, 83, 249, 15, 92, 12, 111, 2, 107, 0, 101, 6, 98, 5, 87, 251, 167, 8, 249, 156, 254, 173, 253, 151, 3, 240, 155, 246, 153, 244, 153, 234, 139, 232, 132, 238, 139, 237, 182, 18, 226, 177, 225, 137, 231, 140, 228, 139, 219, 178, 217, 176, 223, 176, 45, 210, 187, 32, 208, 133, 215, 179, 213, 167, 203, 168, 200, 156, 206, 144, 49, 50, 195, 163, 193, 162, 199, 161, 53, 186, 209, 184, 212, 190, 209, 188, 210, 178, 217, 176, 209, 70, 182, 229, 180, 248, 171, 198, 169, 198, 174, 254, 93, 162, 206, 160, 193, 86, 167, 207, 165, 255, 155, 245, 152, 204, 159, 249, 99, 98, 147, 223, 145, 248, 151, 252, 148, 219, 139, 226, 121, 142, 231, 140, 233, 131, 194, 129, 211, 118, 135, 235, 133, 20, 139, 120, 20, 126, 31, 124, 26, 114, 17, 112, 17, 118, 26, 116, 29, 107, 53, 152, 105, 4, 111, 1, 109, 12, 99, 15, 97, 12, 103, 12, 153, 170, 91, 55, 89, 62, 95, 49, 93, 55, 83, 59, 81, 62, 171, 164, 84, 26, 75, 40, 73, 41, 79, 40, 77, 39, 67, 43, 64, 21, 187, 180, 69, 85, 59, 86, 57, 90, 62, 109, 61, 88, 51, 80, 49, 81, 55, 94, 53, 79, 219, 40, 65, 222, 47, 66, 45, 77, 35, 72, 32, 119, 39, 68, 37, 119, 27, 112, 24, 64, 225, 236, 29, 99, 18, 66, 16, 70, 23, 113, 21, 97, 11, 98, 9, 102, 255, 12, 111, 3, 88, 0, 96, 6, 111, 5, 85, 250, 155, 249, 167, 255, 173, 12, 253, 152, 243, 158, 241, 154, 247, 148, 245, 135, 235, 140, 232, 189, 19, 28, 120, 92, 71, 85, 67, 22, 231, 131, 229, 186, 219, 183, 216, 141, 222, 141, 221, 184, 211, 176, 209, 179, 214, 134, 43, 58, 203, 130, 201, 160, 207, 160, 205, 162, 195, 173, 193, 162, 198, 159, 57, 74, 186, 233, 185, 212, 190, 236, 188, 233, 178, 226, 176, 237, 183, 209, 69, 170, 198, 168, 201, 175, 254, 173, 255, 163, 243, 160, 207, 166, 206, 164, 207, 154, 245, 152, 240, 110, 158, 205, 157, 252, 146, 193, 144, 196, 151, 244, 149, 232, 139, 232, 121, 142, 228, 140, 232, 130, 238, 129, 211, 135, 220, 120, 117, 123, 41, 120, 23, 126, 25, 124, 24, 130, 115, 29, 113, 22, 118, 33, 117, 4, 107, 12, 104, 49, 110, 62, 108, 51, 98, 63, 145, 102, 15, 148, 101, 61, 91, 56, 89, 49, 94, 15, 92, 3, 83, 58, 81, 54, 86, 10, 84, 24, 74, 25, 72, 17, 177, 188, 77, 53, 66, 18, 65, 40, 71, 37, 68, 97, 203, 56, 87, 63, 109, 60, 87, 51, 99, 49, 106, 54, 85, 52, 85, 43, 121, 41, 117, 222, 47, 66, 45, 72, 35, 77, 33, 72, 215, 37, 116, 234, 27, 114, 25, 117, 31, 124, 29, 112, 19, 120, 17, 118, 22, 70, 20, 89, 10, 88, 8, 85, 243, 252, 13, 111, 3, 96, 1, 97, 7, 105, 5, 154, 250, 175, 248, 162, 254, 174, 253, 151, 3, 240, 155, 246, 154, 244, 155, 234, 132, 232, 131, 238, 138, 28, 236, 179, 227, 142, 224, 177, 231, 129, 228, 136, 219, 184, 217, 179, 223, 180, 221, 183, 35, 208, 179, 38, 85, 97, 115, 115, 111, 34, 57, 220, 180, 204, 143, 194, 171, 192, 165, 212, 172, 52, 247, 236, 249, 72, 171, 197, 191, 243, 189, 220, 179, 219, 176, 234, 183, 211, 181, 196, 171, 202, 169, 206, 174, 254, 173, 199, 163, 203, 160, 250, 166, 245, 165, 240, 155, 240, 153, 247, 111, 156, 245, 146, 254, 145, 195, 150, 242, 149, 197, 139, 223, 136, 236, 142, 230, 141, 220, 144, 232, 112, 179, 208, 197, 116, 151, 1, 123, 57, 120, 37, 126, 45, 124, 32, 114, 32, 112, 45, 119, 17, 133, 106, 1, 104, 2, 110, 15, 108, 15, 98, 11, 97, 57, 102, 15, 118, 14, 164, 164, 218, 236, 246, 205, 197, 192, 172, 192, 239, 236, 235, 230, 234, 225, 201, 254, 249, 235, 253, 247, 167, 254, 253, 254, 224, 254, 248, 242, 250, 225, 197, 157, 129, 140, 153, 156, 195, 142, 141, 142, 141, 128, 136, 131, 151, 128, 155, 137, 155, 145, 137, 150, 146, 153, 157, 132, 222, 137, 151, 154, 152, 182, 171, 191, 169, 165, 161, 168, 159, 168, 174, 166, 163, 181, 163, 163, 228, 7, 109, 251, 9, 88, 14, 101, 13, 93, 3, 88, 1, 83, 6, 103, 244, 5, 151, 251, 152, 9, 254, 148, 252, 152, 242, 158, 241, 163, 246, 146, 117, 80, 95, 73, 65, 106, 91, 83, 89, 94, 70, 86, 84, 116, 88, 67, 70, 76, 90, 103, 105, 106, 107, 76, 109, 125, 118, 106, 111, 111, 214, 149, 213, 142, 202, 170, 200, 172, 207, 159, 204, 165, 195, 145, 192, 164, 54, 199, 174, 197, 212, 187, 212, 185, 222, 191, 209, 189, 214, 178, 227, 65, 182, 213, 68, 180, 251, 171, 199, 169, 198, 174, 253, 173, 200, 163, 197, 93, 86, 166, 245, 164, 207, 155, 253, 153, 242, 159, 252, 109, 146, 252, 144, 255, 150, 253, 148, 245, 138, 237, 136, 236, 143, 221, 112, 125, 130, 224, 128, 229, 134, 226, 116, 133, 31, 122, 57, 137, 126, 21, 124, 16, 114, 29, 112, 30, 118, 29, 116, 21, 154, 107, 5, 105, 14, 159, 108, 6, 98, 6, 96, 12, 103, 53, 100, 0, 164, 91, 40, 89, 62, 95, 59, 93, 54, 83, 53, 81, 61, 167, 70, 46, 88, 32, 180, 185, 78, 32, 76, 45, 66, 46, 64, 36, 70, 44, 69, 25, 202, 41, 67, 43, 85, 193, 204, 61, 120, 51, 93, 49, 88, 55, 91, 53, 64, 43, 72, 217, 47, 126, 44, 72, 34, 74, 33, 118, 38, 71, 37, 116, 234, 26, 75, 25, 127, 30, 76, 29, 114, 19, 125, 17, 118, 231, 21, 68, 250, 11, 99, 9, 107, 15, 97, 12, 80, 2, 91, 253, 246, 7, 102, 5, 159, 250, 168, 249, 147, 254, 175, 252, 160, 242, 172, 1, 246, 146, 245, 180, 26, 235, 132, 233, 128, 239, 138, 237, 143, 227, 142, 17, 230, 133, 20, 229, 177, 219, 176, 216, 137, 223, 177, 221, 188, 211, 188, 33, 214, 189, 212, 181, 202, 170, 200, 161, 206, 162, 204, 168, 195, 145, 192, 164, 56, 199, 137, 197, 218, 187, 209, 185, 218, 191, 217, 189, 223, 179, 222, 91, 70, 71, 180, 221, 170, 204, 88, 169, 228, 175, 194, 173, 206, 163, 192, 161, 203, 167, 192, 79, 106, 14, 37, 57, 58, 54, 31, 56, 47, 46, 33, 51, 63, 36, 43, 40, 55, 58, 54, 61, 115, 44, 57, 60, 32, 48, 56, 114, 103, 97, 102, 101, 152, 233, 139, 153, 152, 150, 154, 233, 149, 128, 229, 229, 227, 225, 226, 151, 153, 140, 251, 129, 134, 134, 136
            };
            // Every byte is restored in one pass inside the static constructor, so accessors read
            // only fully restored bytes.
            for (int i = 0; i < EncodedData.Length; i++)
            {
                // Each byte is XORed with its own index and with 170. The int result is cast back
                // to byte, so for indexes above 255 only the low eight bits of the index matter;
                // for example, index 300 acts like 44. XOR is its own inverse, so applying the
                // same two values again would give back the stored bytes.
                EncodedData[i] = (byte)(EncodedData[i] ^ i ^ 170);
            }
        }
    }
}
