/*
 * Serves a fixed set of text entries from one shared UTF-8 byte buffer, decoding each entry only
 * the first time it is asked for. Each numbered accessor pairs a Cache index with a byte offset
 * and byte length in Data. While that slot is still null, the accessor calls DecodeAndCache, which
 * decodes the byte range, stores the string in the slot and returns it; later calls return the
 * stored string without decoding. Data and Cache are shared static state and must be assigned
 * before any accessor runs. The entries sit back to back: every offset equals the previous entry's
 * offset plus its length.
 */
#nullable enable

namespace App.Strings;

using System.Runtime.InteropServices;
using System.Text;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class StringTable
{
    /// <summary>
    /// Holds every entry's UTF-8 bytes back to back, with no separators or terminators; an entry is
    /// found only by its offset and length. The accessors read up to byte 11463 (entry 385 at
    /// offset 11396 plus 67 bytes), so the array needs at least that many bytes. A shorter array
    /// makes GetString throw ArgumentOutOfRangeException for any entry past its end, and a null
    /// array makes it throw ArgumentNullException.
    /// </summary>
    internal static byte[] Data;

    /// <summary>
    /// Holds one decoded string per entry id, where null means not decoded yet. The accessors use
    /// indexes 0 to 385, so the array needs at least 386 slots; a smaller one throws
    /// IndexOutOfRangeException for the higher ids, and a null one throws on the first accessor
    /// call. The ?? checks depend on unfilled slots being null, which is how a new string array
    /// starts.
    /// </summary>
    internal static string[] Cache;

    /// <summary>
    /// Decodes length bytes of Data starting at offset, stores the string in Cache[id] and returns
    /// it. The caller's ?? expression therefore gets a value now, and the next call for the same id
    /// finds the slot filled. The three arguments come together from a single accessor, and nothing
    /// here checks that they belong together; a wrong offset still decodes, just into other text.
    /// Two concurrent first calls for one id can both decode and both write. Each writes a string
    /// with the same characters, and the later write replaces the earlier one.
    /// </summary>
    private static string? DecodeAndCache(int id, int offset, int length)
    {
        // The length counts bytes, not characters, so an entry can decode to fewer chars than its
        // byte length when it holds multi-byte sequences. Encoding.UTF8 replaces invalid sequences
        // with the replacement character instead of throwing. A range that cuts a multi-byte
        // sequence at either end decodes that fragment the same way.
        string text = Encoding.UTF8.GetString(StringTable.Data, offset, length);
        // The string is stored before it is returned, so the slot is filled even if the caller
        // discards the result. Nothing in this class clears a slot once it is filled, so every
        // call after the first completed decode skips decoding for this id.
        StringTable.Cache[id] = text;
        return text;
    }

    /// <summary>
    /// Entry 0 opens the buffer: offset 0, 29 bytes, covering bytes 0 to 28. On the first call
    /// Cache[0] is null, so DecodeAndCache(0, 0, 29) runs and fills the slot. The second call
    /// returns the stored reference directly.
    /// </summary>
    public static string TextEntry0() => StringTable.Cache[0] ?? StringTable.DecodeAndCache(0, 0, 29);

    /// <summary>
    /// Offset 29 is where entry 0 ends (0 + 29). Every accessor follows this rule: its offset is
    /// the previous offset plus the previous length.
    /// </summary>
    public static string TextEntry1() => StringTable.Cache[1] ?? StringTable.DecodeAndCache(1, 29, 12);

    /// <summary>
    /// Covers bytes 41 to 51. The start comes from 29 + 12, and 11 bytes follow, so entry 3 begins
    /// at 52.
    /// </summary>
    public static string TextEntry2() => StringTable.Cache[2] ?? StringTable.DecodeAndCache(2, 41, 11);

    /// <summary>
    /// Covers bytes 52 to 80. It has the same 29-byte length as entry 0, but the two are separate
    /// ranges, and each keeps its own cache slot.
    /// </summary>
    public static string TextEntry3() => StringTable.Cache[3] ?? StringTable.DecodeAndCache(3, 52, 29);

    /// <summary>
    /// In each accessor the Cache index and the id argument must be the same number. If they
    /// differ, the lookup checks one slot while the decode fills another, and this accessor would
    /// decode on every call while overwriting an unrelated entry.
    /// </summary>
    public static string TextEntry4() => StringTable.Cache[4] ?? StringTable.DecodeAndCache(4, 81, 46);

    /// <summary>
    /// Covers 126 bytes, from 127 to 252. Changing this length without shifting every later offset
    /// would make entry 6 at 253 overlap this entry or leave a gap before it.
    /// </summary>
    public static string TextEntry5() => StringTable.Cache[5] ?? StringTable.DecodeAndCache(5, 127, 126);

    public static string TextEntry6() => StringTable.Cache[6] ?? StringTable.DecodeAndCache(6, 253, 16);

    public static string TextEntry7() => StringTable.Cache[7] ?? StringTable.DecodeAndCache(7, 269, 11);

    public static string TextEntry8() => StringTable.Cache[8] ?? StringTable.DecodeAndCache(8, 280, 29);

    public static string TextEntry9() => StringTable.Cache[9] ?? StringTable.DecodeAndCache(9, 309, 46);

    /// <summary>
    /// Covers 180 bytes from 355, ending at byte 534, so entry 11 starts at 535.
    /// </summary>
    public static string TextEntry10() => StringTable.Cache[10] ?? StringTable.DecodeAndCache(10, 355, 180);

    /// <summary>
    /// Covers 184 bytes from 535, ending at 718; 535 + 184 = 719, which is entry 12's offset.
    /// </summary>
    public static string TextEntry11() => StringTable.Cache[11] ?? StringTable.DecodeAndCache(11, 535, 184);

    public static string TextEntry12() => StringTable.Cache[12] ?? StringTable.DecodeAndCache(12, 719, 56);

    public static string TextEntry13() => StringTable.Cache[13] ?? StringTable.DecodeAndCache(13, 775, 7);

    public static string TextEntry14() => StringTable.Cache[14] ?? StringTable.DecodeAndCache(14, 782, 7);

    /// <summary>
    /// Only 4 bytes, so the decoded string has at most 4 chars, whether the bytes are ASCII,
    /// multi-byte sequences or invalid bytes that become replacement characters.
    /// </summary>
    public static string TextEntry15() => StringTable.Cache[15] ?? StringTable.DecodeAndCache(15, 789, 4);

    public static string TextEntry16() => StringTable.Cache[16] ?? StringTable.DecodeAndCache(16, 793, 5);

    public static string TextEntry17() => StringTable.Cache[17] ?? StringTable.DecodeAndCache(17, 798, 5);

    public static string TextEntry18() => StringTable.Cache[18] ?? StringTable.DecodeAndCache(18, 803, 10);

    public static string TextEntry19() => StringTable.Cache[19] ?? StringTable.DecodeAndCache(19, 813, 10);

    public static string TextEntry20() => StringTable.Cache[20] ?? StringTable.DecodeAndCache(20, 823, 11);

    public static string TextEntry21() => StringTable.Cache[21] ?? StringTable.DecodeAndCache(21, 834, 14);

    /// <summary>
    /// Covers bytes 848 to 856, 9 bytes. The range lies inside the 1043 bytes that precede the
    /// large entry 41.
    /// </summary>
    public static string TextEntry22() => StringTable.Cache[22] ?? StringTable.DecodeAndCache(22, 848, 9);

    public static string TextEntry23() => StringTable.Cache[23] ?? StringTable.DecodeAndCache(23, 857, 14);

    public static string TextEntry24() => StringTable.Cache[24] ?? StringTable.DecodeAndCache(24, 871, 14);

    public static string TextEntry25() => StringTable.Cache[25] ?? StringTable.DecodeAndCache(25, 885, 19);

    public static string TextEntry26() => StringTable.Cache[26] ?? StringTable.DecodeAndCache(26, 904, 6);

    public static string TextEntry27() => StringTable.Cache[27] ?? StringTable.DecodeAndCache(27, 910, 15);

    public static string TextEntry28() => StringTable.Cache[28] ?? StringTable.DecodeAndCache(28, 925, 17);

    public static string TextEntry29() => StringTable.Cache[29] ?? StringTable.DecodeAndCache(29, 942, 5);

    /// <summary>
    /// Covers 12 bytes from 947, so entry 31 begins at 959 = 947 + 12.
    /// </summary>
    public static string TextEntry30() => StringTable.Cache[30] ?? StringTable.DecodeAndCache(30, 947, 12);

    public static string TextEntry31() => StringTable.Cache[31] ?? StringTable.DecodeAndCache(31, 959, 15);

    public static string TextEntry32() => StringTable.Cache[32] ?? StringTable.DecodeAndCache(32, 974, 9);

    public static string TextEntry33() => StringTable.Cache[33] ?? StringTable.DecodeAndCache(33, 983, 8);

    public static string TextEntry34() => StringTable.Cache[34] ?? StringTable.DecodeAndCache(34, 991, 10);

    public static string TextEntry35() => StringTable.Cache[35] ?? StringTable.DecodeAndCache(35, 1001, 7);

    public static string TextEntry36() => StringTable.Cache[36] ?? StringTable.DecodeAndCache(36, 1008, 6);

    public static string TextEntry37() => StringTable.Cache[37] ?? StringTable.DecodeAndCache(37, 1014, 8);

    public static string TextEntry38() => StringTable.Cache[38] ?? StringTable.DecodeAndCache(38, 1022, 7);

    public static string TextEntry39() => StringTable.Cache[39] ?? StringTable.DecodeAndCache(39, 1029, 9);

    /// <summary>
    /// Covers 5 bytes from 1038 to 1042, the last range before entry 41 at 1043.
    /// </summary>
    public static string TextEntry40() => StringTable.Cache[40] ?? StringTable.DecodeAndCache(40, 1038, 5);

    /// <summary>
    /// The largest entry, 1224 bytes from 1043 to 2266. The first call decodes the whole range into
    /// one string, and later calls return the cached reference without touching Data again.
    /// </summary>
    public static string TextEntry41() => StringTable.Cache[41] ?? StringTable.DecodeAndCache(41, 1043, 1224);

    /// <summary>
    /// Starts at 2267 = 1043 + 1224. Any edit to entry 41's length moves this offset and every one
    /// after it.
    /// </summary>
    public static string TextEntry42() => StringTable.Cache[42] ?? StringTable.DecodeAndCache(42, 2267, 37);

    public static string TextEntry43() => StringTable.Cache[43] ?? StringTable.DecodeAndCache(43, 2304, 62);

    /// <summary>
    /// Entries 44, 45 and 46 are 3 bytes each, at 2366, 2369 and 2372. The run ends at 2375, where
    /// entry 47 starts.
    /// </summary>
    public static string TextEntry44() => StringTable.Cache[44] ?? StringTable.DecodeAndCache(44, 2366, 3);

    public static string TextEntry45() => StringTable.Cache[45] ?? StringTable.DecodeAndCache(45, 2369, 3);

    public static string TextEntry46() => StringTable.Cache[46] ?? StringTable.DecodeAndCache(46, 2372, 3);

    public static string TextEntry47() => StringTable.Cache[47] ?? StringTable.DecodeAndCache(47, 2375, 27);

    public static string TextEntry48() => StringTable.Cache[48] ?? StringTable.DecodeAndCache(48, 2402, 19);

    public static string TextEntry49() => StringTable.Cache[49] ?? StringTable.DecodeAndCache(49, 2421, 6);

    public static string TextEntry50() => StringTable.Cache[50] ?? StringTable.DecodeAndCache(50, 2427, 9);

    public static string TextEntry51() => StringTable.Cache[51] ?? StringTable.DecodeAndCache(51, 2436, 6);

    public static string TextEntry52() => StringTable.Cache[52] ?? StringTable.DecodeAndCache(52, 2442, 7);

    public static string TextEntry53() => StringTable.Cache[53] ?? StringTable.DecodeAndCache(53, 2449, 10);

    public static string TextEntry54() => StringTable.Cache[54] ?? StringTable.DecodeAndCache(54, 2459, 12);

    public static string TextEntry55() => StringTable.Cache[55] ?? StringTable.DecodeAndCache(55, 2471, 6);

    public static string TextEntry56() => StringTable.Cache[56] ?? StringTable.DecodeAndCache(56, 2477, 4);

    public static string TextEntry57() => StringTable.Cache[57] ?? StringTable.DecodeAndCache(57, 2481, 7);

    public static string TextEntry58() => StringTable.Cache[58] ?? StringTable.DecodeAndCache(58, 2488, 8);

    /// <summary>
    /// Covers 2 bytes from 2496, so the next entry sits at 2498.
    /// </summary>
    public static string TextEntry59() => StringTable.Cache[59] ?? StringTable.DecodeAndCache(59, 2496, 2);

    /// <summary>
    /// A single byte at 2498. One byte always decodes to exactly one char: the ASCII character
    /// itself, or a replacement character if the byte is above 0x7F.
    /// </summary>
    public static string TextEntry60() => StringTable.Cache[60] ?? StringTable.DecodeAndCache(60, 2498, 1);

    /// <summary>
    /// Starts at 2499 = 2498 + 1, right after the one-byte entry 60.
    /// </summary>
    public static string TextEntry61() => StringTable.Cache[61] ?? StringTable.DecodeAndCache(61, 2499, 9);

    public static string TextEntry62() => StringTable.Cache[62] ?? StringTable.DecodeAndCache(62, 2508, 6);

    public static string TextEntry63() => StringTable.Cache[63] ?? StringTable.DecodeAndCache(63, 2514, 6);

    public static string TextEntry64() => StringTable.Cache[64] ?? StringTable.DecodeAndCache(64, 2520, 13);

    public static string TextEntry65() => StringTable.Cache[65] ?? StringTable.DecodeAndCache(65, 2533, 9);

    public static string TextEntry66() => StringTable.Cache[66] ?? StringTable.DecodeAndCache(66, 2542, 29);

    public static string TextEntry67() => StringTable.Cache[67] ?? StringTable.DecodeAndCache(67, 2571, 6);

    public static string TextEntry68() => StringTable.Cache[68] ?? StringTable.DecodeAndCache(68, 2577, 25);

    public static string TextEntry69() => StringTable.Cache[69] ?? StringTable.DecodeAndCache(69, 2602, 6);

    public static string TextEntry70() => StringTable.Cache[70] ?? StringTable.DecodeAndCache(70, 2608, 35);

    public static string TextEntry71() => StringTable.Cache[71] ?? StringTable.DecodeAndCache(71, 2643, 8);

    public static string TextEntry72() => StringTable.Cache[72] ?? StringTable.DecodeAndCache(72, 2651, 30);

    public static string TextEntry73() => StringTable.Cache[73] ?? StringTable.DecodeAndCache(73, 2681, 6);

    public static string TextEntry74() => StringTable.Cache[74] ?? StringTable.DecodeAndCache(74, 2687, 25);

    public static string TextEntry75() => StringTable.Cache[75] ?? StringTable.DecodeAndCache(75, 2712, 8);

    public static string TextEntry76() => StringTable.Cache[76] ?? StringTable.DecodeAndCache(76, 2720, 40);

    public static string TextEntry77() => StringTable.Cache[77] ?? StringTable.DecodeAndCache(77, 2760, 6);

    public static string TextEntry78() => StringTable.Cache[78] ?? StringTable.DecodeAndCache(78, 2766, 19);

    public static string TextEntry79() => StringTable.Cache[79] ?? StringTable.DecodeAndCache(79, 2785, 19);

    /// <summary>
    /// Covers 44 bytes from 2804, ending at 2847; entry 81 begins at 2848.
    /// </summary>
    public static string TextEntry80() => StringTable.Cache[80] ?? StringTable.DecodeAndCache(80, 2804, 44);

    public static string TextEntry81() => StringTable.Cache[81] ?? StringTable.DecodeAndCache(81, 2848, 17);

    public static string TextEntry82() => StringTable.Cache[82] ?? StringTable.DecodeAndCache(82, 2865, 59);

    public static string TextEntry83() => StringTable.Cache[83] ?? StringTable.DecodeAndCache(83, 2924, 22);

    public static string TextEntry84() => StringTable.Cache[84] ?? StringTable.DecodeAndCache(84, 2946, 57);

    public static string TextEntry85() => StringTable.Cache[85] ?? StringTable.DecodeAndCache(85, 3003, 7);

    public static string TextEntry86() => StringTable.Cache[86] ?? StringTable.DecodeAndCache(86, 3010, 25);

    public static string TextEntry87() => StringTable.Cache[87] ?? StringTable.DecodeAndCache(87, 3035, 4);

    public static string TextEntry88() => StringTable.Cache[88] ?? StringTable.DecodeAndCache(88, 3039, 5);

    public static string TextEntry89() => StringTable.Cache[89] ?? StringTable.DecodeAndCache(89, 3044, 5);

    public static string TextEntry90() => StringTable.Cache[90] ?? StringTable.DecodeAndCache(90, 3049, 6);

    public static string TextEntry91() => StringTable.Cache[91] ?? StringTable.DecodeAndCache(91, 3055, 19);

    public static string TextEntry92() => StringTable.Cache[92] ?? StringTable.DecodeAndCache(92, 3074, 19);

    public static string TextEntry93() => StringTable.Cache[93] ?? StringTable.DecodeAndCache(93, 3093, 31);

    public static string TextEntry94() => StringTable.Cache[94] ?? StringTable.DecodeAndCache(94, 3124, 23);

    public static string TextEntry95() => StringTable.Cache[95] ?? StringTable.DecodeAndCache(95, 3147, 40);

    public static string TextEntry96() => StringTable.Cache[96] ?? StringTable.DecodeAndCache(96, 3187, 33);

    public static string TextEntry97() => StringTable.Cache[97] ?? StringTable.DecodeAndCache(97, 3220, 12);

    public static string TextEntry98() => StringTable.Cache[98] ?? StringTable.DecodeAndCache(98, 3232, 14);

    public static string TextEntry99() => StringTable.Cache[99] ?? StringTable.DecodeAndCache(99, 3246, 14);

    public static string TextEntry100() => StringTable.Cache[100] ?? StringTable.DecodeAndCache(100, 3260, 24);

    public static string TextEntry101() => StringTable.Cache[101] ?? StringTable.DecodeAndCache(101, 3284, 21);

    /// <summary>
    /// Covers 94 bytes from 3305, ending at 3398, and entry 103 follows at 3399.
    /// </summary>
    public static string TextEntry102() => StringTable.Cache[102] ?? StringTable.DecodeAndCache(102, 3305, 94);

    public static string TextEntry103() => StringTable.Cache[103] ?? StringTable.DecodeAndCache(103, 3399, 81);

    public static string TextEntry104() => StringTable.Cache[104] ?? StringTable.DecodeAndCache(104, 3480, 58);

    public static string TextEntry105() => StringTable.Cache[105] ?? StringTable.DecodeAndCache(105, 3538, 38);

    public static string TextEntry106() => StringTable.Cache[106] ?? StringTable.DecodeAndCache(106, 3576, 74);

    public static string TextEntry107() => StringTable.Cache[107] ?? StringTable.DecodeAndCache(107, 3650, 12);

    public static string TextEntry108() => StringTable.Cache[108] ?? StringTable.DecodeAndCache(108, 3662, 9);

    /// <summary>
    /// A one-byte entry at 3671, followed by entry 110 at 3672.
    /// </summary>
    public static string TextEntry109() => StringTable.Cache[109] ?? StringTable.DecodeAndCache(109, 3671, 1);

    public static string TextEntry110() => StringTable.Cache[110] ?? StringTable.DecodeAndCache(110, 3672, 58);

    /// <summary>
    /// Covers 56 bytes from 3730 to 3785, so it ends where the zero-length entry 112 sits.
    /// </summary>
    public static string TextEntry111() => StringTable.Cache[111] ?? StringTable.DecodeAndCache(111, 3730, 56);

    /// <summary>
    /// Zero bytes at 3786. GetString returns an empty string for a zero count; that string is
    /// non-null, so it is cached and later calls skip decoding like any other entry.
    /// </summary>
    public static string TextEntry112() => StringTable.Cache[112] ?? StringTable.DecodeAndCache(112, 3786, 0);

    /// <summary>
    /// Shares offset 3786 with entry 112 because entry 112 occupies no bytes; this entry's 9 bytes
    /// run from 3786 to 3794.
    /// </summary>
    public static string TextEntry113() => StringTable.Cache[113] ?? StringTable.DecodeAndCache(113, 3786, 9);

    public static string TextEntry114() => StringTable.Cache[114] ?? StringTable.DecodeAndCache(114, 3795, 8);

    public static string TextEntry115() => StringTable.Cache[115] ?? StringTable.DecodeAndCache(115, 3803, 11);

    public static string TextEntry116() => StringTable.Cache[116] ?? StringTable.DecodeAndCache(116, 3814, 5);

    public static string TextEntry117() => StringTable.Cache[117] ?? StringTable.DecodeAndCache(117, 3819, 12);

    public static string TextEntry118() => StringTable.Cache[118] ?? StringTable.DecodeAndCache(118, 3831, 11);

    public static string TextEntry119() => StringTable.Cache[119] ?? StringTable.DecodeAndCache(119, 3842, 3);

    public static string TextEntry120() => StringTable.Cache[120] ?? StringTable.DecodeAndCache(120, 3845, 5);

    public static string TextEntry121() => StringTable.Cache[121] ?? StringTable.DecodeAndCache(121, 3850, 5);

    public static string TextEntry122() => StringTable.Cache[122] ?? StringTable.DecodeAndCache(122, 3855, 6);

    public static string TextEntry123() => StringTable.Cache[123] ?? StringTable.DecodeAndCache(123, 3861, 5);

    public static string TextEntry124() => StringTable.Cache[124] ?? StringTable.DecodeAndCache(124, 3866, 3);

    public static string TextEntry125() => StringTable.Cache[125] ?? StringTable.DecodeAndCache(125, 3869, 6);

    public static string TextEntry126() => StringTable.Cache[126] ?? StringTable.DecodeAndCache(126, 3875, 8);

    public static string TextEntry127() => StringTable.Cache[127] ?? StringTable.DecodeAndCache(127, 3883, 16);

    public static string TextEntry128() => StringTable.Cache[128] ?? StringTable.DecodeAndCache(128, 3899, 4);

    public static string TextEntry129() => StringTable.Cache[129] ?? StringTable.DecodeAndCache(129, 3903, 10);

    public static string TextEntry130() => StringTable.Cache[130] ?? StringTable.DecodeAndCache(130, 3913, 20);

    /// <summary>
    /// Covers 164 bytes from 3933 to 4096, and entry 132 follows at 4097.
    /// </summary>
    public static string TextEntry131() => StringTable.Cache[131] ?? StringTable.DecodeAndCache(131, 3933, 164);

    /// <summary>
    /// Covers 149 bytes from 4097 to 4245; 4097 + 149 = 4246, entry 133's offset.
    /// </summary>
    public static string TextEntry132() => StringTable.Cache[132] ?? StringTable.DecodeAndCache(132, 4097, 149);

    public static string TextEntry133() => StringTable.Cache[133] ?? StringTable.DecodeAndCache(133, 4246, 21);

    public static string TextEntry134() => StringTable.Cache[134] ?? StringTable.DecodeAndCache(134, 4267, 6);

    public static string TextEntry135() => StringTable.Cache[135] ?? StringTable.DecodeAndCache(135, 4273, 9);

    public static string TextEntry136() => StringTable.Cache[136] ?? StringTable.DecodeAndCache(136, 4282, 5);

    public static string TextEntry137() => StringTable.Cache[137] ?? StringTable.DecodeAndCache(137, 4287, 58);

    public static string TextEntry138() => StringTable.Cache[138] ?? StringTable.DecodeAndCache(138, 4345, 14);

    public static string TextEntry139() => StringTable.Cache[139] ?? StringTable.DecodeAndCache(139, 4359, 12);

    /// <summary>
    /// One-byte entries 141 and 143 alternate with the 12-byte entries 140, 142 and 144. The
    /// offsets run 4371 + 12 = 4383, + 1 = 4384, + 12 = 4396, + 1 = 4397, + 12 = 4409.
    /// </summary>
    public static string TextEntry140() => StringTable.Cache[140] ?? StringTable.DecodeAndCache(140, 4371, 12);

    public static string TextEntry141() => StringTable.Cache[141] ?? StringTable.DecodeAndCache(141, 4383, 1);

    public static string TextEntry142() => StringTable.Cache[142] ?? StringTable.DecodeAndCache(142, 4384, 12);

    public static string TextEntry143() => StringTable.Cache[143] ?? StringTable.DecodeAndCache(143, 4396, 1);

    public static string TextEntry144() => StringTable.Cache[144] ?? StringTable.DecodeAndCache(144, 4397, 12);

    /// <summary>
    /// Entries 145, 146 and 147 are 21 bytes each, at 4409, 4430 and 4451. The run ends at 4472 =
    /// 4409 + 3 × 21.
    /// </summary>
    public static string TextEntry145() => StringTable.Cache[145] ?? StringTable.DecodeAndCache(145, 4409, 21);

    public static string TextEntry146() => StringTable.Cache[146] ?? StringTable.DecodeAndCache(146, 4430, 21);

    public static string TextEntry147() => StringTable.Cache[147] ?? StringTable.DecodeAndCache(147, 4451, 21);

    public static string TextEntry148() => StringTable.Cache[148] ?? StringTable.DecodeAndCache(148, 4472, 6);

    public static string TextEntry149() => StringTable.Cache[149] ?? StringTable.DecodeAndCache(149, 4478, 14);

    public static string TextEntry150() => StringTable.Cache[150] ?? StringTable.DecodeAndCache(150, 4492, 14);

    public static string TextEntry151() => StringTable.Cache[151] ?? StringTable.DecodeAndCache(151, 4506, 10);

    public static string TextEntry152() => StringTable.Cache[152] ?? StringTable.DecodeAndCache(152, 4516, 15);

    /// <summary>
    /// One byte at 4531; entry 154 starts at 4532.
    /// </summary>
    public static string TextEntry153() => StringTable.Cache[153] ?? StringTable.DecodeAndCache(153, 4531, 1);

    public static string TextEntry154() => StringTable.Cache[154] ?? StringTable.DecodeAndCache(154, 4532, 13);

    public static string TextEntry155() => StringTable.Cache[155] ?? StringTable.DecodeAndCache(155, 4545, 11);

    public static string TextEntry156() => StringTable.Cache[156] ?? StringTable.DecodeAndCache(156, 4556, 9);

    public static string TextEntry157() => StringTable.Cache[157] ?? StringTable.DecodeAndCache(157, 4565, 27);

    public static string TextEntry158() => StringTable.Cache[158] ?? StringTable.DecodeAndCache(158, 4592, 30);

    public static string TextEntry159() => StringTable.Cache[159] ?? StringTable.DecodeAndCache(159, 4622, 10);

    public static string TextEntry160() => StringTable.Cache[160] ?? StringTable.DecodeAndCache(160, 4632, 14);

    public static string TextEntry161() => StringTable.Cache[161] ?? StringTable.DecodeAndCache(161, 4646, 19);

    /// <summary>
    /// Covers 2 bytes at 4665 and 4666.
    /// </summary>
    public static string TextEntry162() => StringTable.Cache[162] ?? StringTable.DecodeAndCache(162, 4665, 2);

    public static string TextEntry163() => StringTable.Cache[163] ?? StringTable.DecodeAndCache(163, 4667, 10);

    /// <summary>
    /// Five 3-byte entries, 164 through 168, cover 4677 to 4691. Entry 169 begins at 4692 = 4677 +
    /// 5 × 3.
    /// </summary>
    public static string TextEntry164() => StringTable.Cache[164] ?? StringTable.DecodeAndCache(164, 4677, 3);

    public static string TextEntry165() => StringTable.Cache[165] ?? StringTable.DecodeAndCache(165, 4680, 3);

    public static string TextEntry166() => StringTable.Cache[166] ?? StringTable.DecodeAndCache(166, 4683, 3);

    public static string TextEntry167() => StringTable.Cache[167] ?? StringTable.DecodeAndCache(167, 4686, 3);

    public static string TextEntry168() => StringTable.Cache[168] ?? StringTable.DecodeAndCache(168, 4689, 3);

    public static string TextEntry169() => StringTable.Cache[169] ?? StringTable.DecodeAndCache(169, 4692, 7);

    public static string TextEntry170() => StringTable.Cache[170] ?? StringTable.DecodeAndCache(170, 4699, 8);

    public static string TextEntry171() => StringTable.Cache[171] ?? StringTable.DecodeAndCache(171, 4707, 7);

    public static string TextEntry172() => StringTable.Cache[172] ?? StringTable.DecodeAndCache(172, 4714, 9);

    public static string TextEntry173() => StringTable.Cache[173] ?? StringTable.DecodeAndCache(173, 4723, 6);

    public static string TextEntry174() => StringTable.Cache[174] ?? StringTable.DecodeAndCache(174, 4729, 6);

    public static string TextEntry175() => StringTable.Cache[175] ?? StringTable.DecodeAndCache(175, 4735, 5);

    public static string TextEntry176() => StringTable.Cache[176] ?? StringTable.DecodeAndCache(176, 4740, 7);

    /// <summary>
    /// Six 6-byte entries, 177 through 182, start here at 4747. 4747 + 6 × 6 = 4783, where entry
    /// 183 begins.
    /// </summary>
    public static string TextEntry177() => StringTable.Cache[177] ?? StringTable.DecodeAndCache(177, 4747, 6);

    public static string TextEntry178() => StringTable.Cache[178] ?? StringTable.DecodeAndCache(178, 4753, 6);

    public static string TextEntry179() => StringTable.Cache[179] ?? StringTable.DecodeAndCache(179, 4759, 6);

    public static string TextEntry180() => StringTable.Cache[180] ?? StringTable.DecodeAndCache(180, 4765, 6);

    public static string TextEntry181() => StringTable.Cache[181] ?? StringTable.DecodeAndCache(181, 4771, 6);

    public static string TextEntry182() => StringTable.Cache[182] ?? StringTable.DecodeAndCache(182, 4777, 6);

    /// <summary>
    /// Covers 58 bytes from 4783 to 4840, after the run of 6-byte entries.
    /// </summary>
    public static string TextEntry183() => StringTable.Cache[183] ?? StringTable.DecodeAndCache(183, 4783, 58);

    public static string TextEntry184() => StringTable.Cache[184] ?? StringTable.DecodeAndCache(184, 4841, 23);

    public static string TextEntry185() => StringTable.Cache[185] ?? StringTable.DecodeAndCache(185, 4864, 28);

    public static string TextEntry186() => StringTable.Cache[186] ?? StringTable.DecodeAndCache(186, 4892, 20);

    public static string TextEntry187() => StringTable.Cache[187] ?? StringTable.DecodeAndCache(187, 4912, 29);

    public static string TextEntry188() => StringTable.Cache[188] ?? StringTable.DecodeAndCache(188, 4941, 18);

    public static string TextEntry189() => StringTable.Cache[189] ?? StringTable.DecodeAndCache(189, 4959, 14);

    public static string TextEntry190() => StringTable.Cache[190] ?? StringTable.DecodeAndCache(190, 4973, 16);

    public static string TextEntry191() => StringTable.Cache[191] ?? StringTable.DecodeAndCache(191, 4989, 35);

    public static string TextEntry192() => StringTable.Cache[192] ?? StringTable.DecodeAndCache(192, 5024, 38);

    public static string TextEntry193() => StringTable.Cache[193] ?? StringTable.DecodeAndCache(193, 5062, 16);

    public static string TextEntry194() => StringTable.Cache[194] ?? StringTable.DecodeAndCache(194, 5078, 8);

    /// <summary>
    /// Entries 195 and 196 are one byte each, at 5086 and 5087. Entry 197 starts at 5088.
    /// </summary>
    public static string TextEntry195() => StringTable.Cache[195] ?? StringTable.DecodeAndCache(195, 5086, 1);

    public static string TextEntry196() => StringTable.Cache[196] ?? StringTable.DecodeAndCache(196, 5087, 1);

    public static string TextEntry197() => StringTable.Cache[197] ?? StringTable.DecodeAndCache(197, 5088, 18);

    public static string TextEntry198() => StringTable.Cache[198] ?? StringTable.DecodeAndCache(198, 5106, 11);

    public static string TextEntry199() => StringTable.Cache[199] ?? StringTable.DecodeAndCache(199, 5117, 8);

    public static string TextEntry200() => StringTable.Cache[200] ?? StringTable.DecodeAndCache(200, 5125, 6);

    public static string TextEntry201() => StringTable.Cache[201] ?? StringTable.DecodeAndCache(201, 5131, 12);

    public static string TextEntry202() => StringTable.Cache[202] ?? StringTable.DecodeAndCache(202, 5143, 10);

    public static string TextEntry203() => StringTable.Cache[203] ?? StringTable.DecodeAndCache(203, 5153, 7);

    public static string TextEntry204() => StringTable.Cache[204] ?? StringTable.DecodeAndCache(204, 5160, 6);

    public static string TextEntry205() => StringTable.Cache[205] ?? StringTable.DecodeAndCache(205, 5166, 5);

    public static string TextEntry206() => StringTable.Cache[206] ?? StringTable.DecodeAndCache(206, 5171, 12);

    public static string TextEntry207() => StringTable.Cache[207] ?? StringTable.DecodeAndCache(207, 5183, 16);

    public static string TextEntry208() => StringTable.Cache[208] ?? StringTable.DecodeAndCache(208, 5199, 18);

    public static string TextEntry209() => StringTable.Cache[209] ?? StringTable.DecodeAndCache(209, 5217, 18);

    public static string TextEntry210() => StringTable.Cache[210] ?? StringTable.DecodeAndCache(210, 5235, 12);

    /// <summary>
    /// Covers 37 bytes from 5247, ending at 5283; entry 212 starts at 5284.
    /// </summary>
    public static string TextEntry211() => StringTable.Cache[211] ?? StringTable.DecodeAndCache(211, 5247, 37);

    public static string TextEntry212() => StringTable.Cache[212] ?? StringTable.DecodeAndCache(212, 5284, 14);

    public static string TextEntry213() => StringTable.Cache[213] ?? StringTable.DecodeAndCache(213, 5298, 10);

    public static string TextEntry214() => StringTable.Cache[214] ?? StringTable.DecodeAndCache(214, 5308, 8);

    public static string TextEntry215() => StringTable.Cache[215] ?? StringTable.DecodeAndCache(215, 5316, 7);

    public static string TextEntry216() => StringTable.Cache[216] ?? StringTable.DecodeAndCache(216, 5323, 8);

    public static string TextEntry217() => StringTable.Cache[217] ?? StringTable.DecodeAndCache(217, 5331, 7);

    public static string TextEntry218() => StringTable.Cache[218] ?? StringTable.DecodeAndCache(218, 5338, 5);

    public static string TextEntry219() => StringTable.Cache[219] ?? StringTable.DecodeAndCache(219, 5343, 10);

    public static string TextEntry220() => StringTable.Cache[220] ?? StringTable.DecodeAndCache(220, 5353, 7);

    public static string TextEntry221() => StringTable.Cache[221] ?? StringTable.DecodeAndCache(221, 5360, 6);

    public static string TextEntry222() => StringTable.Cache[222] ?? StringTable.DecodeAndCache(222, 5366, 4);

    public static string TextEntry223() => StringTable.Cache[223] ?? StringTable.DecodeAndCache(223, 5370, 4);

    public static string TextEntry224() => StringTable.Cache[224] ?? StringTable.DecodeAndCache(224, 5374, 9);

    public static string TextEntry225() => StringTable.Cache[225] ?? StringTable.DecodeAndCache(225, 5383, 9);

    public static string TextEntry226() => StringTable.Cache[226] ?? StringTable.DecodeAndCache(226, 5392, 7);

    public static string TextEntry227() => StringTable.Cache[227] ?? StringTable.DecodeAndCache(227, 5399, 7);

    public static string TextEntry228() => StringTable.Cache[228] ?? StringTable.DecodeAndCache(228, 5406, 6);

    public static string TextEntry229() => StringTable.Cache[229] ?? StringTable.DecodeAndCache(229, 5412, 6);

    public static string TextEntry230() => StringTable.Cache[230] ?? StringTable.DecodeAndCache(230, 5418, 6);

    public static string TextEntry231() => StringTable.Cache[231] ?? StringTable.DecodeAndCache(231, 5424, 4);

    public static string TextEntry232() => StringTable.Cache[232] ?? StringTable.DecodeAndCache(232, 5428, 5);

    /// <summary>
    /// Entries 233 and 234 are 3 bytes each, at 5433 and 5436. Entry 235 starts at 5439.
    /// </summary>
    public static string TextEntry233() => StringTable.Cache[233] ?? StringTable.DecodeAndCache(233, 5433, 3);

    public static string TextEntry234() => StringTable.Cache[234] ?? StringTable.DecodeAndCache(234, 5436, 3);

    public static string TextEntry235() => StringTable.Cache[235] ?? StringTable.DecodeAndCache(235, 5439, 23);

    public static string TextEntry236() => StringTable.Cache[236] ?? StringTable.DecodeAndCache(236, 5462, 43);

    public static string TextEntry237() => StringTable.Cache[237] ?? StringTable.DecodeAndCache(237, 5505, 42);

    public static string TextEntry238() => StringTable.Cache[238] ?? StringTable.DecodeAndCache(238, 5547, 40);

    /// <summary>
    /// Covers 64 bytes from 5587 to 5650.
    /// </summary>
    public static string TextEntry239() => StringTable.Cache[239] ?? StringTable.DecodeAndCache(239, 5587, 64);

    public static string TextEntry240() => StringTable.Cache[240] ?? StringTable.DecodeAndCache(240, 5651, 15);

    public static string TextEntry241() => StringTable.Cache[241] ?? StringTable.DecodeAndCache(241, 5666, 18);

    public static string TextEntry242() => StringTable.Cache[242] ?? StringTable.DecodeAndCache(242, 5684, 23);

    public static string TextEntry243() => StringTable.Cache[243] ?? StringTable.DecodeAndCache(243, 5707, 3);

    public static string TextEntry244() => StringTable.Cache[244] ?? StringTable.DecodeAndCache(244, 5710, 20);

    /// <summary>
    /// Covers 128 bytes from 5730 to 5857, followed by a one-byte entry at 5858.
    /// </summary>
    public static string TextEntry245() => StringTable.Cache[245] ?? StringTable.DecodeAndCache(245, 5730, 128);

    /// <summary>
    /// One byte at 5858; 5858 + 1 = 5859 is entry 247's offset.
    /// </summary>
    public static string TextEntry246() => StringTable.Cache[246] ?? StringTable.DecodeAndCache(246, 5858, 1);

    public static string TextEntry247() => StringTable.Cache[247] ?? StringTable.DecodeAndCache(247, 5859, 19);

    public static string TextEntry248() => StringTable.Cache[248] ?? StringTable.DecodeAndCache(248, 5878, 46);

    public static string TextEntry249() => StringTable.Cache[249] ?? StringTable.DecodeAndCache(249, 5924, 10);

    public static string TextEntry250() => StringTable.Cache[250] ?? StringTable.DecodeAndCache(250, 5934, 18);

    public static string TextEntry251() => StringTable.Cache[251] ?? StringTable.DecodeAndCache(251, 5952, 4);

    public static string TextEntry252() => StringTable.Cache[252] ?? StringTable.DecodeAndCache(252, 5956, 2);

    public static string TextEntry253() => StringTable.Cache[253] ?? StringTable.DecodeAndCache(253, 5958, 6);

    /// <summary>
    /// Covers 71 bytes from 5964, ending at 6034; entry 255 begins at 6035.
    /// </summary>
    public static string TextEntry254() => StringTable.Cache[254] ?? StringTable.DecodeAndCache(254, 5964, 71);

    public static string TextEntry255() => StringTable.Cache[255] ?? StringTable.DecodeAndCache(255, 6035, 39);

    public static string TextEntry256() => StringTable.Cache[256] ?? StringTable.DecodeAndCache(256, 6074, 45);

    public static string TextEntry257() => StringTable.Cache[257] ?? StringTable.DecodeAndCache(257, 6119, 34);

    public static string TextEntry258() => StringTable.Cache[258] ?? StringTable.DecodeAndCache(258, 6153, 12);

    /// <summary>
    /// One byte at 6165, between the 12-byte entry 258 and the 32-byte entry 260.
    /// </summary>
    public static string TextEntry259() => StringTable.Cache[259] ?? StringTable.DecodeAndCache(259, 6165, 1);

    public static string TextEntry260() => StringTable.Cache[260] ?? StringTable.DecodeAndCache(260, 6166, 32);

    /// <summary>
    /// Entries 260 and 261 are 32 bytes each, at 6166 and 6198. Entry 262 begins at 6230 = 6166 + 2
    /// × 32.
    /// </summary>
    public static string TextEntry261() => StringTable.Cache[261] ?? StringTable.DecodeAndCache(261, 6198, 32);

    public static string TextEntry262() => StringTable.Cache[262] ?? StringTable.DecodeAndCache(262, 6230, 61);

    public static string TextEntry263() => StringTable.Cache[263] ?? StringTable.DecodeAndCache(263, 6291, 21);

    public static string TextEntry264() => StringTable.Cache[264] ?? StringTable.DecodeAndCache(264, 6312, 6);

    public static string TextEntry265() => StringTable.Cache[265] ?? StringTable.DecodeAndCache(265, 6318, 58);

    public static string TextEntry266() => StringTable.Cache[266] ?? StringTable.DecodeAndCache(266, 6376, 4);

    public static string TextEntry267() => StringTable.Cache[267] ?? StringTable.DecodeAndCache(267, 6380, 3);

    public static string TextEntry268() => StringTable.Cache[268] ?? StringTable.DecodeAndCache(268, 6383, 5);

    public static string TextEntry269() => StringTable.Cache[269] ?? StringTable.DecodeAndCache(269, 6388, 9);

    public static string TextEntry270() => StringTable.Cache[270] ?? StringTable.DecodeAndCache(270, 6397, 54);

    public static string TextEntry271() => StringTable.Cache[271] ?? StringTable.DecodeAndCache(271, 6451, 55);

    public static string TextEntry272() => StringTable.Cache[272] ?? StringTable.DecodeAndCache(272, 6506, 32);

    /// <summary>
    /// Covers 105 bytes from 6538 to 6642.
    /// </summary>
    public static string TextEntry273() => StringTable.Cache[273] ?? StringTable.DecodeAndCache(273, 6538, 105);

    public static string TextEntry274() => StringTable.Cache[274] ?? StringTable.DecodeAndCache(274, 6643, 67);

    /// <summary>
    /// Covers 173 bytes from 6710; 6710 + 173 = 6883, where entry 276 starts.
    /// </summary>
    public static string TextEntry275() => StringTable.Cache[275] ?? StringTable.DecodeAndCache(275, 6710, 173);

    public static string TextEntry276() => StringTable.Cache[276] ?? StringTable.DecodeAndCache(276, 6883, 56);

    public static string TextEntry277() => StringTable.Cache[277] ?? StringTable.DecodeAndCache(277, 6939, 66);

    public static string TextEntry278() => StringTable.Cache[278] ?? StringTable.DecodeAndCache(278, 7005, 92);

    public static string TextEntry279() => StringTable.Cache[279] ?? StringTable.DecodeAndCache(279, 7097, 4);

    public static string TextEntry280() => StringTable.Cache[280] ?? StringTable.DecodeAndCache(280, 7101, 7);

    /// <summary>
    /// Covers 87 bytes from 7108, and entry 282's 86 bytes follow at 7195 and end at 7280.
    /// </summary>
    public static string TextEntry281() => StringTable.Cache[281] ?? StringTable.DecodeAndCache(281, 7108, 87);

    public static string TextEntry282() => StringTable.Cache[282] ?? StringTable.DecodeAndCache(282, 7195, 86);

    public static string TextEntry283() => StringTable.Cache[283] ?? StringTable.DecodeAndCache(283, 7281, 5);

    public static string TextEntry284() => StringTable.Cache[284] ?? StringTable.DecodeAndCache(284, 7286, 3);

    public static string TextEntry285() => StringTable.Cache[285] ?? StringTable.DecodeAndCache(285, 7289, 5);

    public static string TextEntry286() => StringTable.Cache[286] ?? StringTable.DecodeAndCache(286, 7294, 12);

    public static string TextEntry287() => StringTable.Cache[287] ?? StringTable.DecodeAndCache(287, 7306, 14);

    public static string TextEntry288() => StringTable.Cache[288] ?? StringTable.DecodeAndCache(288, 7320, 5);

    public static string TextEntry289() => StringTable.Cache[289] ?? StringTable.DecodeAndCache(289, 7325, 40);

    public static string TextEntry290() => StringTable.Cache[290] ?? StringTable.DecodeAndCache(290, 7365, 113);

    /// <summary>
    /// Covers 125 bytes from 7478 to 7602.
    /// </summary>
    public static string TextEntry291() => StringTable.Cache[291] ?? StringTable.DecodeAndCache(291, 7478, 125);

    public static string TextEntry292() => StringTable.Cache[292] ?? StringTable.DecodeAndCache(292, 7603, 55);

    public static string TextEntry293() => StringTable.Cache[293] ?? StringTable.DecodeAndCache(293, 7658, 7);

    public static string TextEntry294() => StringTable.Cache[294] ?? StringTable.DecodeAndCache(294, 7665, 9);

    public static string TextEntry295() => StringTable.Cache[295] ?? StringTable.DecodeAndCache(295, 7674, 6);

    public static string TextEntry296() => StringTable.Cache[296] ?? StringTable.DecodeAndCache(296, 7680, 9);

    public static string TextEntry297() => StringTable.Cache[297] ?? StringTable.DecodeAndCache(297, 7689, 14);

    public static string TextEntry298() => StringTable.Cache[298] ?? StringTable.DecodeAndCache(298, 7703, 28);

    /// <summary>
    /// Covers 126 bytes from 7731, ending at 7856, just before entry 300.
    /// </summary>
    public static string TextEntry299() => StringTable.Cache[299] ?? StringTable.DecodeAndCache(299, 7731, 126);

    /// <summary>
    /// The third-largest entry: 258 bytes from 7857 to 8114. Only entries 41 and 339 are longer.
    /// </summary>
    public static string TextEntry300() => StringTable.Cache[300] ?? StringTable.DecodeAndCache(300, 7857, 258);

    /// <summary>
    /// Entries 301, 302 and 303 are 9 bytes each, at 8115, 8124 and 8133. Entry 304 starts at 8142.
    /// </summary>
    public static string TextEntry301() => StringTable.Cache[301] ?? StringTable.DecodeAndCache(301, 8115, 9);

    public static string TextEntry302() => StringTable.Cache[302] ?? StringTable.DecodeAndCache(302, 8124, 9);

    public static string TextEntry303() => StringTable.Cache[303] ?? StringTable.DecodeAndCache(303, 8133, 9);

    public static string TextEntry304() => StringTable.Cache[304] ?? StringTable.DecodeAndCache(304, 8142, 14);

    public static string TextEntry305() => StringTable.Cache[305] ?? StringTable.DecodeAndCache(305, 8156, 13);

    public static string TextEntry306() => StringTable.Cache[306] ?? StringTable.DecodeAndCache(306, 8169, 12);

    public static string TextEntry307() => StringTable.Cache[307] ?? StringTable.DecodeAndCache(307, 8181, 9);

    public static string TextEntry308() => StringTable.Cache[308] ?? StringTable.DecodeAndCache(308, 8190, 6);

    public static string TextEntry309() => StringTable.Cache[309] ?? StringTable.DecodeAndCache(309, 8196, 10);

    public static string TextEntry310() => StringTable.Cache[310] ?? StringTable.DecodeAndCache(310, 8206, 13);

    public static string TextEntry311() => StringTable.Cache[311] ?? StringTable.DecodeAndCache(311, 8219, 15);

    public static string TextEntry312() => StringTable.Cache[312] ?? StringTable.DecodeAndCache(312, 8234, 15);

    public static string TextEntry313() => StringTable.Cache[313] ?? StringTable.DecodeAndCache(313, 8249, 14);

    public static string TextEntry314() => StringTable.Cache[314] ?? StringTable.DecodeAndCache(314, 8263, 15);

    public static string TextEntry315() => StringTable.Cache[315] ?? StringTable.DecodeAndCache(315, 8278, 11);

    public static string TextEntry316() => StringTable.Cache[316] ?? StringTable.DecodeAndCache(316, 8289, 16);

    public static string TextEntry317() => StringTable.Cache[317] ?? StringTable.DecodeAndCache(317, 8305, 20);

    /// <summary>
    /// Six 12-byte entries, 318 through 323, start here at 8325. 8325 + 6 × 12 = 8397, which is
    /// entry 324's offset.
    /// </summary>
    public static string TextEntry318() => StringTable.Cache[318] ?? StringTable.DecodeAndCache(318, 8325, 12);

    public static string TextEntry319() => StringTable.Cache[319] ?? StringTable.DecodeAndCache(319, 8337, 12);

    public static string TextEntry320() => StringTable.Cache[320] ?? StringTable.DecodeAndCache(320, 8349, 12);

    public static string TextEntry321() => StringTable.Cache[321] ?? StringTable.DecodeAndCache(321, 8361, 12);

    public static string TextEntry322() => StringTable.Cache[322] ?? StringTable.DecodeAndCache(322, 8373, 12);

    public static string TextEntry323() => StringTable.Cache[323] ?? StringTable.DecodeAndCache(323, 8385, 12);

    public static string TextEntry324() => StringTable.Cache[324] ?? StringTable.DecodeAndCache(324, 8397, 23);

    public static string TextEntry325() => StringTable.Cache[325] ?? StringTable.DecodeAndCache(325, 8420, 32);

    public static string TextEntry326() => StringTable.Cache[326] ?? StringTable.DecodeAndCache(326, 8452, 53);

    public static string TextEntry327() => StringTable.Cache[327] ?? StringTable.DecodeAndCache(327, 8505, 94);

    /// <summary>
    /// Covers 103 bytes from 8599 to 8701.
    /// </summary>
    public static string TextEntry328() => StringTable.Cache[328] ?? StringTable.DecodeAndCache(328, 8599, 103);

    public static string TextEntry329() => StringTable.Cache[329] ?? StringTable.DecodeAndCache(329, 8702, 12);

    public static string TextEntry330() => StringTable.Cache[330] ?? StringTable.DecodeAndCache(330, 8714, 66);

    public static string TextEntry331() => StringTable.Cache[331] ?? StringTable.DecodeAndCache(331, 8780, 64);

    public static string TextEntry332() => StringTable.Cache[332] ?? StringTable.DecodeAndCache(332, 8844, 90);

    /// <summary>
    /// Covers 114 bytes from 8934 to 9047.
    /// </summary>
    public static string TextEntry333() => StringTable.Cache[333] ?? StringTable.DecodeAndCache(333, 8934, 114);

    public static string TextEntry334() => StringTable.Cache[334] ?? StringTable.DecodeAndCache(334, 9048, 88);

    public static string TextEntry335() => StringTable.Cache[335] ?? StringTable.DecodeAndCache(335, 9136, 43);

    /// <summary>
    /// Covers 124 bytes from 9179, ending at 9302.
    /// </summary>
    public static string TextEntry336() => StringTable.Cache[336] ?? StringTable.DecodeAndCache(336, 9179, 124);

    /// <summary>
    /// Entries 337 and 338 are 39 bytes each, at 9303 and 9342. Entry 339 begins at 9381.
    /// </summary>
    public static string TextEntry337() => StringTable.Cache[337] ?? StringTable.DecodeAndCache(337, 9303, 39);

    public static string TextEntry338() => StringTable.Cache[338] ?? StringTable.DecodeAndCache(338, 9342, 39);

    /// <summary>
    /// The second-largest entry: 261 bytes from 9381 to 9641.
    /// </summary>
    public static string TextEntry339() => StringTable.Cache[339] ?? StringTable.DecodeAndCache(339, 9381, 261);

    public static string TextEntry340() => StringTable.Cache[340] ?? StringTable.DecodeAndCache(340, 9642, 17);

    public static string TextEntry341() => StringTable.Cache[341] ?? StringTable.DecodeAndCache(341, 9659, 10);

    public static string TextEntry342() => StringTable.Cache[342] ?? StringTable.DecodeAndCache(342, 9669, 25);

    public static string TextEntry343() => StringTable.Cache[343] ?? StringTable.DecodeAndCache(343, 9694, 28);

    public static string TextEntry344() => StringTable.Cache[344] ?? StringTable.DecodeAndCache(344, 9722, 15);

    public static string TextEntry345() => StringTable.Cache[345] ?? StringTable.DecodeAndCache(345, 9737, 78);

    public static string TextEntry346() => StringTable.Cache[346] ?? StringTable.DecodeAndCache(346, 9815, 53);

    public static string TextEntry347() => StringTable.Cache[347] ?? StringTable.DecodeAndCache(347, 9868, 28);

    public static string TextEntry348() => StringTable.Cache[348] ?? StringTable.DecodeAndCache(348, 9896, 15);

    public static string TextEntry349() => StringTable.Cache[349] ?? StringTable.DecodeAndCache(349, 9911, 50);

    public static string TextEntry350() => StringTable.Cache[350] ?? StringTable.DecodeAndCache(350, 9961, 25);

    public static string TextEntry351() => StringTable.Cache[351] ?? StringTable.DecodeAndCache(351, 9986, 3);

    public static string TextEntry352() => StringTable.Cache[352] ?? StringTable.DecodeAndCache(352, 9989, 12);

    public static string TextEntry353() => StringTable.Cache[353] ?? StringTable.DecodeAndCache(353, 10001, 23);

    public static string TextEntry354() => StringTable.Cache[354] ?? StringTable.DecodeAndCache(354, 10024, 4);

    public static string TextEntry355() => StringTable.Cache[355] ?? StringTable.DecodeAndCache(355, 10028, 34);

    public static string TextEntry356() => StringTable.Cache[356] ?? StringTable.DecodeAndCache(356, 10062, 4);

    public static string TextEntry357() => StringTable.Cache[357] ?? StringTable.DecodeAndCache(357, 10066, 6);

    public static string TextEntry358() => StringTable.Cache[358] ?? StringTable.DecodeAndCache(358, 10072, 12);

    /// <summary>
    /// Covers 2 bytes at 10084 and 10085.
    /// </summary>
    public static string TextEntry359() => StringTable.Cache[359] ?? StringTable.DecodeAndCache(359, 10084, 2);

    public static string TextEntry360() => StringTable.Cache[360] ?? StringTable.DecodeAndCache(360, 10086, 33);

    public static string TextEntry361() => StringTable.Cache[361] ?? StringTable.DecodeAndCache(361, 10119, 37);

    public static string TextEntry362() => StringTable.Cache[362] ?? StringTable.DecodeAndCache(362, 10156, 33);

    public static string TextEntry363() => StringTable.Cache[363] ?? StringTable.DecodeAndCache(363, 10189, 67);

    /// <summary>
    /// Covers 249 bytes from 10256 to 10504; entry 365 begins at 10505.
    /// </summary>
    public static string TextEntry364() => StringTable.Cache[364] ?? StringTable.DecodeAndCache(364, 10256, 249);

    public static string TextEntry365() => StringTable.Cache[365] ?? StringTable.DecodeAndCache(365, 10505, 33);

    public static string TextEntry366() => StringTable.Cache[366] ?? StringTable.DecodeAndCache(366, 10538, 68);

    public static string TextEntry367() => StringTable.Cache[367] ?? StringTable.DecodeAndCache(367, 10606, 18);

    public static string TextEntry368() => StringTable.Cache[368] ?? StringTable.DecodeAndCache(368, 10624, 3);

    public static string TextEntry369() => StringTable.Cache[369] ?? StringTable.DecodeAndCache(369, 10627, 41);

    public static string TextEntry370() => StringTable.Cache[370] ?? StringTable.DecodeAndCache(370, 10668, 32);

    public static string TextEntry371() => StringTable.Cache[371] ?? StringTable.DecodeAndCache(371, 10700, 3);

    public static string TextEntry372() => StringTable.Cache[372] ?? StringTable.DecodeAndCache(372, 10703, 17);

    public static string TextEntry373() => StringTable.Cache[373] ?? StringTable.DecodeAndCache(373, 10720, 69);

    /// <summary>
    /// Covers 176 bytes from 10789, ending at 10964.
    /// </summary>
    public static string TextEntry374() => StringTable.Cache[374] ?? StringTable.DecodeAndCache(374, 10789, 176);

    public static string TextEntry375() => StringTable.Cache[375] ?? StringTable.DecodeAndCache(375, 10965, 29);

    public static string TextEntry376() => StringTable.Cache[376] ?? StringTable.DecodeAndCache(376, 10994, 16);

    /// <summary>
    /// Entries 377 and 378 are 65 bytes each, at 11010 and 11075. Entry 379 starts at 11140.
    /// </summary>
    public static string TextEntry377() => StringTable.Cache[377] ?? StringTable.DecodeAndCache(377, 11010, 65);

    public static string TextEntry378() => StringTable.Cache[378] ?? StringTable.DecodeAndCache(378, 11075, 65);

    public static string TextEntry379() => StringTable.Cache[379] ?? StringTable.DecodeAndCache(379, 11140, 27);

    /// <summary>
    /// Covers 111 bytes from 11167 to 11277.
    /// </summary>
    public static string TextEntry380() => StringTable.Cache[380] ?? StringTable.DecodeAndCache(380, 11167, 111);

    public static string TextEntry381() => StringTable.Cache[381] ?? StringTable.DecodeAndCache(381, 11278, 4);

    public static string TextEntry382() => StringTable.Cache[382] ?? StringTable.DecodeAndCache(382, 11282, 19);

    public static string TextEntry383() => StringTable.Cache[383] ?? StringTable.DecodeAndCache(383, 11301, 41);

    /// <summary>
    /// Covers 54 bytes from 11342 to 11395, and entry 385 begins right after at 11396.
    /// </summary>
    public static string TextEntry384() => StringTable.Cache[384] ?? StringTable.DecodeAndCache(384, 11342, 54);

    /// <summary>
    /// The last entry ends at 11396 + 67 = 11463, the smallest Data length that lets every accessor
    /// succeed. Its Cache index, 385, is the highest one, so Cache needs 386 slots.
    /// </summary>
    public static string TextEntry385() => StringTable.Cache[385] ?? StringTable.DecodeAndCache(385, 11396, 67);
}
