/*
 * Serves a fixed set of UTF-8 strings packed back to back in one shared byte array, decoding each
 * one only when it is first requested and keeping the result for later calls. Each StringAtN
 * accessor reads slot N of Cache first. On a miss it calls DecodeString with its own index, a
 * start offset and a byte count; DecodeString turns that byte range into a string, stores it in
 * the same slot and returns it. The ranges sit end to end in index order, from offset 0 up to byte
 * 10789. EncodedBytes must therefore hold at least 10789 bytes and Cache at least 374 slots before
 * the first accessor runs, and nothing here assigns either array.
 */
namespace App.Strings {
    using System.Runtime.InteropServices;
    using System.Text;

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable {
        // Fields
        internal static byte[] EncodedBytes;

        /// <summary>
        /// Holds one decoded string per accessor index, 0 through 373, and a null slot means that
        /// entry has not been decoded yet. Every slot is decoded from EncodedBytes. If that array
        /// is replaced after some slots are filled, those slots keep text from the old bytes while
        /// empty slots will read the new ones.
        /// </summary>
        internal static string[] Cache;

        // Methods
        private static string DecodeString(int id, int index, int count) {
            // count is a byte count, not a character count, so a range with multi-byte UTF-8
            // sequences yields a string shorter than count. Under Encoding.UTF8's default
            // fallback, a range that cuts a sequence in half decodes that part to the replacement
            // character. A null EncodedBytes, or a range past its end, makes GetString throw
            // before anything is cached.
            string str = Encoding.UTF8.GetString(EncodedBytes, index, count);
            // Storing here is what makes later calls cheap, because the accessor's ?? skips
            // decoding only once its slot is non-null. id must equal the slot the caller reads, or
            // that slot stays empty and a different slot is written. If two callers miss at the
            // same moment, each decodes the same range and the later write replaces the earlier
            // with an equal string.
            Cache[id] = str;
            // Returns the instance just stored, so the first call and later cache hits hand back
            // the same string object unless the slot is written again.
            return str;
        }

        /// <summary>
        /// Entry 0 opens the packed layout at offset 0 and spans 29 bytes, bytes 0 through 28, so
        /// the next entry begins at 29.
        /// </summary>
        public static string StringAt0() {
            // The ?? operator returns Cache[0] when it is non-null and evaluates DecodeString only
            // otherwise, so this range is decoded once per slot apart from simultaneous first
            // calls. Cache must already be allocated, because a null array throws here before
            // DecodeString is reached.
            return Cache[0] ?? DecodeString(0, 0, 29);
        }

        /// <summary>
        /// Offset 29 is entry 0's start plus its length (0 + 29). Entry 1 covers bytes 29 through
        /// 40, and 29 + 12 = 41 is exactly where entry 2 begins.
        /// </summary>
        public static string StringAt1() {
            return Cache[1] ?? DecodeString(1, 29, 12);
        }

        public static string StringAt2() {
            return Cache[2] ?? DecodeString(2, 41, 11);
        }

        public static string StringAt3() {
            return Cache[3] ?? DecodeString(3, 52, 29);
        }

        /// <summary>
        /// Entry 4 starts at 81, which is entry 3's 52 + 29. Entries 0, 3 and 8 all span 29 bytes,
        /// but each reads its own separate range.
        /// </summary>
        public static string StringAt4() {
            return Cache[4] ?? DecodeString(4, 81, 46);
        }

        /// <summary>
        /// Entry 5 spans 126 bytes from 127, so it ends at byte 252 and entry 6 starts at 127 + 126
        /// = 253. Changing any count without moving every later offset by the same amount would
        /// make all following entries decode the wrong bytes.
        /// </summary>
        public static string StringAt5() {
            return Cache[5] ?? DecodeString(5, 127, 126);
        }

        public static string StringAt6() {
            return Cache[6] ?? DecodeString(6, 253, 16);
        }

        public static string StringAt7() {
            return Cache[7] ?? DecodeString(7, 269, 11);
        }

        public static string StringAt8() {
            return Cache[8] ?? DecodeString(8, 280, 29);
        }

        public static string StringAt9() {
            return Cache[9] ?? DecodeString(9, 309, 46);
        }

        /// <summary>
        /// At 180 bytes from offset 355, entry 10 is one of the longer ranges. Because the decoded
        /// string is cached, that 180-byte decode runs only on the first call.
        /// </summary>
        public static string StringAt10() {
            return Cache[10] ?? DecodeString(10, 355, 180);
        }

        public static string StringAt11() {
            return Cache[11] ?? DecodeString(11, 535, 184);
        }

        public static string StringAt12() {
            return Cache[12] ?? DecodeString(12, 719, 56);
        }

        /// <summary>
        /// Entries 13 and 14 are seven-byte ranges at 775 and 782. Entry 15 then takes four bytes
        /// from 789.
        /// </summary>
        public static string StringAt13() {
            return Cache[13] ?? DecodeString(13, 775, 7);
        }

        public static string StringAt14() {
            return Cache[14] ?? DecodeString(14, 782, 7);
        }

        public static string StringAt15() {
            return Cache[15] ?? DecodeString(15, 789, 4);
        }

        public static string StringAt16() {
            return Cache[16] ?? DecodeString(16, 793, 5);
        }

        public static string StringAt17() {
            return Cache[17] ?? DecodeString(17, 798, 5);
        }

        public static string StringAt18() {
            return Cache[18] ?? DecodeString(18, 803, 10);
        }

        public static string StringAt19() {
            return Cache[19] ?? DecodeString(19, 813, 10);
        }

        /// <summary>
        /// Entry 20 starts at 823, which is entry 19's 813 + 10. Each offset is the running total
        /// of all earlier counts, so 823 is the sum of the counts of entries 0 through 19.
        /// </summary>
        public static string StringAt20() {
            return Cache[20] ?? DecodeString(20, 823, 11);
        }

        public static string StringAt21() {
            return Cache[21] ?? DecodeString(21, 834, 14);
        }

        public static string StringAt22() {
            return Cache[22] ?? DecodeString(22, 848, 9);
        }

        public static string StringAt23() {
            return Cache[23] ?? DecodeString(23, 857, 14);
        }

        public static string StringAt24() {
            return Cache[24] ?? DecodeString(24, 871, 14);
        }

        public static string StringAt25() {
            return Cache[25] ?? DecodeString(25, 885, 19);
        }

        public static string StringAt26() {
            return Cache[26] ?? DecodeString(26, 904, 6);
        }

        public static string StringAt27() {
            return Cache[27] ?? DecodeString(27, 910, 15);
        }

        public static string StringAt28() {
            return Cache[28] ?? DecodeString(28, 925, 17);
        }

        public static string StringAt29() {
            return Cache[29] ?? DecodeString(29, 942, 5);
        }

        /// <summary>
        /// The method suffix, the Cache index and the id argument are all 30 here. Keeping these
        /// three equal ties the accessor to one slot, because DecodeString stores under id, not
        /// under the index the accessor reads.
        /// </summary>
        public static string StringAt30() {
            return Cache[30] ?? DecodeString(30, 947, 12);
        }

        public static string StringAt31() {
            return Cache[31] ?? DecodeString(31, 959, 15);
        }

        public static string StringAt32() {
            return Cache[32] ?? DecodeString(32, 974, 9);
        }

        public static string StringAt33() {
            return Cache[33] ?? DecodeString(33, 983, 8);
        }

        public static string StringAt34() {
            return Cache[34] ?? DecodeString(34, 991, 10);
        }

        public static string StringAt35() {
            return Cache[35] ?? DecodeString(35, 1001, 7);
        }

        public static string StringAt36() {
            return Cache[36] ?? DecodeString(36, 1008, 6);
        }

        public static string StringAt37() {
            return Cache[37] ?? DecodeString(37, 1014, 8);
        }

        public static string StringAt38() {
            return Cache[38] ?? DecodeString(38, 1022, 7);
        }

        public static string StringAt39() {
            return Cache[39] ?? DecodeString(39, 1029, 9);
        }

        public static string StringAt40() {
            return Cache[40] ?? DecodeString(40, 1038, 5);
        }

        /// <summary>
        /// Entry 41 is the largest range in the table, 1224 bytes from offset 1043, and 1043 + 1224
        /// = 2267 is the start of entry 42. Its decoded string can be shorter than 1224 characters
        /// if the bytes contain multi-byte UTF-8 sequences.
        /// </summary>
        public static string StringAt41() {
            // A miss on this slot decodes 1224 bytes in one call, the largest first-call cost in
            // the table. Later calls return the cached string without reading EncodedBytes.
            return Cache[41] ?? DecodeString(41, 1043, 1224);
        }

        public static string StringAt42() {
            return Cache[42] ?? DecodeString(42, 2267, 37);
        }

        public static string StringAt43() {
            return Cache[43] ?? DecodeString(43, 2304, 62);
        }

        /// <summary>
        /// Entries 44, 45 and 46 are three-byte ranges at 2366, 2369 and 2372, and entry 47 follows
        /// at 2375. The code does not depend on these lengths being equal.
        /// </summary>
        public static string StringAt44() {
            return Cache[44] ?? DecodeString(44, 2366, 3);
        }

        public static string StringAt45() {
            return Cache[45] ?? DecodeString(45, 2369, 3);
        }

        public static string StringAt46() {
            return Cache[46] ?? DecodeString(46, 2372, 3);
        }

        public static string StringAt47() {
            return Cache[47] ?? DecodeString(47, 2375, 27);
        }

        public static string StringAt48() {
            return Cache[48] ?? DecodeString(48, 2402, 19);
        }

        public static string StringAt49() {
            return Cache[49] ?? DecodeString(49, 2421, 6);
        }

        public static string StringAt50() {
            return Cache[50] ?? DecodeString(50, 2427, 9);
        }

        public static string StringAt51() {
            return Cache[51] ?? DecodeString(51, 2436, 6);
        }

        public static string StringAt52() {
            return Cache[52] ?? DecodeString(52, 2442, 7);
        }

        public static string StringAt53() {
            return Cache[53] ?? DecodeString(53, 2449, 10);
        }

        public static string StringAt54() {
            return Cache[54] ?? DecodeString(54, 2459, 12);
        }

        public static string StringAt55() {
            return Cache[55] ?? DecodeString(55, 2471, 6);
        }

        public static string StringAt56() {
            return Cache[56] ?? DecodeString(56, 2477, 4);
        }

        public static string StringAt57() {
            return Cache[57] ?? DecodeString(57, 2481, 7);
        }

        public static string StringAt58() {
            return Cache[58] ?? DecodeString(58, 2488, 8);
        }

        /// <summary>
        /// Entry 59 covers just two bytes, 2496 and 2497. Entry 60 covers one byte at 2498, so
        /// entry 61 starts at 2499.
        /// </summary>
        public static string StringAt59() {
            return Cache[59] ?? DecodeString(59, 2496, 2);
        }

        public static string StringAt60() {
            // A one-byte range decodes to at most one character. A lone byte that is not a
            // complete UTF-8 sequence comes back as the replacement character.
            return Cache[60] ?? DecodeString(60, 2498, 1);
        }

        public static string StringAt61() {
            return Cache[61] ?? DecodeString(61, 2499, 9);
        }

        public static string StringAt62() {
            return Cache[62] ?? DecodeString(62, 2508, 6);
        }

        public static string StringAt63() {
            return Cache[63] ?? DecodeString(63, 2514, 6);
        }

        public static string StringAt64() {
            return Cache[64] ?? DecodeString(64, 2520, 13);
        }

        public static string StringAt65() {
            return Cache[65] ?? DecodeString(65, 2533, 9);
        }

        public static string StringAt66() {
            return Cache[66] ?? DecodeString(66, 2542, 29);
        }

        public static string StringAt67() {
            return Cache[67] ?? DecodeString(67, 2571, 6);
        }

        public static string StringAt68() {
            return Cache[68] ?? DecodeString(68, 2577, 25);
        }

        public static string StringAt69() {
            return Cache[69] ?? DecodeString(69, 2602, 6);
        }

        public static string StringAt70() {
            return Cache[70] ?? DecodeString(70, 2608, 35);
        }

        public static string StringAt71() {
            return Cache[71] ?? DecodeString(71, 2643, 8);
        }

        public static string StringAt72() {
            return Cache[72] ?? DecodeString(72, 2651, 30);
        }

        public static string StringAt73() {
            return Cache[73] ?? DecodeString(73, 2681, 6);
        }

        public static string StringAt74() {
            return Cache[74] ?? DecodeString(74, 2687, 25);
        }

        public static string StringAt75() {
            return Cache[75] ?? DecodeString(75, 2712, 8);
        }

        public static string StringAt76() {
            return Cache[76] ?? DecodeString(76, 2720, 40);
        }

        public static string StringAt77() {
            return Cache[77] ?? DecodeString(77, 2760, 6);
        }

        public static string StringAt78() {
            return Cache[78] ?? DecodeString(78, 2766, 19);
        }

        public static string StringAt79() {
            return Cache[79] ?? DecodeString(79, 2785, 19);
        }

        /// <summary>
        /// Offset 2804 follows entry 79's 2785 + 19. Entry 80 reads 44 bytes, up to byte 2847, and
        /// entry 81 starts at 2848.
        /// </summary>
        public static string StringAt80() {
            return Cache[80] ?? DecodeString(80, 2804, 44);
        }

        public static string StringAt81() {
            return Cache[81] ?? DecodeString(81, 2848, 17);
        }

        public static string StringAt82() {
            return Cache[82] ?? DecodeString(82, 2865, 59);
        }

        public static string StringAt83() {
            return Cache[83] ?? DecodeString(83, 2924, 22);
        }

        public static string StringAt84() {
            return Cache[84] ?? DecodeString(84, 2946, 57);
        }

        public static string StringAt85() {
            return Cache[85] ?? DecodeString(85, 3003, 7);
        }

        public static string StringAt86() {
            return Cache[86] ?? DecodeString(86, 3010, 25);
        }

        public static string StringAt87() {
            return Cache[87] ?? DecodeString(87, 3035, 4);
        }

        public static string StringAt88() {
            return Cache[88] ?? DecodeString(88, 3039, 5);
        }

        public static string StringAt89() {
            return Cache[89] ?? DecodeString(89, 3044, 5);
        }

        public static string StringAt90() {
            return Cache[90] ?? DecodeString(90, 3049, 6);
        }

        public static string StringAt91() {
            return Cache[91] ?? DecodeString(91, 3055, 19);
        }

        public static string StringAt92() {
            return Cache[92] ?? DecodeString(92, 3074, 19);
        }

        public static string StringAt93() {
            return Cache[93] ?? DecodeString(93, 3093, 31);
        }

        public static string StringAt94() {
            return Cache[94] ?? DecodeString(94, 3124, 23);
        }

        public static string StringAt95() {
            return Cache[95] ?? DecodeString(95, 3147, 40);
        }

        public static string StringAt96() {
            return Cache[96] ?? DecodeString(96, 3187, 33);
        }

        public static string StringAt97() {
            return Cache[97] ?? DecodeString(97, 3220, 12);
        }

        public static string StringAt98() {
            return Cache[98] ?? DecodeString(98, 3232, 14);
        }

        public static string StringAt99() {
            return Cache[99] ?? DecodeString(99, 3246, 14);
        }

        /// <summary>
        /// Entry 100 reads 24 bytes from 3260. This offset means entries 0 through 99 together
        /// occupy the first 3260 bytes of the shared array.
        /// </summary>
        public static string StringAt100() {
            return Cache[100] ?? DecodeString(100, 3260, 24);
        }

        public static string StringAt101() {
            return Cache[101] ?? DecodeString(101, 3284, 21);
        }

        public static string StringAt102() {
            return Cache[102] ?? DecodeString(102, 3305, 94);
        }

        public static string StringAt103() {
            return Cache[103] ?? DecodeString(103, 3399, 81);
        }

        public static string StringAt104() {
            return Cache[104] ?? DecodeString(104, 3480, 58);
        }

        public static string StringAt105() {
            return Cache[105] ?? DecodeString(105, 3538, 38);
        }

        public static string StringAt106() {
            return Cache[106] ?? DecodeString(106, 3576, 74);
        }

        public static string StringAt107() {
            return Cache[107] ?? DecodeString(107, 3650, 12);
        }

        public static string StringAt108() {
            return Cache[108] ?? DecodeString(108, 3662, 9);
        }

        /// <summary>
        /// Entry 109 is a single byte at 3671. It sits between entry 108 (3662 + 9 = 3671) and
        /// entry 110, which starts at 3672.
        /// </summary>
        public static string StringAt109() {
            return Cache[109] ?? DecodeString(109, 3671, 1);
        }

        public static string StringAt110() {
            return Cache[110] ?? DecodeString(110, 3672, 58);
        }

        public static string StringAt111() {
            return Cache[111] ?? DecodeString(111, 3730, 56);
        }

        /// <summary>
        /// Entry 112 has a byte count of 0, so it reads nothing at offset 3786 and decodes to an
        /// empty string. Its offset still equals entry 111's end, 3730 + 56.
        /// </summary>
        public static string StringAt112() {
            // An empty string is non-null. After the first call Cache[112] holds it, and the ??
            // skips DecodeString on later calls just as it does for non-empty entries.
            return Cache[112] ?? DecodeString(112, 3786, 0);
        }

        /// <summary>
        /// Entry 113 shares offset 3786 with entry 112 because the zero-length range before it uses
        /// no bytes. Entry 114 starts at 3786 + 9 = 3795.
        /// </summary>
        public static string StringAt113() {
            return Cache[113] ?? DecodeString(113, 3786, 9);
        }

        public static string StringAt114() {
            return Cache[114] ?? DecodeString(114, 3795, 8);
        }

        public static string StringAt115() {
            return Cache[115] ?? DecodeString(115, 3803, 11);
        }

        public static string StringAt116() {
            return Cache[116] ?? DecodeString(116, 3814, 5);
        }

        public static string StringAt117() {
            return Cache[117] ?? DecodeString(117, 3819, 12);
        }

        public static string StringAt118() {
            return Cache[118] ?? DecodeString(118, 3831, 11);
        }

        public static string StringAt119() {
            return Cache[119] ?? DecodeString(119, 3842, 3);
        }

        public static string StringAt120() {
            return Cache[120] ?? DecodeString(120, 3845, 5);
        }

        public static string StringAt121() {
            return Cache[121] ?? DecodeString(121, 3850, 5);
        }

        public static string StringAt122() {
            return Cache[122] ?? DecodeString(122, 3855, 6);
        }

        public static string StringAt123() {
            return Cache[123] ?? DecodeString(123, 3861, 5);
        }

        public static string StringAt124() {
            return Cache[124] ?? DecodeString(124, 3866, 3);
        }

        public static string StringAt125() {
            return Cache[125] ?? DecodeString(125, 3869, 6);
        }

        public static string StringAt126() {
            return Cache[126] ?? DecodeString(126, 3875, 8);
        }

        public static string StringAt127() {
            return Cache[127] ?? DecodeString(127, 3883, 16);
        }

        public static string StringAt128() {
            return Cache[128] ?? DecodeString(128, 3899, 4);
        }

        public static string StringAt129() {
            return Cache[129] ?? DecodeString(129, 3903, 10);
        }

        public static string StringAt130() {
            return Cache[130] ?? DecodeString(130, 3913, 20);
        }

        /// <summary>
        /// Entries 131 and 132 are consecutive long ranges. Entry 131 takes 164 bytes from 3933 and
        /// ends at 4096; entry 132 takes 149 bytes from 4097 and ends at 4245.
        /// </summary>
        public static string StringAt131() {
            // The first call decodes bytes 3933 through 4096 and stores the result in Cache[131].
            // Those bytes are not read again while the slot stays filled.
            return Cache[131] ?? DecodeString(131, 3933, 164);
        }

        public static string StringAt132() {
            return Cache[132] ?? DecodeString(132, 4097, 149);
        }

        public static string StringAt133() {
            return Cache[133] ?? DecodeString(133, 4246, 21);
        }

        public static string StringAt134() {
            return Cache[134] ?? DecodeString(134, 4267, 6);
        }

        public static string StringAt135() {
            return Cache[135] ?? DecodeString(135, 4273, 9);
        }

        public static string StringAt136() {
            return Cache[136] ?? DecodeString(136, 4282, 5);
        }

        public static string StringAt137() {
            return Cache[137] ?? DecodeString(137, 4287, 58);
        }

        public static string StringAt138() {
            return Cache[138] ?? DecodeString(138, 4345, 14);
        }

        public static string StringAt139() {
            return Cache[139] ?? DecodeString(139, 4359, 12);
        }

        public static string StringAt140() {
            return Cache[140] ?? DecodeString(140, 4371, 12);
        }

        /// <summary>
        /// Entries 141 and 143 are one-byte ranges at 4383 and 4396. Each sits between the
        /// twelve-byte entries 140, 142 and 144.
        /// </summary>
        public static string StringAt141() {
            return Cache[141] ?? DecodeString(141, 4383, 1);
        }

        public static string StringAt142() {
            return Cache[142] ?? DecodeString(142, 4384, 12);
        }

        public static string StringAt143() {
            return Cache[143] ?? DecodeString(143, 4396, 1);
        }

        public static string StringAt144() {
            return Cache[144] ?? DecodeString(144, 4397, 12);
        }

        public static string StringAt145() {
            return Cache[145] ?? DecodeString(145, 4409, 21);
        }

        public static string StringAt146() {
            return Cache[146] ?? DecodeString(146, 4430, 21);
        }

        public static string StringAt147() {
            return Cache[147] ?? DecodeString(147, 4451, 21);
        }

        public static string StringAt148() {
            return Cache[148] ?? DecodeString(148, 4472, 6);
        }

        public static string StringAt149() {
            return Cache[149] ?? DecodeString(149, 4478, 14);
        }

        /// <summary>
        /// Entries 149 and 150 are both 14 bytes, at 4478 and 4492. The three entries 145 through
        /// 147 before them are 21 bytes each, at 4409, 4430 and 4451.
        /// </summary>
        public static string StringAt150() {
            return Cache[150] ?? DecodeString(150, 4492, 14);
        }

        public static string StringAt151() {
            return Cache[151] ?? DecodeString(151, 4506, 10);
        }

        public static string StringAt152() {
            return Cache[152] ?? DecodeString(152, 4516, 15);
        }

        public static string StringAt153() {
            return Cache[153] ?? DecodeString(153, 4531, 1);
        }

        public static string StringAt154() {
            return Cache[154] ?? DecodeString(154, 4532, 13);
        }

        public static string StringAt155() {
            return Cache[155] ?? DecodeString(155, 4545, 11);
        }

        public static string StringAt156() {
            return Cache[156] ?? DecodeString(156, 4556, 9);
        }

        public static string StringAt157() {
            return Cache[157] ?? DecodeString(157, 4565, 27);
        }

        public static string StringAt158() {
            return Cache[158] ?? DecodeString(158, 4592, 30);
        }

        public static string StringAt159() {
            return Cache[159] ?? DecodeString(159, 4622, 10);
        }

        public static string StringAt160() {
            return Cache[160] ?? DecodeString(160, 4632, 14);
        }

        public static string StringAt161() {
            return Cache[161] ?? DecodeString(161, 4646, 19);
        }

        public static string StringAt162() {
            return Cache[162] ?? DecodeString(162, 4665, 2);
        }

        public static string StringAt163() {
            return Cache[163] ?? DecodeString(163, 4667, 10);
        }

        /// <summary>
        /// Entries 164 through 168 are five three-byte ranges at 4677, 4680, 4683, 4686 and 4689.
        /// Entry 169 therefore starts at 4689 + 3 = 4692.
        /// </summary>
        public static string StringAt164() {
            return Cache[164] ?? DecodeString(164, 4677, 3);
        }

        public static string StringAt165() {
            return Cache[165] ?? DecodeString(165, 4680, 3);
        }

        public static string StringAt166() {
            return Cache[166] ?? DecodeString(166, 4683, 3);
        }

        public static string StringAt167() {
            return Cache[167] ?? DecodeString(167, 4686, 3);
        }

        public static string StringAt168() {
            return Cache[168] ?? DecodeString(168, 4689, 3);
        }

        public static string StringAt169() {
            return Cache[169] ?? DecodeString(169, 4692, 7);
        }

        public static string StringAt170() {
            return Cache[170] ?? DecodeString(170, 4699, 8);
        }

        public static string StringAt171() {
            return Cache[171] ?? DecodeString(171, 4707, 7);
        }

        public static string StringAt172() {
            return Cache[172] ?? DecodeString(172, 4714, 9);
        }

        public static string StringAt173() {
            return Cache[173] ?? DecodeString(173, 4723, 6);
        }

        public static string StringAt174() {
            return Cache[174] ?? DecodeString(174, 4729, 6);
        }

        public static string StringAt175() {
            return Cache[175] ?? DecodeString(175, 4735, 5);
        }

        public static string StringAt176() {
            return Cache[176] ?? DecodeString(176, 4740, 7);
        }

        /// <summary>
        /// Entries 177 through 182 are six-byte ranges that step by 6 from 4747 to 4777. Entry 183
        /// begins at 4777 + 6 = 4783.
        /// </summary>
        public static string StringAt177() {
            return Cache[177] ?? DecodeString(177, 4747, 6);
        }

        public static string StringAt178() {
            return Cache[178] ?? DecodeString(178, 4753, 6);
        }

        public static string StringAt179() {
            return Cache[179] ?? DecodeString(179, 4759, 6);
        }

        public static string StringAt180() {
            return Cache[180] ?? DecodeString(180, 4765, 6);
        }

        public static string StringAt181() {
            return Cache[181] ?? DecodeString(181, 4771, 6);
        }

        public static string StringAt182() {
            return Cache[182] ?? DecodeString(182, 4777, 6);
        }

        /// <summary>
        /// Entry 183 reads 58 bytes, from 4783 to 4840. Entries 104, 110, 137 and 265 also use a
        /// count of 58, each at its own offset.
        /// </summary>
        public static string StringAt183() {
            return Cache[183] ?? DecodeString(183, 4783, 58);
        }

        public static string StringAt184() {
            return Cache[184] ?? DecodeString(184, 4841, 23);
        }

        public static string StringAt185() {
            return Cache[185] ?? DecodeString(185, 4864, 28);
        }

        public static string StringAt186() {
            return Cache[186] ?? DecodeString(186, 4892, 20);
        }

        public static string StringAt187() {
            return Cache[187] ?? DecodeString(187, 4912, 29);
        }

        public static string StringAt188() {
            return Cache[188] ?? DecodeString(188, 4941, 18);
        }

        public static string StringAt189() {
            return Cache[189] ?? DecodeString(189, 4959, 14);
        }

        public static string StringAt190() {
            return Cache[190] ?? DecodeString(190, 4973, 16);
        }

        public static string StringAt191() {
            return Cache[191] ?? DecodeString(191, 4989, 35);
        }

        public static string StringAt192() {
            return Cache[192] ?? DecodeString(192, 5024, 38);
        }

        public static string StringAt193() {
            return Cache[193] ?? DecodeString(193, 5062, 16);
        }

        public static string StringAt194() {
            return Cache[194] ?? DecodeString(194, 5078, 8);
        }

        /// <summary>
        /// Entries 195 and 196 are single bytes at 5086 and 5087, so entry 197 starts at 5088.
        /// </summary>
        public static string StringAt195() {
            return Cache[195] ?? DecodeString(195, 5086, 1);
        }

        public static string StringAt196() {
            return Cache[196] ?? DecodeString(196, 5087, 1);
        }

        public static string StringAt197() {
            return Cache[197] ?? DecodeString(197, 5088, 18);
        }

        public static string StringAt198() {
            return Cache[198] ?? DecodeString(198, 5106, 11);
        }

        public static string StringAt199() {
            return Cache[199] ?? DecodeString(199, 5117, 8);
        }

        /// <summary>
        /// Offset 5125 for entry 200 means entries 0 through 199 occupy the first 5125 bytes of
        /// EncodedBytes.
        /// </summary>
        public static string StringAt200() {
            return Cache[200] ?? DecodeString(200, 5125, 6);
        }

        public static string StringAt201() {
            return Cache[201] ?? DecodeString(201, 5131, 12);
        }

        public static string StringAt202() {
            return Cache[202] ?? DecodeString(202, 5143, 10);
        }

        public static string StringAt203() {
            return Cache[203] ?? DecodeString(203, 5153, 7);
        }

        public static string StringAt204() {
            return Cache[204] ?? DecodeString(204, 5160, 6);
        }

        public static string StringAt205() {
            return Cache[205] ?? DecodeString(205, 5166, 5);
        }

        public static string StringAt206() {
            return Cache[206] ?? DecodeString(206, 5171, 12);
        }

        public static string StringAt207() {
            return Cache[207] ?? DecodeString(207, 5183, 16);
        }

        public static string StringAt208() {
            return Cache[208] ?? DecodeString(208, 5199, 18);
        }

        public static string StringAt209() {
            return Cache[209] ?? DecodeString(209, 5217, 18);
        }

        public static string StringAt210() {
            return Cache[210] ?? DecodeString(210, 5235, 12);
        }

        public static string StringAt211() {
            return Cache[211] ?? DecodeString(211, 5247, 37);
        }

        public static string StringAt212() {
            return Cache[212] ?? DecodeString(212, 5284, 14);
        }

        public static string StringAt213() {
            return Cache[213] ?? DecodeString(213, 5298, 10);
        }

        public static string StringAt214() {
            return Cache[214] ?? DecodeString(214, 5308, 8);
        }

        public static string StringAt215() {
            return Cache[215] ?? DecodeString(215, 5316, 7);
        }

        public static string StringAt216() {
            return Cache[216] ?? DecodeString(216, 5323, 8);
        }

        public static string StringAt217() {
            return Cache[217] ?? DecodeString(217, 5331, 7);
        }

        public static string StringAt218() {
            return Cache[218] ?? DecodeString(218, 5338, 5);
        }

        public static string StringAt219() {
            return Cache[219] ?? DecodeString(219, 5343, 10);
        }

        public static string StringAt220() {
            return Cache[220] ?? DecodeString(220, 5353, 7);
        }

        public static string StringAt221() {
            return Cache[221] ?? DecodeString(221, 5360, 6);
        }

        /// <summary>
        /// Entries 222 and 223 are four-byte ranges at 5366 and 5370. Entry 224 starts at 5374.
        /// </summary>
        public static string StringAt222() {
            return Cache[222] ?? DecodeString(222, 5366, 4);
        }

        public static string StringAt223() {
            return Cache[223] ?? DecodeString(223, 5370, 4);
        }

        public static string StringAt224() {
            return Cache[224] ?? DecodeString(224, 5374, 9);
        }

        public static string StringAt225() {
            return Cache[225] ?? DecodeString(225, 5383, 9);
        }

        public static string StringAt226() {
            return Cache[226] ?? DecodeString(226, 5392, 7);
        }

        public static string StringAt227() {
            return Cache[227] ?? DecodeString(227, 5399, 7);
        }

        public static string StringAt228() {
            return Cache[228] ?? DecodeString(228, 5406, 6);
        }

        public static string StringAt229() {
            return Cache[229] ?? DecodeString(229, 5412, 6);
        }

        public static string StringAt230() {
            return Cache[230] ?? DecodeString(230, 5418, 6);
        }

        public static string StringAt231() {
            return Cache[231] ?? DecodeString(231, 5424, 4);
        }

        public static string StringAt232() {
            return Cache[232] ?? DecodeString(232, 5428, 5);
        }

        public static string StringAt233() {
            return Cache[233] ?? DecodeString(233, 5433, 3);
        }

        public static string StringAt234() {
            return Cache[234] ?? DecodeString(234, 5436, 3);
        }

        public static string StringAt235() {
            return Cache[235] ?? DecodeString(235, 5439, 23);
        }

        public static string StringAt236() {
            return Cache[236] ?? DecodeString(236, 5462, 43);
        }

        public static string StringAt237() {
            return Cache[237] ?? DecodeString(237, 5505, 42);
        }

        public static string StringAt238() {
            return Cache[238] ?? DecodeString(238, 5547, 40);
        }

        public static string StringAt239() {
            return Cache[239] ?? DecodeString(239, 5587, 64);
        }

        public static string StringAt240() {
            return Cache[240] ?? DecodeString(240, 5651, 15);
        }

        public static string StringAt241() {
            return Cache[241] ?? DecodeString(241, 5666, 18);
        }

        public static string StringAt242() {
            return Cache[242] ?? DecodeString(242, 5684, 23);
        }

        public static string StringAt243() {
            return Cache[243] ?? DecodeString(243, 5707, 3);
        }

        public static string StringAt244() {
            return Cache[244] ?? DecodeString(244, 5710, 20);
        }

        /// <summary>
        /// Entry 245 reads 128 bytes, from 5730 to 5857. Entry 246, a single byte, sits at 5858,
        /// and entry 247 begins at 5859.
        /// </summary>
        public static string StringAt245() {
            // Once decoded, Cache[245] keeps this string for the rest of the process unless
            // something writes to that slot again.
            return Cache[245] ?? DecodeString(245, 5730, 128);
        }

        public static string StringAt246() {
            return Cache[246] ?? DecodeString(246, 5858, 1);
        }

        public static string StringAt247() {
            return Cache[247] ?? DecodeString(247, 5859, 19);
        }

        public static string StringAt248() {
            return Cache[248] ?? DecodeString(248, 5878, 46);
        }

        public static string StringAt249() {
            return Cache[249] ?? DecodeString(249, 5924, 10);
        }

        /// <summary>
        /// Entry 250 takes 18 bytes from 5934. Entries 251 and 252 then take four and two bytes, at
        /// 5952 and 5956.
        /// </summary>
        public static string StringAt250() {
            return Cache[250] ?? DecodeString(250, 5934, 18);
        }

        public static string StringAt251() {
            return Cache[251] ?? DecodeString(251, 5952, 4);
        }

        public static string StringAt252() {
            return Cache[252] ?? DecodeString(252, 5956, 2);
        }

        public static string StringAt253() {
            return Cache[253] ?? DecodeString(253, 5958, 6);
        }

        public static string StringAt254() {
            return Cache[254] ?? DecodeString(254, 5964, 71);
        }

        public static string StringAt255() {
            return Cache[255] ?? DecodeString(255, 6035, 39);
        }

        public static string StringAt256() {
            return Cache[256] ?? DecodeString(256, 6074, 45);
        }

        public static string StringAt257() {
            return Cache[257] ?? DecodeString(257, 6119, 34);
        }

        public static string StringAt258() {
            return Cache[258] ?? DecodeString(258, 6153, 12);
        }

        /// <summary>
        /// Entry 259 is a one-byte range at 6165. The entries after it, 260 and 261, are both 32
        /// bytes, at 6166 and 6198.
        /// </summary>
        public static string StringAt259() {
            return Cache[259] ?? DecodeString(259, 6165, 1);
        }

        public static string StringAt260() {
            return Cache[260] ?? DecodeString(260, 6166, 32);
        }

        public static string StringAt261() {
            return Cache[261] ?? DecodeString(261, 6198, 32);
        }

        public static string StringAt262() {
            return Cache[262] ?? DecodeString(262, 6230, 61);
        }

        public static string StringAt263() {
            return Cache[263] ?? DecodeString(263, 6291, 21);
        }

        public static string StringAt264() {
            return Cache[264] ?? DecodeString(264, 6312, 6);
        }

        public static string StringAt265() {
            return Cache[265] ?? DecodeString(265, 6318, 58);
        }

        public static string StringAt266() {
            return Cache[266] ?? DecodeString(266, 6376, 4);
        }

        public static string StringAt267() {
            return Cache[267] ?? DecodeString(267, 6380, 3);
        }

        public static string StringAt268() {
            return Cache[268] ?? DecodeString(268, 6383, 5);
        }

        public static string StringAt269() {
            return Cache[269] ?? DecodeString(269, 6388, 9);
        }

        public static string StringAt270() {
            return Cache[270] ?? DecodeString(270, 6397, 54);
        }

        public static string StringAt271() {
            return Cache[271] ?? DecodeString(271, 6451, 55);
        }

        public static string StringAt272() {
            return Cache[272] ?? DecodeString(272, 6506, 32);
        }

        /// <summary>
        /// Entry 273 reads 105 bytes, from 6538 through 6642. Entry 274, 67 bytes long, starts at
        /// 6643.
        /// </summary>
        public static string StringAt273() {
            return Cache[273] ?? DecodeString(273, 6538, 105);
        }

        public static string StringAt274() {
            return Cache[274] ?? DecodeString(274, 6643, 67);
        }

        /// <summary>
        /// At 173 bytes from 6710, entry 275 ends at byte 6882, and entry 276 starts at 6883.
        /// </summary>
        public static string StringAt275() {
            return Cache[275] ?? DecodeString(275, 6710, 173);
        }

        public static string StringAt276() {
            return Cache[276] ?? DecodeString(276, 6883, 56);
        }

        public static string StringAt277() {
            return Cache[277] ?? DecodeString(277, 6939, 66);
        }

        public static string StringAt278() {
            return Cache[278] ?? DecodeString(278, 7005, 92);
        }

        public static string StringAt279() {
            return Cache[279] ?? DecodeString(279, 7097, 4);
        }

        public static string StringAt280() {
            return Cache[280] ?? DecodeString(280, 7101, 7);
        }

        public static string StringAt281() {
            return Cache[281] ?? DecodeString(281, 7108, 87);
        }

        public static string StringAt282() {
            return Cache[282] ?? DecodeString(282, 7195, 86);
        }

        public static string StringAt283() {
            return Cache[283] ?? DecodeString(283, 7281, 5);
        }

        public static string StringAt284() {
            return Cache[284] ?? DecodeString(284, 7286, 3);
        }

        public static string StringAt285() {
            return Cache[285] ?? DecodeString(285, 7289, 5);
        }

        public static string StringAt286() {
            return Cache[286] ?? DecodeString(286, 7294, 12);
        }

        public static string StringAt287() {
            return Cache[287] ?? DecodeString(287, 7306, 14);
        }

        public static string StringAt288() {
            return Cache[288] ?? DecodeString(288, 7320, 5);
        }

        public static string StringAt289() {
            return Cache[289] ?? DecodeString(289, 7325, 40);
        }

        /// <summary>
        /// Entries 290 and 291 read 113 and 125 bytes. 7365 + 113 = 7478 and 7478 + 125 = 7603,
        /// which is the start of entry 292.
        /// </summary>
        public static string StringAt290() {
            return Cache[290] ?? DecodeString(290, 7365, 113);
        }

        public static string StringAt291() {
            return Cache[291] ?? DecodeString(291, 7478, 125);
        }

        public static string StringAt292() {
            return Cache[292] ?? DecodeString(292, 7603, 55);
        }

        public static string StringAt293() {
            return Cache[293] ?? DecodeString(293, 7658, 7);
        }

        public static string StringAt294() {
            return Cache[294] ?? DecodeString(294, 7665, 9);
        }

        public static string StringAt295() {
            return Cache[295] ?? DecodeString(295, 7674, 6);
        }

        public static string StringAt296() {
            return Cache[296] ?? DecodeString(296, 7680, 9);
        }

        public static string StringAt297() {
            return Cache[297] ?? DecodeString(297, 7689, 14);
        }

        public static string StringAt298() {
            return Cache[298] ?? DecodeString(298, 7703, 28);
        }

        public static string StringAt299() {
            return Cache[299] ?? DecodeString(299, 7731, 126);
        }

        /// <summary>
        /// Entry 300 reads 258 bytes, from 7857 to 8114. Entries 301 to 303 follow as three
        /// nine-byte ranges at 8115, 8124 and 8133.
        /// </summary>
        public static string StringAt300() {
            // Because the result is cached, the 258-byte decode for slot 300 runs only while
            // Cache[300] is still null.
            return Cache[300] ?? DecodeString(300, 7857, 258);
        }

        public static string StringAt301() {
            return Cache[301] ?? DecodeString(301, 8115, 9);
        }

        public static string StringAt302() {
            return Cache[302] ?? DecodeString(302, 8124, 9);
        }

        public static string StringAt303() {
            return Cache[303] ?? DecodeString(303, 8133, 9);
        }

        public static string StringAt304() {
            return Cache[304] ?? DecodeString(304, 8142, 14);
        }

        public static string StringAt305() {
            return Cache[305] ?? DecodeString(305, 8156, 13);
        }

        public static string StringAt306() {
            return Cache[306] ?? DecodeString(306, 8169, 12);
        }

        public static string StringAt307() {
            return Cache[307] ?? DecodeString(307, 8181, 9);
        }

        public static string StringAt308() {
            return Cache[308] ?? DecodeString(308, 8190, 6);
        }

        public static string StringAt309() {
            return Cache[309] ?? DecodeString(309, 8196, 10);
        }

        public static string StringAt310() {
            return Cache[310] ?? DecodeString(310, 8206, 13);
        }

        public static string StringAt311() {
            return Cache[311] ?? DecodeString(311, 8219, 15);
        }

        public static string StringAt312() {
            return Cache[312] ?? DecodeString(312, 8234, 15);
        }

        public static string StringAt313() {
            return Cache[313] ?? DecodeString(313, 8249, 14);
        }

        public static string StringAt314() {
            return Cache[314] ?? DecodeString(314, 8263, 15);
        }

        public static string StringAt315() {
            return Cache[315] ?? DecodeString(315, 8278, 11);
        }

        public static string StringAt316() {
            return Cache[316] ?? DecodeString(316, 8289, 16);
        }

        public static string StringAt317() {
            return Cache[317] ?? DecodeString(317, 8305, 20);
        }

        /// <summary>
        /// Entries 318 through 323 are six twelve-byte ranges from 8325 to 8385. Entry 324 begins
        /// at 8385 + 12 = 8397.
        /// </summary>
        public static string StringAt318() {
            return Cache[318] ?? DecodeString(318, 8325, 12);
        }

        public static string StringAt319() {
            return Cache[319] ?? DecodeString(319, 8337, 12);
        }

        public static string StringAt320() {
            return Cache[320] ?? DecodeString(320, 8349, 12);
        }

        public static string StringAt321() {
            return Cache[321] ?? DecodeString(321, 8361, 12);
        }

        public static string StringAt322() {
            return Cache[322] ?? DecodeString(322, 8373, 12);
        }

        public static string StringAt323() {
            return Cache[323] ?? DecodeString(323, 8385, 12);
        }

        public static string StringAt324() {
            return Cache[324] ?? DecodeString(324, 8397, 23);
        }

        public static string StringAt325() {
            return Cache[325] ?? DecodeString(325, 8420, 32);
        }

        public static string StringAt326() {
            return Cache[326] ?? DecodeString(326, 8452, 53);
        }

        /// <summary>
        /// Entries 327 and 328 read 94 and 103 bytes. 8505 + 94 = 8599 and 8599 + 103 = 8702, where
        /// entry 329 starts.
        /// </summary>
        public static string StringAt327() {
            return Cache[327] ?? DecodeString(327, 8505, 94);
        }

        public static string StringAt328() {
            return Cache[328] ?? DecodeString(328, 8599, 103);
        }

        public static string StringAt329() {
            return Cache[329] ?? DecodeString(329, 8702, 12);
        }

        public static string StringAt330() {
            return Cache[330] ?? DecodeString(330, 8714, 66);
        }

        public static string StringAt331() {
            return Cache[331] ?? DecodeString(331, 8780, 64);
        }

        public static string StringAt332() {
            return Cache[332] ?? DecodeString(332, 8844, 90);
        }

        public static string StringAt333() {
            return Cache[333] ?? DecodeString(333, 8934, 114);
        }

        public static string StringAt334() {
            return Cache[334] ?? DecodeString(334, 9048, 88);
        }

        public static string StringAt335() {
            return Cache[335] ?? DecodeString(335, 9136, 43);
        }

        public static string StringAt336() {
            return Cache[336] ?? DecodeString(336, 9179, 124);
        }

        public static string StringAt337() {
            return Cache[337] ?? DecodeString(337, 9303, 39);
        }

        public static string StringAt338() {
            return Cache[338] ?? DecodeString(338, 9342, 39);
        }

        /// <summary>
        /// Entry 339 is the second-largest range, 261 bytes from 9381 to 9641. Entry 340 starts at
        /// 9381 + 261 = 9642.
        /// </summary>
        public static string StringAt339() {
            return Cache[339] ?? DecodeString(339, 9381, 261);
        }

        public static string StringAt340() {
            return Cache[340] ?? DecodeString(340, 9642, 17);
        }

        public static string StringAt341() {
            return Cache[341] ?? DecodeString(341, 9659, 10);
        }

        public static string StringAt342() {
            return Cache[342] ?? DecodeString(342, 9669, 25);
        }

        public static string StringAt343() {
            return Cache[343] ?? DecodeString(343, 9694, 28);
        }

        public static string StringAt344() {
            return Cache[344] ?? DecodeString(344, 9722, 15);
        }

        /// <summary>
        /// Entry 345 reads 78 bytes, from 9737 to 9814, and entry 346 starts at 9815.
        /// </summary>
        public static string StringAt345() {
            return Cache[345] ?? DecodeString(345, 9737, 78);
        }

        public static string StringAt346() {
            return Cache[346] ?? DecodeString(346, 9815, 53);
        }

        public static string StringAt347() {
            return Cache[347] ?? DecodeString(347, 9868, 28);
        }

        public static string StringAt348() {
            return Cache[348] ?? DecodeString(348, 9896, 15);
        }

        public static string StringAt349() {
            return Cache[349] ?? DecodeString(349, 9911, 50);
        }

        public static string StringAt350() {
            return Cache[350] ?? DecodeString(350, 9961, 25);
        }

        /// <summary>
        /// Entry 351 is a three-byte range at 9986. Entry 352 starts right after it at 9989.
        /// </summary>
        public static string StringAt351() {
            return Cache[351] ?? DecodeString(351, 9986, 3);
        }

        public static string StringAt352() {
            return Cache[352] ?? DecodeString(352, 9989, 12);
        }

        public static string StringAt353() {
            return Cache[353] ?? DecodeString(353, 10001, 23);
        }

        public static string StringAt354() {
            return Cache[354] ?? DecodeString(354, 10024, 4);
        }

        /// <summary>
        /// Entry 355 reads 34 bytes, from 10028 to 10061. Entries 354 and 356 on either side are
        /// four bytes each, at 10024 and 10062.
        /// </summary>
        public static string StringAt355() {
            return Cache[355] ?? DecodeString(355, 10028, 34);
        }

        public static string StringAt356() {
            return Cache[356] ?? DecodeString(356, 10062, 4);
        }

        public static string StringAt357() {
            return Cache[357] ?? DecodeString(357, 10066, 6);
        }

        public static string StringAt358() {
            return Cache[358] ?? DecodeString(358, 10072, 12);
        }

        public static string StringAt359() {
            return Cache[359] ?? DecodeString(359, 10084, 2);
        }

        public static string StringAt360() {
            return Cache[360] ?? DecodeString(360, 10086, 33);
        }

        public static string StringAt361() {
            return Cache[361] ?? DecodeString(361, 10119, 37);
        }

        public static string StringAt362() {
            return Cache[362] ?? DecodeString(362, 10156, 33);
        }

        public static string StringAt363() {
            return Cache[363] ?? DecodeString(363, 10189, 67);
        }

        /// <summary>
        /// Entry 364 reads 249 bytes, from 10256 through 10504, so entry 365 starts at 10505.
        /// </summary>
        public static string StringAt364() {
            return Cache[364] ?? DecodeString(364, 10256, 249);
        }

        public static string StringAt365() {
            return Cache[365] ?? DecodeString(365, 10505, 33);
        }

        public static string StringAt366() {
            return Cache[366] ?? DecodeString(366, 10538, 68);
        }

        public static string StringAt367() {
            return Cache[367] ?? DecodeString(367, 10606, 18);
        }

        /// <summary>
        /// Entries 368 and 371 are three-byte ranges at 10624 and 10700. Each is followed directly
        /// by a longer entry.
        /// </summary>
        public static string StringAt368() {
            return Cache[368] ?? DecodeString(368, 10624, 3);
        }

        public static string StringAt369() {
            return Cache[369] ?? DecodeString(369, 10627, 41);
        }

        public static string StringAt370() {
            return Cache[370] ?? DecodeString(370, 10668, 32);
        }

        public static string StringAt371() {
            return Cache[371] ?? DecodeString(371, 10700, 3);
        }

        public static string StringAt372() {
            return Cache[372] ?? DecodeString(372, 10703, 17);
        }

        /// <summary>
        /// Entry 373 is the last range: 69 bytes from 10720, ending at byte 10788. So 10720 + 69 =
        /// 10789 is the smallest EncodedBytes length that lets every accessor decode without
        /// GetString throwing ArgumentOutOfRangeException.
        /// </summary>
        public static string StringAt373() {
            // Cache[373] is the highest slot read in this table, so Cache needs at least 374
            // elements. A shorter array throws IndexOutOfRangeException here before any decoding
            // happens.
            return Cache[373] ?? DecodeString(373, 10720, 69);
        }
    }
}
