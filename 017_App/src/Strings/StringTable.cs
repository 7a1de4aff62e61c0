/*
 * Serves 374 text values from one shared UTF-8 byte array, decoding each value only when it is
 * first requested and keeping the result in a parallel string array. Each numbered accessor passes
 * its own slot number, a start offset and a byte count to DecodeString, which turns that byte
 * range into a string, stores it in Cache and returns it; later calls find the non-null slot and
 * skip decoding. The ranges sit back to back: each offset equals the previous offset plus the
 * previous length, so together they cover bytes 0 to 14990 with no gaps or overlap. EncodedBytes
 * and Cache must both be assigned before the first accessor runs.
 */
using System.Resources;
using System.Text;
using System.Runtime.InteropServices;

namespace Strings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    partial class StringTable
    {
        /// <summary>
        /// Holds the UTF-8 bytes of every value laid end to end, with no separators or length
        /// prefixes; only the offset and length constants in the accessors mark where one value
        /// stops and the next begins. The last accessor reads bytes 14986 through 14990, so the
        /// array must hold at least 14991 bytes, otherwise Encoding.GetString throws
        /// ArgumentOutOfRangeException for every range that runs past its end. The field is not
        /// readonly, so it can be replaced at run time; strings already cached keep the text they
        /// were decoded from.
        /// </summary>
        internal static byte[] EncodedBytes;
        
        /// <summary>
        /// One slot per accessor, indexed by the accessor's number, where null means not decoded
        /// yet. The highest index used is 373, so the array needs at least 374 elements; with a
        /// shorter array the higher accessors throw IndexOutOfRangeException on their first read.
        /// If Cache is null when an accessor runs, reading Cache[n] throws NullReferenceException
        /// before any decoding is attempted. Nothing in this class clears a slot, so a filled slot
        /// is returned for as long as this array stays assigned.
        /// </summary>
        internal static string[] Cache;
        
        /// <summary>
        /// The single miss path shared by every accessor. index chooses the Cache slot to fill,
        /// while offset and length are positions and counts in bytes of EncodedBytes, not in
        /// characters. Each caller passes index equal to its own number, so the slot the accessor
        /// tested and the slot filled here are the same one.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Because the slice is decoded as UTF-8, a value containing multi-byte characters
            // comes back with fewer chars than its byte length: a character stored in three bytes
            // adds 3 to length but only 1 to the result. A range that ended in the middle of a
            // multi-byte sequence would not throw; the decoder behind Encoding.UTF8 puts a
            // replacement character there instead.
            string value = Encoding.UTF8.GetString(EncodedBytes, offset, length);
            // Storing before returning is what turns the next call of the same accessor into a
            // cache hit. There is no lock: two threads that miss at the same moment each decode
            // and each store, both get equal strings, and later calls return whichever store came
            // last. A reference store is atomic in .NET, so a reader sees either null or a whole
            // string, never a half-written one.
            Cache[index] = value;
            // Returning the local rather than reading Cache[index] again hands the caller the
            // string this call produced, even if another thread replaced the slot in between.
            return value;
        } // End Function
        
        /// <summary>
        /// Every accessor has this same shape: the ?? operator returns the slot when it is non-null
        /// and evaluates the DecodeString call only when it is null. GetString0 covers bytes 0
        /// through 33 of EncodedBytes, 34 bytes in all.
        /// </summary>
        public static string GetString0() {
            // Worked case: on the first call Cache[0] is null, so DecodeString(0, 0, 34) decodes
            // EncodedBytes[0..33], stores the result in Cache[0] and returns it. On the second
            // call Cache[0] is already set and comes back directly, with no decoding. If the first
            // call throws, the slot stays null and the next call tries again.
            return Cache[0]??(DecodeString(0, 0, 34));
        } // End Function
        
        public static string GetString1() {
            // Start offsets chain: this one is GetString0's start plus its length, 0 + 34 = 34.
            // This slice of 30 bytes ends at byte 63, which is why the next accessor begins at 64.
            return Cache[1]??(DecodeString(1, 34, 30));
        } // End Function
        
        public static string GetString2() {
            // 34 + 30 = 64, one past the last byte of GetString1. If any length were changed
            // without moving every later offset by the same amount, neighbouring values would
            // overlap or leave bytes that no accessor reads.
            return Cache[2]??(DecodeString(2, 64, 54));
        } // End Function
        
        public static string GetString3() {
            return Cache[3]??(DecodeString(3, 118, 33));
        } // End Function
        
        public static string GetString4() {
            return Cache[4]??(DecodeString(4, 151, 29));
        } // End Function
        
        public static string GetString5() {
            return Cache[5]??(DecodeString(5, 180, 18));
        } // End Function
        
        public static string GetString6() {
            return Cache[6]??(DecodeString(6, 198, 8));
        } // End Function
        
        public static string GetString7() {
            return Cache[7]??(DecodeString(7, 206, 40));
        } // End Function
        
        public static string GetString8() {
            // One of the long slices: 184 bytes starting at 246, ending at byte 429. The first
            // call pays for decoding all 184 bytes; later calls cost only an array read and a null
            // test.
            return Cache[8]??(DecodeString(8, 246, 184));
        } // End Function
        
        public static string GetString9() {
            // The longest slice in the table, 644 bytes from offset 430, ending at byte 1073. The
            // returned string has at most 644 characters, and fewer when its text contains
            // multi-byte UTF-8 characters.
            return Cache[9]??(DecodeString(9, 430, 644));
        } // End Function
        
        public static string GetString10() {
            // Starts at 1074 because 430 + 644 = 1074, the byte right after GetString9's slice.
            return Cache[10]??(DecodeString(10, 1074, 52));
        } // End Function
        
        public static string GetString11() {
            return Cache[11]??(DecodeString(11, 1126, 55));
        } // End Function
        
        public static string GetString12() {
            return Cache[12]??(DecodeString(12, 1181, 16));
        } // End Function
        
        public static string GetString13() {
            return Cache[13]??(DecodeString(13, 1197, 29));
        } // End Function
        
        public static string GetString14() {
            return Cache[14]??(DecodeString(14, 1226, 25));
        } // End Function
        
        public static string GetString15() {
            return Cache[15]??(DecodeString(15, 1251, 12));
        } // End Function
        
        public static string GetString16() {
            return Cache[16]??(DecodeString(16, 1263, 26));
        } // End Function
        
        public static string GetString17() {
            return Cache[17]??(DecodeString(17, 1289, 24));
        } // End Function
        
        public static string GetString18() {
            return Cache[18]??(DecodeString(18, 1313, 10));
        } // End Function
        
        public static string GetString19() {
            return Cache[19]??(DecodeString(19, 1323, 51));
        } // End Function
        
        public static string GetString20() {
            // Reads 2 bytes. Depending on their values the result is either two one-byte
            // characters or a single character encoded in two bytes, so the returned string has
            // length 2 or 1. GetString21 and GetString24 read 2 bytes as well.
            return Cache[20]??(DecodeString(20, 1374, 2));
        } // End Function
        
        public static string GetString21() {
            return Cache[21]??(DecodeString(21, 1376, 2));
        } // End Function
        
        public static string GetString22() {
            return Cache[22]??(DecodeString(22, 1378, 8));
        } // End Function
        
        public static string GetString23() {
            return Cache[23]??(DecodeString(23, 1386, 61));
        } // End Function
        
        public static string GetString24() {
            return Cache[24]??(DecodeString(24, 1447, 2));
        } // End Function
        
        public static string GetString25() {
            return Cache[25]??(DecodeString(25, 1449, 12));
        } // End Function
        
        public static string GetString26() {
            return Cache[26]??(DecodeString(26, 1461, 34));
        } // End Function
        
        public static string GetString27() {
            // A 264-byte slice from 1495, ending at byte 1758; 1495 + 264 = 1759 is the start
            // passed by GetString28.
            return Cache[27]??(DecodeString(27, 1495, 264));
        } // End Function
        
        public static string GetString28() {
            return Cache[28]??(DecodeString(28, 1759, 2));
        } // End Function
        
        public static string GetString29() {
            return Cache[29]??(DecodeString(29, 1761, 9));
        } // End Function
        
        public static string GetString30() {
            return Cache[30]??(DecodeString(30, 1770, 3));
        } // End Function
        
        public static string GetString31() {
            return Cache[31]??(DecodeString(31, 1773, 18));
        } // End Function
        
        public static string GetString32() {
            return Cache[32]??(DecodeString(32, 1791, 16));
        } // End Function
        
        public static string GetString33() {
            return Cache[33]??(DecodeString(33, 1807, 4));
        } // End Function
        
        public static string GetString34() {
            return Cache[34]??(DecodeString(34, 1811, 16));
        } // End Function
        
        public static string GetString35() {
            return Cache[35]??(DecodeString(35, 1827, 27));
        } // End Function
        
        public static string GetString36() {
            return Cache[36]??(DecodeString(36, 1854, 21));
        } // End Function
        
        public static string GetString37() {
            // Reads a single byte, the shortest non-empty range. A byte below 0x80 decodes to one
            // ordinary character; any other lone byte is not a complete UTF-8 sequence and decodes
            // to a replacement character. The accessors numbered 123, 132, 140, 194 and 342 also
            // read a single byte.
            return Cache[37]??(DecodeString(37, 1875, 1));
        } // End Function
        
        public static string GetString38() {
            return Cache[38]??(DecodeString(38, 1876, 5));
        } // End Function
        
        public static string GetString39() {
            return Cache[39]??(DecodeString(39, 1881, 14));
        } // End Function
        
        public static string GetString40() {
            return Cache[40]??(DecodeString(40, 1895, 4));
        } // End Function
        
        public static string GetString41() {
            return Cache[41]??(DecodeString(41, 1899, 5));
        } // End Function
        
        public static string GetString42() {
            // Length 0 makes Encoding.GetString return an empty string. An empty string is
            // non-null, so after the first call the ?? test treats this slot as filled and
            // DecodeString is not called again.
            return Cache[42]??(DecodeString(42, 1904, 0));
        } // End Function
        
        public static string GetString43() {
            // GetString42 used no bytes, so this accessor starts at the same offset, 1904. That is
            // the only place two accessors share a start offset, and the ranges still do not
            // overlap, since the first range is empty.
            return Cache[43]??(DecodeString(43, 1904, 55));
        } // End Function
        
        public static string GetString44() {
            return Cache[44]??(DecodeString(44, 1959, 5));
        } // End Function
        
        public static string GetString45() {
            return Cache[45]??(DecodeString(45, 1964, 73));
        } // End Function
        
        public static string GetString46() {
            return Cache[46]??(DecodeString(46, 2037, 77));
        } // End Function
        
        public static string GetString47() {
            return Cache[47]??(DecodeString(47, 2114, 59));
        } // End Function
        
        public static string GetString48() {
            return Cache[48]??(DecodeString(48, 2173, 43));
        } // End Function
        
        public static string GetString49() {
            return Cache[49]??(DecodeString(49, 2216, 57));
        } // End Function
        
        public static string GetString50() {
            // Worked chain check: GetString49 begins at 2216 with 57 bytes, and 2216 + 57 = 2273,
            // the start used here. This slice of 70 bytes ends at 2342, so GetString51 begins at
            // 2343.
            return Cache[50]??(DecodeString(50, 2273, 70));
        } // End Function
        
        public static string GetString51() {
            return Cache[51]??(DecodeString(51, 2343, 11));
        } // End Function
        
        public static string GetString52() {
            return Cache[52]??(DecodeString(52, 2354, 29));
        } // End Function
        
        public static string GetString53() {
            return Cache[53]??(DecodeString(53, 2383, 41));
        } // End Function
        
        public static string GetString54() {
            return Cache[54]??(DecodeString(54, 2424, 72));
        } // End Function
        
        public static string GetString55() {
            return Cache[55]??(DecodeString(55, 2496, 7));
        } // End Function
        
        public static string GetString56() {
            return Cache[56]??(DecodeString(56, 2503, 5));
        } // End Function
        
        public static string GetString57() {
            return Cache[57]??(DecodeString(57, 2508, 6));
        } // End Function
        
        public static string GetString58() {
            return Cache[58]??(DecodeString(58, 2514, 9));
        } // End Function
        
        public static string GetString59() {
            return Cache[59]??(DecodeString(59, 2523, 10));
        } // End Function
        
        public static string GetString60() {
            return Cache[60]??(DecodeString(60, 2533, 8));
        } // End Function
        
        public static string GetString61() {
            return Cache[61]??(DecodeString(61, 2541, 19));
        } // End Function
        
        public static string GetString62() {
            return Cache[62]??(DecodeString(62, 2560, 28));
        } // End Function
        
        public static string GetString63() {
            return Cache[63]??(DecodeString(63, 2588, 2));
        } // End Function
        
        public static string GetString64() {
            return Cache[64]??(DecodeString(64, 2590, 26));
        } // End Function
        
        public static string GetString65() {
            return Cache[65]??(DecodeString(65, 2616, 68));
        } // End Function
        
        public static string GetString66() {
            // 163 bytes starting at 2684; 2684 + 163 = 2847, the start of GetString67. Here as
            // everywhere, the length is a byte count, so the character count of the result can
            // only be equal or smaller.
            return Cache[66]??(DecodeString(66, 2684, 163));
        } // End Function
        
        public static string GetString67() {
            return Cache[67]??(DecodeString(67, 2847, 113));
        } // End Function
        
        public static string GetString68() {
            // 201 bytes from 2960, ending at 3160. Together with GetString67 and GetString69 this
            // is a stretch of long values: 113, 201 and 114 bytes in a row.
            return Cache[68]??(DecodeString(68, 2960, 201));
        } // End Function
        
        public static string GetString69() {
            return Cache[69]??(DecodeString(69, 3161, 114));
        } // End Function
        
        public static string GetString70() {
            return Cache[70]??(DecodeString(70, 3275, 19));
        } // End Function
        
        public static string GetString71() {
            return Cache[71]??(DecodeString(71, 3294, 10));
        } // End Function
        
        public static string GetString72() {
            return Cache[72]??(DecodeString(72, 3304, 21));
        } // End Function
        
        public static string GetString73() {
            return Cache[73]??(DecodeString(73, 3325, 18));
        } // End Function
        
        public static string GetString74() {
            return Cache[74]??(DecodeString(74, 3343, 20));
        } // End Function
        
        public static string GetString75() {
            // 27 bytes from 3363. The previous slice, 20 bytes from 3343, ends at 3362, so this
            // accessor picks up at the very next byte.
            return Cache[75]??(DecodeString(75, 3363, 27));
        } // End Function
        
        public static string GetString76() {
            return Cache[76]??(DecodeString(76, 3390, 7));
        } // End Function
        
        public static string GetString77() {
            return Cache[77]??(DecodeString(77, 3397, 4));
        } // End Function
        
        public static string GetString78() {
            return Cache[78]??(DecodeString(78, 3401, 3));
        } // End Function
        
        public static string GetString79() {
            return Cache[79]??(DecodeString(79, 3404, 5));
        } // End Function
        
        public static string GetString80() {
            return Cache[80]??(DecodeString(80, 3409, 28));
        } // End Function
        
        public static string GetString81() {
            return Cache[81]??(DecodeString(81, 3437, 10));
        } // End Function
        
        public static string GetString82() {
            return Cache[82]??(DecodeString(82, 3447, 5));
        } // End Function
        
        public static string GetString83() {
            return Cache[83]??(DecodeString(83, 3452, 4));
        } // End Function
        
        public static string GetString84() {
            return Cache[84]??(DecodeString(84, 3456, 93));
        } // End Function
        
        public static string GetString85() {
            return Cache[85]??(DecodeString(85, 3549, 3));
        } // End Function
        
        public static string GetString86() {
            return Cache[86]??(DecodeString(86, 3552, 8));
        } // End Function
        
        public static string GetString87() {
            return Cache[87]??(DecodeString(87, 3560, 5));
        } // End Function
        
        public static string GetString88() {
            // 141 bytes from 3565, ending at 3705; 3565 + 141 = 3706 is the start of GetString89.
            return Cache[88]??(DecodeString(88, 3565, 141));
        } // End Function
        
        public static string GetString89() {
            return Cache[89]??(DecodeString(89, 3706, 16));
        } // End Function
        
        public static string GetString90() {
            return Cache[90]??(DecodeString(90, 3722, 11));
        } // End Function
        
        public static string GetString91() {
            return Cache[91]??(DecodeString(91, 3733, 13));
        } // End Function
        
        public static string GetString92() {
            return Cache[92]??(DecodeString(92, 3746, 41));
        } // End Function
        
        public static string GetString93() {
            return Cache[93]??(DecodeString(93, 3787, 14));
        } // End Function
        
        public static string GetString94() {
            return Cache[94]??(DecodeString(94, 3801, 9));
        } // End Function
        
        public static string GetString95() {
            return Cache[95]??(DecodeString(95, 3810, 11));
        } // End Function
        
        public static string GetString96() {
            return Cache[96]??(DecodeString(96, 3821, 32));
        } // End Function
        
        public static string GetString97() {
            return Cache[97]??(DecodeString(97, 3853, 16));
        } // End Function
        
        public static string GetString98() {
            return Cache[98]??(DecodeString(98, 3869, 11));
        } // End Function
        
        public static string GetString99() {
            return Cache[99]??(DecodeString(99, 3880, 13));
        } // End Function
        
        public static string GetString100() {
            // Slot 100 holds a 36-byte value starting at 3893; the index given to DecodeString is
            // again the accessor's own number, which keeps the cache read and the cache write on
            // the same slot.
            return Cache[100]??(DecodeString(100, 3893, 36));
        } // End Function
        
        public static string GetString101() {
            return Cache[101]??(DecodeString(101, 3929, 13));
        } // End Function
        
        public static string GetString102() {
            return Cache[102]??(DecodeString(102, 3942, 16));
        } // End Function
        
        public static string GetString103() {
            return Cache[103]??(DecodeString(103, 3958, 11));
        } // End Function
        
        public static string GetString104() {
            return Cache[104]??(DecodeString(104, 3969, 13));
        } // End Function
        
        public static string GetString105() {
            return Cache[105]??(DecodeString(105, 3982, 35));
        } // End Function
        
        public static string GetString106() {
            return Cache[106]??(DecodeString(106, 4017, 9));
        } // End Function
        
        public static string GetString107() {
            return Cache[107]??(DecodeString(107, 4026, 12));
        } // End Function
        
        public static string GetString108() {
            return Cache[108]??(DecodeString(108, 4038, 11));
        } // End Function
        
        public static string GetString109() {
            return Cache[109]??(DecodeString(109, 4049, 20));
        } // End Function
        
        public static string GetString110() {
            return Cache[110]??(DecodeString(110, 4069, 15));
        } // End Function
        
        public static string GetString111() {
            return Cache[111]??(DecodeString(111, 4084, 17));
        } // End Function
        
        public static string GetString112() {
            return Cache[112]??(DecodeString(112, 4101, 30));
        } // End Function
        
        public static string GetString113() {
            return Cache[113]??(DecodeString(113, 4131, 13));
        } // End Function
        
        public static string GetString114() {
            return Cache[114]??(DecodeString(114, 4144, 16));
        } // End Function
        
        public static string GetString115() {
            return Cache[115]??(DecodeString(115, 4160, 15));
        } // End Function
        
        public static string GetString116() {
            return Cache[116]??(DecodeString(116, 4175, 19));
        } // End Function
        
        public static string GetString117() {
            return Cache[117]??(DecodeString(117, 4194, 15));
        } // End Function
        
        public static string GetString118() {
            return Cache[118]??(DecodeString(118, 4209, 16));
        } // End Function
        
        public static string GetString119() {
            return Cache[119]??(DecodeString(119, 4225, 36));
        } // End Function
        
        public static string GetString120() {
            return Cache[120]??(DecodeString(120, 4261, 19));
        } // End Function
        
        public static string GetString121() {
            return Cache[121]??(DecodeString(121, 4280, 11));
        } // End Function
        
        public static string GetString122() {
            return Cache[122]??(DecodeString(122, 4291, 10));
        } // End Function
        
        public static string GetString123() {
            // Another single-byte read, at offset 4301. The slice before it covers 4291 through
            // 4300 (10 bytes) and the one after starts at 4302.
            return Cache[123]??(DecodeString(123, 4301, 1));
        } // End Function
        
        public static string GetString124() {
            return Cache[124]??(DecodeString(124, 4302, 13));
        } // End Function
        
        public static string GetString125() {
            return Cache[125]??(DecodeString(125, 4315, 6));
        } // End Function
        
        public static string GetString126() {
            return Cache[126]??(DecodeString(126, 4321, 12));
        } // End Function
        
        public static string GetString127() {
            return Cache[127]??(DecodeString(127, 4333, 13));
        } // End Function
        
        public static string GetString128() {
            return Cache[128]??(DecodeString(128, 4346, 11));
        } // End Function
        
        public static string GetString129() {
            return Cache[129]??(DecodeString(129, 4357, 32));
        } // End Function
        
        public static string GetString130() {
            return Cache[130]??(DecodeString(130, 4389, 29));
        } // End Function
        
        public static string GetString131() {
            return Cache[131]??(DecodeString(131, 4418, 31));
        } // End Function
        
        public static string GetString132() {
            // Single byte at 4449, between GetString131, which ends at 4448, and GetString133,
            // which starts at 4450.
            return Cache[132]??(DecodeString(132, 4449, 1));
        } // End Function
        
        public static string GetString133() {
            return Cache[133]??(DecodeString(133, 4450, 19));
        } // End Function
        
        public static string GetString134() {
            return Cache[134]??(DecodeString(134, 4469, 31));
        } // End Function
        
        public static string GetString135() {
            return Cache[135]??(DecodeString(135, 4500, 14));
        } // End Function
        
        public static string GetString136() {
            return Cache[136]??(DecodeString(136, 4514, 15));
        } // End Function
        
        public static string GetString137() {
            return Cache[137]??(DecodeString(137, 4529, 13));
        } // End Function
        
        public static string GetString138() {
            return Cache[138]??(DecodeString(138, 4542, 14));
        } // End Function
        
        public static string GetString139() {
            return Cache[139]??(DecodeString(139, 4556, 21));
        } // End Function
        
        public static string GetString140() {
            // Single byte at 4577. Each first call still goes through DecodeString, so even a
            // one-byte value is stored in its slot and the test against Cache[140] short-circuits
            // from then on.
            return Cache[140]??(DecodeString(140, 4577, 1));
        } // End Function
        
        public static string GetString141() {
            return Cache[141]??(DecodeString(141, 4578, 17));
        } // End Function
        
        public static string GetString142() {
            return Cache[142]??(DecodeString(142, 4595, 22));
        } // End Function
        
        public static string GetString143() {
            return Cache[143]??(DecodeString(143, 4617, 29));
        } // End Function
        
        public static string GetString144() {
            return Cache[144]??(DecodeString(144, 4646, 17));
        } // End Function
        
        public static string GetString145() {
            return Cache[145]??(DecodeString(145, 4663, 9));
        } // End Function
        
        public static string GetString146() {
            return Cache[146]??(DecodeString(146, 4672, 10));
        } // End Function
        
        public static string GetString147() {
            return Cache[147]??(DecodeString(147, 4682, 7));
        } // End Function
        
        public static string GetString148() {
            return Cache[148]??(DecodeString(148, 4689, 14));
        } // End Function
        
        public static string GetString149() {
            return Cache[149]??(DecodeString(149, 4703, 6));
        } // End Function
        
        public static string GetString150() {
            // 9 bytes from 4709, ending at 4717; the next start, 4718, is 4709 + 9.
            return Cache[150]??(DecodeString(150, 4709, 9));
        } // End Function
        
        public static string GetString151() {
            return Cache[151]??(DecodeString(151, 4718, 13));
        } // End Function
        
        public static string GetString152() {
            return Cache[152]??(DecodeString(152, 4731, 12));
        } // End Function
        
        public static string GetString153() {
            return Cache[153]??(DecodeString(153, 4743, 12));
        } // End Function
        
        public static string GetString154() {
            return Cache[154]??(DecodeString(154, 4755, 15));
        } // End Function
        
        public static string GetString155() {
            return Cache[155]??(DecodeString(155, 4770, 12));
        } // End Function
        
        public static string GetString156() {
            return Cache[156]??(DecodeString(156, 4782, 9));
        } // End Function
        
        public static string GetString157() {
            return Cache[157]??(DecodeString(157, 4791, 17));
        } // End Function
        
        public static string GetString158() {
            return Cache[158]??(DecodeString(158, 4808, 15));
        } // End Function
        
        public static string GetString159() {
            return Cache[159]??(DecodeString(159, 4823, 39));
        } // End Function
        
        public static string GetString160() {
            return Cache[160]??(DecodeString(160, 4862, 22));
        } // End Function
        
        public static string GetString161() {
            return Cache[161]??(DecodeString(161, 4884, 19));
        } // End Function
        
        public static string GetString162() {
            return Cache[162]??(DecodeString(162, 4903, 32));
        } // End Function
        
        public static string GetString163() {
            return Cache[163]??(DecodeString(163, 4935, 33));
        } // End Function
        
        public static string GetString164() {
            return Cache[164]??(DecodeString(164, 4968, 54));
        } // End Function
        
        public static string GetString165() {
            return Cache[165]??(DecodeString(165, 5022, 24));
        } // End Function
        
        public static string GetString166() {
            return Cache[166]??(DecodeString(166, 5046, 25));
        } // End Function
        
        public static string GetString167() {
            return Cache[167]??(DecodeString(167, 5071, 12));
        } // End Function
        
        public static string GetString168() {
            return Cache[168]??(DecodeString(168, 5083, 15));
        } // End Function
        
        public static string GetString169() {
            return Cache[169]??(DecodeString(169, 5098, 13));
        } // End Function
        
        public static string GetString170() {
            return Cache[170]??(DecodeString(170, 5111, 29));
        } // End Function
        
        public static string GetString171() {
            return Cache[171]??(DecodeString(171, 5140, 27));
        } // End Function
        
        public static string GetString172() {
            // 250 bytes from 5167, ending at byte 5416. The slots hold whole strings, so once a
            // long value is decoded it stays in memory for as long as Cache is kept.
            return Cache[172]??(DecodeString(172, 5167, 250));
        } // End Function
        
        public static string GetString173() {
            return Cache[173]??(DecodeString(173, 5417, 46));
        } // End Function
        
        public static string GetString174() {
            return Cache[174]??(DecodeString(174, 5463, 24));
        } // End Function
        
        public static string GetString175() {
            // 20 bytes from 5487. GetString174 ends at 5486 (5463 + 24 = 5487), and this slice
            // ends at 5506.
            return Cache[175]??(DecodeString(175, 5487, 20));
        } // End Function
        
        public static string GetString176() {
            return Cache[176]??(DecodeString(176, 5507, 24));
        } // End Function
        
        public static string GetString177() {
            return Cache[177]??(DecodeString(177, 5531, 29));
        } // End Function
        
        public static string GetString178() {
            return Cache[178]??(DecodeString(178, 5560, 12));
        } // End Function
        
        public static string GetString179() {
            return Cache[179]??(DecodeString(179, 5572, 11));
        } // End Function
        
        public static string GetString180() {
            return Cache[180]??(DecodeString(180, 5583, 10));
        } // End Function
        
        public static string GetString181() {
            return Cache[181]??(DecodeString(181, 5593, 13));
        } // End Function
        
        public static string GetString182() {
            return Cache[182]??(DecodeString(182, 5606, 9));
        } // End Function
        
        public static string GetString183() {
            return Cache[183]??(DecodeString(183, 5615, 11));
        } // End Function
        
        public static string GetString184() {
            // 227 bytes from 5626, ending at 5852; GetString185 then starts at 5853 with 26 bytes.
            return Cache[184]??(DecodeString(184, 5626, 227));
        } // End Function
        
        public static string GetString185() {
            return Cache[185]??(DecodeString(185, 5853, 26));
        } // End Function
        
        public static string GetString186() {
            // 372 bytes from 5879, the second-longest slice after GetString9; 5879 + 372 = 6251,
            // the start of GetString187.
            return Cache[186]??(DecodeString(186, 5879, 372));
        } // End Function
        
        public static string GetString187() {
            return Cache[187]??(DecodeString(187, 6251, 96));
        } // End Function
        
        public static string GetString188() {
            return Cache[188]??(DecodeString(188, 6347, 80));
        } // End Function
        
        public static string GetString189() {
            return Cache[189]??(DecodeString(189, 6427, 88));
        } // End Function
        
        public static string GetString190() {
            return Cache[190]??(DecodeString(190, 6515, 124));
        } // End Function
        
        public static string GetString191() {
            return Cache[191]??(DecodeString(191, 6639, 53));
        } // End Function
        
        public static string GetString192() {
            return Cache[192]??(DecodeString(192, 6692, 44));
        } // End Function
        
        public static string GetString193() {
            return Cache[193]??(DecodeString(193, 6736, 128));
        } // End Function
        
        public static string GetString194() {
            // Single byte at 6864. The slice before it, 128 bytes from 6736, ends at 6863, and the
            // 180-byte slice of GetString195 starts right after, at 6865.
            return Cache[194]??(DecodeString(194, 6864, 1));
        } // End Function
        
        public static string GetString195() {
            return Cache[195]??(DecodeString(195, 6865, 180));
        } // End Function
        
        public static string GetString196() {
            return Cache[196]??(DecodeString(196, 7045, 77));
        } // End Function
        
        public static string GetString197() {
            return Cache[197]??(DecodeString(197, 7122, 36));
        } // End Function
        
        public static string GetString198() {
            return Cache[198]??(DecodeString(198, 7158, 59));
        } // End Function
        
        public static string GetString199() {
            return Cache[199]??(DecodeString(199, 7217, 85));
        } // End Function
        
        public static string GetString200() {
            // 89 bytes from 7302, ending at 7390; GetString201 then reads only 2 bytes, at 7391.
            return Cache[200]??(DecodeString(200, 7302, 89));
        } // End Function
        
        public static string GetString201() {
            return Cache[201]??(DecodeString(201, 7391, 2));
        } // End Function
        
        public static string GetString202() {
            return Cache[202]??(DecodeString(202, 7393, 22));
        } // End Function
        
        public static string GetString203() {
            return Cache[203]??(DecodeString(203, 7415, 87));
        } // End Function
        
        public static string GetString204() {
            return Cache[204]??(DecodeString(204, 7502, 55));
        } // End Function
        
        public static string GetString205() {
            return Cache[205]??(DecodeString(205, 7557, 22));
        } // End Function
        
        public static string GetString206() {
            return Cache[206]??(DecodeString(206, 7579, 39));
        } // End Function
        
        public static string GetString207() {
            return Cache[207]??(DecodeString(207, 7618, 59));
        } // End Function
        
        public static string GetString208() {
            return Cache[208]??(DecodeString(208, 7677, 36));
        } // End Function
        
        public static string GetString209() {
            return Cache[209]??(DecodeString(209, 7713, 94));
        } // End Function
        
        public static string GetString210() {
            return Cache[210]??(DecodeString(210, 7807, 48));
        } // End Function
        
        public static string GetString211() {
            return Cache[211]??(DecodeString(211, 7855, 87));
        } // End Function
        
        public static string GetString212() {
            // 549 bytes from 7942, ending at 8490. This is the third-longest slice, behind the 644
            // bytes of GetString9 and the 372 bytes of GetString186.
            return Cache[212]??(DecodeString(212, 7942, 549));
        } // End Function
        
        public static string GetString213() {
            // 7942 + 549 = 8491, the byte right after GetString212's slice. This accessor reads 48
            // bytes, up to 8538.
            return Cache[213]??(DecodeString(213, 8491, 48));
        } // End Function
        
        public static string GetString214() {
            return Cache[214]??(DecodeString(214, 8539, 3));
        } // End Function
        
        public static string GetString215() {
            return Cache[215]??(DecodeString(215, 8542, 20));
        } // End Function
        
        public static string GetString216() {
            return Cache[216]??(DecodeString(216, 8562, 8));
        } // End Function
        
        public static string GetString217() {
            return Cache[217]??(DecodeString(217, 8570, 7));
        } // End Function
        
        public static string GetString218() {
            return Cache[218]??(DecodeString(218, 8577, 12));
        } // End Function
        
        public static string GetString219() {
            return Cache[219]??(DecodeString(219, 8589, 9));
        } // End Function
        
        public static string GetString220() {
            return Cache[220]??(DecodeString(220, 8598, 22));
        } // End Function
        
        public static string GetString221() {
            return Cache[221]??(DecodeString(221, 8620, 23));
        } // End Function
        
        public static string GetString222() {
            return Cache[222]??(DecodeString(222, 8643, 23));
        } // End Function
        
        public static string GetString223() {
            return Cache[223]??(DecodeString(223, 8666, 13));
        } // End Function
        
        public static string GetString224() {
            return Cache[224]??(DecodeString(224, 8679, 11));
        } // End Function
        
        public static string GetString225() {
            // 12 bytes from 8690, ending at 8701, with GetString226 starting at 8702.
            return Cache[225]??(DecodeString(225, 8690, 12));
        } // End Function
        
        public static string GetString226() {
            return Cache[226]??(DecodeString(226, 8702, 45));
        } // End Function
        
        public static string GetString227() {
            return Cache[227]??(DecodeString(227, 8747, 18));
        } // End Function
        
        public static string GetString228() {
            return Cache[228]??(DecodeString(228, 8765, 117));
        } // End Function
        
        public static string GetString229() {
            return Cache[229]??(DecodeString(229, 8882, 129));
        } // End Function
        
        public static string GetString230() {
            return Cache[230]??(DecodeString(230, 9011, 41));
        } // End Function
        
        public static string GetString231() {
            return Cache[231]??(DecodeString(231, 9052, 45));
        } // End Function
        
        public static string GetString232() {
            return Cache[232]??(DecodeString(232, 9097, 72));
        } // End Function
        
        public static string GetString233() {
            return Cache[233]??(DecodeString(233, 9169, 27));
        } // End Function
        
        public static string GetString234() {
            return Cache[234]??(DecodeString(234, 9196, 31));
        } // End Function
        
        public static string GetString235() {
            return Cache[235]??(DecodeString(235, 9227, 15));
        } // End Function
        
        public static string GetString236() {
            // 2 bytes at 9242 and 9243. The next accessor starts at 9244, so the pair is never
            // shared with a neighbour.
            return Cache[236]??(DecodeString(236, 9242, 2));
        } // End Function
        
        public static string GetString237() {
            return Cache[237]??(DecodeString(237, 9244, 35));
        } // End Function
        
        public static string GetString238() {
            return Cache[238]??(DecodeString(238, 9279, 39));
        } // End Function
        
        public static string GetString239() {
            return Cache[239]??(DecodeString(239, 9318, 22));
        } // End Function
        
        public static string GetString240() {
            return Cache[240]??(DecodeString(240, 9340, 52));
        } // End Function
        
        public static string GetString241() {
            return Cache[241]??(DecodeString(241, 9392, 56));
        } // End Function
        
        public static string GetString242() {
            return Cache[242]??(DecodeString(242, 9448, 35));
        } // End Function
        
        public static string GetString243() {
            return Cache[243]??(DecodeString(243, 9483, 25));
        } // End Function
        
        public static string GetString244() {
            return Cache[244]??(DecodeString(244, 9508, 40));
        } // End Function
        
        public static string GetString245() {
            return Cache[245]??(DecodeString(245, 9548, 61));
        } // End Function
        
        public static string GetString246() {
            return Cache[246]??(DecodeString(246, 9609, 20));
        } // End Function
        
        public static string GetString247() {
            return Cache[247]??(DecodeString(247, 9629, 24));
        } // End Function
        
        public static string GetString248() {
            return Cache[248]??(DecodeString(248, 9653, 30));
        } // End Function
        
        public static string GetString249() {
            return Cache[249]??(DecodeString(249, 9683, 10));
        } // End Function
        
        public static string GetString250() {
            // 5 bytes from 9693, ending at 9697; 9693 + 5 = 9698 is where GetString251 begins.
            return Cache[250]??(DecodeString(250, 9693, 5));
        } // End Function
        
        public static string GetString251() {
            return Cache[251]??(DecodeString(251, 9698, 8));
        } // End Function
        
        public static string GetString252() {
            return Cache[252]??(DecodeString(252, 9706, 3));
        } // End Function
        
        public static string GetString253() {
            return Cache[253]??(DecodeString(253, 9709, 8));
        } // End Function
        
        public static string GetString254() {
            return Cache[254]??(DecodeString(254, 9717, 9));
        } // End Function
        
        public static string GetString255() {
            return Cache[255]??(DecodeString(255, 9726, 9));
        } // End Function
        
        public static string GetString256() {
            return Cache[256]??(DecodeString(256, 9735, 12));
        } // End Function
        
        public static string GetString257() {
            return Cache[257]??(DecodeString(257, 9747, 7));
        } // End Function
        
        public static string GetString258() {
            return Cache[258]??(DecodeString(258, 9754, 14));
        } // End Function
        
        public static string GetString259() {
            return Cache[259]??(DecodeString(259, 9768, 11));
        } // End Function
        
        public static string GetString260() {
            return Cache[260]??(DecodeString(260, 9779, 12));
        } // End Function
        
        public static string GetString261() {
            return Cache[261]??(DecodeString(261, 9791, 14));
        } // End Function
        
        public static string GetString262() {
            return Cache[262]??(DecodeString(262, 9805, 8));
        } // End Function
        
        public static string GetString263() {
            return Cache[263]??(DecodeString(263, 9813, 10));
        } // End Function
        
        public static string GetString264() {
            return Cache[264]??(DecodeString(264, 9823, 11));
        } // End Function
        
        public static string GetString265() {
            return Cache[265]??(DecodeString(265, 9834, 39));
        } // End Function
        
        public static string GetString266() {
            return Cache[266]??(DecodeString(266, 9873, 72));
        } // End Function
        
        public static string GetString267() {
            return Cache[267]??(DecodeString(267, 9945, 38));
        } // End Function
        
        public static string GetString268() {
            return Cache[268]??(DecodeString(268, 9983, 25));
        } // End Function
        
        public static string GetString269() {
            return Cache[269]??(DecodeString(269, 10008, 14));
        } // End Function
        
        public static string GetString270() {
            return Cache[270]??(DecodeString(270, 10022, 17));
        } // End Function
        
        public static string GetString271() {
            return Cache[271]??(DecodeString(271, 10039, 9));
        } // End Function
        
        public static string GetString272() {
            return Cache[272]??(DecodeString(272, 10048, 11));
        } // End Function
        
        public static string GetString273() {
            return Cache[273]??(DecodeString(273, 10059, 15));
        } // End Function
        
        public static string GetString274() {
            return Cache[274]??(DecodeString(274, 10074, 14));
        } // End Function
        
        public static string GetString275() {
            // 26 bytes from 10088. GetString274 covers 10074 through 10087 (14 bytes), so there is
            // no gap before this slice.
            return Cache[275]??(DecodeString(275, 10088, 26));
        } // End Function
        
        public static string GetString276() {
            return Cache[276]??(DecodeString(276, 10114, 38));
        } // End Function
        
        public static string GetString277() {
            return Cache[277]??(DecodeString(277, 10152, 13));
        } // End Function
        
        public static string GetString278() {
            return Cache[278]??(DecodeString(278, 10165, 62));
        } // End Function
        
        public static string GetString279() {
            return Cache[279]??(DecodeString(279, 10227, 32));
        } // End Function
        
        public static string GetString280() {
            // 4 bytes at 10259 through 10262. If the four bytes form a single four-byte UTF-8
            // sequence, the result is one code point, which a .NET string holds as a surrogate
            // pair of 2 chars.
            return Cache[280]??(DecodeString(280, 10259, 4));
        } // End Function
        
        public static string GetString281() {
            return Cache[281]??(DecodeString(281, 10263, 57));
        } // End Function
        
        public static string GetString282() {
            return Cache[282]??(DecodeString(282, 10320, 37));
        } // End Function
        
        public static string GetString283() {
            return Cache[283]??(DecodeString(283, 10357, 44));
        } // End Function
        
        public static string GetString284() {
            return Cache[284]??(DecodeString(284, 10401, 23));
        } // End Function
        
        public static string GetString285() {
            return Cache[285]??(DecodeString(285, 10424, 29));
        } // End Function
        
        public static string GetString286() {
            return Cache[286]??(DecodeString(286, 10453, 11));
        } // End Function
        
        public static string GetString287() {
            return Cache[287]??(DecodeString(287, 10464, 60));
        } // End Function
        
        public static string GetString288() {
            return Cache[288]??(DecodeString(288, 10524, 5));
        } // End Function
        
        public static string GetString289() {
            return Cache[289]??(DecodeString(289, 10529, 48));
        } // End Function
        
        public static string GetString290() {
            return Cache[290]??(DecodeString(290, 10577, 31));
        } // End Function
        
        public static string GetString291() {
            return Cache[291]??(DecodeString(291, 10608, 83));
        } // End Function
        
        public static string GetString292() {
            // 152 bytes from 10691, ending at 10842; GetString293 then starts at 10843 with 6
            // bytes.
            return Cache[292]??(DecodeString(292, 10691, 152));
        } // End Function
        
        public static string GetString293() {
            return Cache[293]??(DecodeString(293, 10843, 6));
        } // End Function
        
        public static string GetString294() {
            return Cache[294]??(DecodeString(294, 10849, 9));
        } // End Function
        
        public static string GetString295() {
            return Cache[295]??(DecodeString(295, 10858, 99));
        } // End Function
        
        public static string GetString296() {
            // 100 bytes from 10957, ending at 11056; 10957 + 100 = 11057 is the start of
            // GetString297.
            return Cache[296]??(DecodeString(296, 10957, 100));
        } // End Function
        
        public static string GetString297() {
            return Cache[297]??(DecodeString(297, 11057, 10));
        } // End Function
        
        public static string GetString298() {
            return Cache[298]??(DecodeString(298, 11067, 35));
        } // End Function
        
        public static string GetString299() {
            return Cache[299]??(DecodeString(299, 11102, 11));
        } // End Function
        
        public static string GetString300() {
            // Slot 300, 10 bytes from 11113 through 11122. Like every accessor, it needs Cache to
            // have at least 301 elements for its own read to succeed.
            return Cache[300]??(DecodeString(300, 11113, 10));
        } // End Function
        
        public static string GetString301() {
            return Cache[301]??(DecodeString(301, 11123, 11));
        } // End Function
        
        public static string GetString302() {
            return Cache[302]??(DecodeString(302, 11134, 46));
        } // End Function
        
        public static string GetString303() {
            return Cache[303]??(DecodeString(303, 11180, 12));
        } // End Function
        
        public static string GetString304() {
            return Cache[304]??(DecodeString(304, 11192, 12));
        } // End Function
        
        public static string GetString305() {
            return Cache[305]??(DecodeString(305, 11204, 18));
        } // End Function
        
        public static string GetString306() {
            return Cache[306]??(DecodeString(306, 11222, 10));
        } // End Function
        
        public static string GetString307() {
            return Cache[307]??(DecodeString(307, 11232, 15));
        } // End Function
        
        public static string GetString308() {
            return Cache[308]??(DecodeString(308, 11247, 56));
        } // End Function
        
        public static string GetString309() {
            return Cache[309]??(DecodeString(309, 11303, 43));
        } // End Function
        
        public static string GetString310() {
            return Cache[310]??(DecodeString(310, 11346, 16));
        } // End Function
        
        public static string GetString311() {
            return Cache[311]??(DecodeString(311, 11362, 3));
        } // End Function
        
        public static string GetString312() {
            // 171 bytes from 11365, ending at 11535. GetString311 right before reads just 3 bytes,
            // 11362 through 11364.
            return Cache[312]??(DecodeString(312, 11365, 171));
        } // End Function
        
        public static string GetString313() {
            return Cache[313]??(DecodeString(313, 11536, 61));
        } // End Function
        
        public static string GetString314() {
            return Cache[314]??(DecodeString(314, 11597, 154));
        } // End Function
        
        public static string GetString315() {
            return Cache[315]??(DecodeString(315, 11751, 3));
        } // End Function
        
        public static string GetString316() {
            return Cache[316]??(DecodeString(316, 11754, 59));
        } // End Function
        
        public static string GetString317() {
            return Cache[317]??(DecodeString(317, 11813, 33));
        } // End Function
        
        public static string GetString318() {
            return Cache[318]??(DecodeString(318, 11846, 19));
        } // End Function
        
        public static string GetString319() {
            return Cache[319]??(DecodeString(319, 11865, 3));
        } // End Function
        
        public static string GetString320() {
            return Cache[320]??(DecodeString(320, 11868, 69));
        } // End Function
        
        public static string GetString321() {
            return Cache[321]??(DecodeString(321, 11937, 146));
        } // End Function
        
        public static string GetString322() {
            return Cache[322]??(DecodeString(322, 12083, 156));
        } // End Function
        
        public static string GetString323() {
            // 217 bytes from 12239, ending at 12455, inside a stretch of long values: 146, 156 and
            // then 217 bytes for the accessors numbered 321 to 323.
            return Cache[323]??(DecodeString(323, 12239, 217));
        } // End Function
        
        public static string GetString324() {
            return Cache[324]??(DecodeString(324, 12456, 47));
        } // End Function
        
        public static string GetString325() {
            // 79 bytes from 12503. GetString324 ends at 12502 (12456 + 47 = 12503), and this slice
            // ends at 12581.
            return Cache[325]??(DecodeString(325, 12503, 79));
        } // End Function
        
        public static string GetString326() {
            return Cache[326]??(DecodeString(326, 12582, 50));
        } // End Function
        
        public static string GetString327() {
            return Cache[327]??(DecodeString(327, 12632, 180));
        } // End Function
        
        public static string GetString328() {
            return Cache[328]??(DecodeString(328, 12812, 45));
        } // End Function
        
        public static string GetString329() {
            return Cache[329]??(DecodeString(329, 12857, 32));
        } // End Function
        
        public static string GetString330() {
            return Cache[330]??(DecodeString(330, 12889, 37));
        } // End Function
        
        public static string GetString331() {
            return Cache[331]??(DecodeString(331, 12926, 41));
        } // End Function
        
        public static string GetString332() {
            return Cache[332]??(DecodeString(332, 12967, 171));
        } // End Function
        
        public static string GetString333() {
            return Cache[333]??(DecodeString(333, 13138, 8));
        } // End Function
        
        public static string GetString334() {
            return Cache[334]??(DecodeString(334, 13146, 11));
        } // End Function
        
        public static string GetString335() {
            return Cache[335]??(DecodeString(335, 13157, 11));
        } // End Function
        
        public static string GetString336() {
            return Cache[336]??(DecodeString(336, 13168, 30));
        } // End Function
        
        public static string GetString337() {
            return Cache[337]??(DecodeString(337, 13198, 31));
        } // End Function
        
        public static string GetString338() {
            return Cache[338]??(DecodeString(338, 13229, 31));
        } // End Function
        
        public static string GetString339() {
            return Cache[339]??(DecodeString(339, 13260, 37));
        } // End Function
        
        public static string GetString340() {
            return Cache[340]??(DecodeString(340, 13297, 19));
        } // End Function
        
        public static string GetString341() {
            return Cache[341]??(DecodeString(341, 13316, 4));
        } // End Function
        
        public static string GetString342() {
            // Single byte at 13320, the last one-byte value in the table; GetString341 ends at
            // 13319 and GetString343 starts at 13321.
            return Cache[342]??(DecodeString(342, 13320, 1));
        } // End Function
        
        public static string GetString343() {
            return Cache[343]??(DecodeString(343, 13321, 13));
        } // End Function
        
        public static string GetString344() {
            return Cache[344]??(DecodeString(344, 13334, 22));
        } // End Function
        
        public static string GetString345() {
            return Cache[345]??(DecodeString(345, 13356, 77));
        } // End Function
        
        public static string GetString346() {
            return Cache[346]??(DecodeString(346, 13433, 133));
        } // End Function
        
        public static string GetString347() {
            // 214 bytes from 13566, ending at 13779, and the next accessor starts exactly at
            // 13780.
            return Cache[347]??(DecodeString(347, 13566, 214));
        } // End Function
        
        public static string GetString348() {
            // 216 bytes from 13780, ending at 13995; 13780 + 216 = 13996 is the start of
            // GetString349.
            return Cache[348]??(DecodeString(348, 13780, 216));
        } // End Function
        
        public static string GetString349() {
            return Cache[349]??(DecodeString(349, 13996, 22));
        } // End Function
        
        public static string GetString350() {
            // 22 bytes from 14018, the same length as GetString349, which runs from 13996 to
            // 14017.
            return Cache[350]??(DecodeString(350, 14018, 22));
        } // End Function
        
        public static string GetString351() {
            return Cache[351]??(DecodeString(351, 14040, 29));
        } // End Function
        
        public static string GetString352() {
            return Cache[352]??(DecodeString(352, 14069, 49));
        } // End Function
        
        public static string GetString353() {
            return Cache[353]??(DecodeString(353, 14118, 37));
        } // End Function
        
        public static string GetString354() {
            return Cache[354]??(DecodeString(354, 14155, 174));
        } // End Function
        
        public static string GetString355() {
            return Cache[355]??(DecodeString(355, 14329, 51));
        } // End Function
        
        public static string GetString356() {
            return Cache[356]??(DecodeString(356, 14380, 59));
        } // End Function
        
        public static string GetString357() {
            // 279 bytes from 14439, ending at 14717; GetString358 starts at 14718.
            return Cache[357]??(DecodeString(357, 14439, 279));
        } // End Function
        
        public static string GetString358() {
            return Cache[358]??(DecodeString(358, 14718, 31));
        } // End Function
        
        public static string GetString359() {
            return Cache[359]??(DecodeString(359, 14749, 43));
        } // End Function
        
        public static string GetString360() {
            return Cache[360]??(DecodeString(360, 14792, 59));
        } // End Function
        
        public static string GetString361() {
            return Cache[361]??(DecodeString(361, 14851, 12));
        } // End Function
        
        public static string GetString362() {
            return Cache[362]??(DecodeString(362, 14863, 25));
        } // End Function
        
        public static string GetString363() {
            return Cache[363]??(DecodeString(363, 14888, 37));
        } // End Function
        
        public static string GetString364() {
            return Cache[364]??(DecodeString(364, 14925, 10));
        } // End Function
        
        public static string GetString365() {
            // 4 bytes from 14935. From here to the end the values are short, from 4 to 10 bytes
            // each, and their ranges still follow the same chain of offsets.
            return Cache[365]??(DecodeString(365, 14935, 4));
        } // End Function
        
        public static string GetString366() {
            return Cache[366]??(DecodeString(366, 14939, 5));
        } // End Function
        
        public static string GetString367() {
            return Cache[367]??(DecodeString(367, 14944, 7));
        } // End Function
        
        public static string GetString368() {
            return Cache[368]??(DecodeString(368, 14951, 5));
        } // End Function
        
        public static string GetString369() {
            return Cache[369]??(DecodeString(369, 14956, 9));
        } // End Function
        
        public static string GetString370() {
            return Cache[370]??(DecodeString(370, 14965, 6));
        } // End Function
        
        public static string GetString371() {
            return Cache[371]??(DecodeString(371, 14971, 10));
        } // End Function
        
        public static string GetString372() {
            return Cache[372]??(DecodeString(372, 14981, 5));
        } // End Function
        
        public static string GetString373() {
            // The last accessor: 5 bytes from 14986, ending at byte 14990. This is the highest
            // index EncodedBytes must reach, which gives the 14991-byte minimum, and slot 373 is
            // the highest Cache index, which gives the 374-element minimum.
            return Cache[373]??(DecodeString(373, 14986, 5));
        } // End Function
    }
}
