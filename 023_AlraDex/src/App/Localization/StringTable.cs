/*
 * Serves 374 fixed text entries from one shared UTF-8 byte buffer, decoding each entry the first
 * time it is asked for and returning the stored string after that. Every getter hands a hard-coded
 * slot number, byte offset and byte length to one private helper. The helper decodes that byte
 * range and stores the result in the slot with the same number. Entries sit back to back in the
 * buffer: each offset is the previous offset plus the previous length, from 0 up to byte 17507.
 * Both static arrays must be assigned before any getter runs, with at least 374 slots and at least
 * 17507 bytes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Localization
{
   /// <summary>
   /// StructLayout controls how instance fields are laid out, and this class declares only static
   /// fields, so the attribute does not change how the two arrays below are stored. Every member is
   /// static and is reached through the type name.
   /// </summary>
   [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
   internal class StringTable
   {
      /// <summary>
      /// Holds the bytes of all entries in one block, which the getters read only through their
      /// fixed offsets and lengths. It must hold at least 17507 bytes, because the last entry
      /// starts at 17494 and runs 13 bytes. If the array is shorter, Encoding.UTF8.GetString throws
      /// ArgumentOutOfRangeException for any entry that reaches past its end, while entries lying
      /// fully inside it still decode. Replacing this array does not change strings that are
      /// already cached, because a filled slot is returned without reading any bytes.
      /// </summary>
      internal static byte[] Utf8Data;
      /// <summary>
      /// Slot i holds the decoded text of entry i, and null means the entry has not been decoded
      /// yet. The array needs at least 374 elements, or a getter whose slot is past the end throws
      /// IndexOutOfRangeException before it decodes anything. If the field itself is null, every
      /// getter throws NullReferenceException at its first lookup. Assigning a new array of nulls
      /// makes every later call decode again from Utf8Data.
      /// </summary>
      internal static string[] DecodedCache;

      /// <summary>
      /// Decodes length bytes starting at offset, stores the string in slot index, and returns that
      /// same instance, so the caller's ?? expression yields it at once. Offset and length count
      /// bytes, not characters. For example, 28 ASCII bytes become a 28-character string, but
      /// multi-byte UTF-8 sequences give fewer characters than bytes. Bytes that do not form valid
      /// UTF-8 decode to U+FFFD replacement characters rather than raising an exception.
      /// </summary>
      private static string DecodeAndCache(int index, int offset, int length)
      {
         // Decoding comes before the store, so if GetString throws for a bad offset or length, the
         // slot stays null and the next call tries the decode again instead of returning a partial
         // value.
         var text = Encoding.UTF8.GetString(StringTable.Utf8Data, offset, length);
         // No lock guards this write. Two threads that find the slot empty at the same time may
         // both decode and both store, and the later store replaces the earlier one. Each caller
         // still gets text decoded from the same bytes, but possibly as a different string
         // instance, so comparing the results by reference may fail.
         StringTable.DecodedCache[index] = text;
         // Returning the local rather than reading the slot again gives this caller its own
         // decoded instance, even if another thread has just overwritten the slot.
         return text;
      }

      /// <summary>
      /// Entry 0 starts the buffer at offset 0 and spans 28 bytes, so entry 1 begins at 0 + 28 =
      /// 28. Every getter follows the same pattern: read the slot, and call DecodeAndCache with
      /// this entry's fixed offset and length only when the slot is null.
      /// </summary>
      public static string GetString0()
      {
      	// When the slot already holds a string, ?? returns it and skips the right-hand call, so
      	// after the first call this entry never touches Utf8Data again.
      	return StringTable.DecodedCache[0] ?? DecodeAndCache(0, 0, 28);
      }

      /// <summary>
      /// Entry 1 covers bytes 28 to 55. The sum 28 + 28 = 56 is exactly the offset the next getter
      /// passes, which keeps the entries free of gaps and overlaps.
      /// </summary>
      public static string GetString1()
      {
      	return StringTable.DecodedCache[1] ?? DecodeAndCache(1, 28, 28);
      }

      /// <summary>
      /// Entry 2 spans 34 bytes from offset 56 and ends just before byte 90, where entry 3 begins.
      /// </summary>
      public static string GetString2()
      {
      	return StringTable.DecodedCache[2] ?? DecodeAndCache(2, 56, 34);
      }

      /// <summary>
      /// Entry 3 runs 31 bytes from 90, and 90 + 31 = 121 becomes the start of entry 4.
      /// </summary>
      public static string GetString3()
      {
      	return StringTable.DecodedCache[3] ?? DecodeAndCache(3, 90, 31);
      }

      public static string GetString4()
      {
      	return StringTable.DecodedCache[4] ?? DecodeAndCache(4, 121, 26);
      }

      /// <summary>
      /// Entry 5 takes 27 bytes at 147, ending at 173, so entry 6 starts at 174.
      /// </summary>
      public static string GetString5()
      {
      	return StringTable.DecodedCache[5] ?? DecodeAndCache(5, 147, 27);
      }

      public static string GetString6()
      {
      	return StringTable.DecodedCache[6] ?? DecodeAndCache(6, 174, 29);
      }

      /// <summary>
      /// Slot 7 is both read and written here, so this method always returns entry 7. Its 28 bytes
      /// start at 203, and 203 + 28 = 231 is where entry 8 starts.
      /// </summary>
      public static string GetString710()
      {
      	return StringTable.DecodedCache[7] ?? DecodeAndCache(7, 203, 28);
      }

      /// <summary>
      /// Entry 8 spans 36 bytes from 231 to 266, so the next entry begins at 267.
      /// </summary>
      public static string GetString8()
      {
      	return StringTable.DecodedCache[8] ?? DecodeAndCache(8, 231, 36);
      }

      /// <summary>
      /// Slot 9 is the one looked up and the one filled. Its 29 bytes run from 267, giving 267 + 29
      /// = 296 for entry 10.
      /// </summary>
      public static string GetString910()
      {
      	return StringTable.DecodedCache[9] ?? DecodeAndCache(9, 267, 29);
      }

      public static string GetString10()
      {
      	return StringTable.DecodedCache[10] ?? DecodeAndCache(10, 296, 28);
      }

      /// <summary>
      /// Slot 11 holds 18 bytes from offset 324, so entry 12 begins at 324 + 18 = 342.
      /// </summary>
      public static string GetString1110()
      {
      	return StringTable.DecodedCache[11] ?? DecodeAndCache(11, 324, 18);
      }

      /// <summary>
      /// Entry 12 covers only 10 bytes, 342 through 351, and hands offset 352 to entry 13.
      /// </summary>
      public static string GetString12()
      {
      	return StringTable.DecodedCache[12] ?? DecodeAndCache(12, 342, 10);
      }

      /// <summary>
      /// Slot 13 decodes 30 bytes at 352 and ends before 382, the offset entry 14 uses.
      /// </summary>
      public static string GetString1310()
      {
      	return StringTable.DecodedCache[13] ?? DecodeAndCache(13, 352, 30);
      }

      /// <summary>
      /// Entry 14 spans 44 bytes from 382 to 425.
      /// </summary>
      public static string GetString14()
      {
      	return StringTable.DecodedCache[14] ?? DecodeAndCache(14, 382, 44);
      }

      /// <summary>
      /// Slot 15 holds 81 bytes starting at 426, so entry 16 starts at 426 + 81 = 507.
      /// </summary>
      public static string GetString1510()
      {
      	return StringTable.DecodedCache[15] ?? DecodeAndCache(15, 426, 81);
      }

      /// <summary>
      /// Entry 16 is the longest in the table at 1059 bytes, covering 507 to 1565. Its first call
      /// decodes over a thousand bytes, and 507 + 1059 = 1566 is where entry 17 begins.
      /// </summary>
      public static string GetString16()
      {
      	// Because the decoded result is cached, the cost of decoding this 1059-byte range is paid
      	// only on the first call, or on each racing first call when threads overlap.
      	return StringTable.DecodedCache[16] ?? DecodeAndCache(16, 507, 1059);
      }

      /// <summary>
      /// Slot 17 reads 14 bytes from 1566, reaching 1579, so entry 18 starts at 1580.
      /// </summary>
      public static string GetString1710()
      {
      	return StringTable.DecodedCache[17] ?? DecodeAndCache(17, 1566, 14);
      }

      public static string GetString18()
      {
      	return StringTable.DecodedCache[18] ?? DecodeAndCache(18, 1580, 23);
      }

      /// <summary>
      /// Slot 19 spans 48 bytes from 1603, and 1603 + 48 = 1651 is where entry 20 begins.
      /// </summary>
      public static string GetString1910()
      {
      	return StringTable.DecodedCache[19] ?? DecodeAndCache(19, 1603, 48);
      }

      /// <summary>
      /// Entry 20 holds 101 bytes, 1651 to 1751.
      /// </summary>
      public static string GetString20()
      {
      	return StringTable.DecodedCache[20] ?? DecodeAndCache(20, 1651, 101);
      }

      /// <summary>
      /// Slot 21 is the second longest entry at 549 bytes, running from 1752 to 2300, so entry 22
      /// starts at 2301.
      /// </summary>
      public static string GetString2110()
      {
      	return StringTable.DecodedCache[21] ?? DecodeAndCache(21, 1752, 549);
      }

      public static string GetString22()
      {
      	return StringTable.DecodedCache[22] ?? DecodeAndCache(22, 2301, 15);
      }

      /// <summary>
      /// Slot 23 decodes 31 bytes from 2316, which gives 2347 for entry 24.
      /// </summary>
      public static string GetString2310()
      {
      	return StringTable.DecodedCache[23] ?? DecodeAndCache(23, 2316, 31);
      }

      public static string GetString24()
      {
      	return StringTable.DecodedCache[24] ?? DecodeAndCache(24, 2347, 49);
      }

      /// <summary>
      /// Entry 25 spans 129 bytes from 2396, so 2396 + 129 = 2525 starts entry 26.
      /// </summary>
      public static string GetString2510()
      {
      	return StringTable.DecodedCache[25] ?? DecodeAndCache(25, 2396, 129);
      }

      /// <summary>
      /// Entry 26 is 300 bytes, from 2525 up to 2824, so entry 27 begins at 2825.
      /// </summary>
      public static string GetString26()
      {
      	return StringTable.DecodedCache[26] ?? DecodeAndCache(26, 2525, 300);
      }

      /// <summary>
      /// Slot 27 holds 11 bytes from 2825, ending before 2836.
      /// </summary>
      public static string GetString2710()
      {
      	return StringTable.DecodedCache[27] ?? DecodeAndCache(27, 2825, 11);
      }

      public static string GetString28()
      {
      	return StringTable.DecodedCache[28] ?? DecodeAndCache(28, 2836, 13);
      }

      public static string GetString2910()
      {
      	return StringTable.DecodedCache[29] ?? DecodeAndCache(29, 2849, 14);
      }

      /// <summary>
      /// Entry 30 runs 35 bytes from 2863 to 2897.
      /// </summary>
      public static string GetString30()
      {
      	return StringTable.DecodedCache[30] ?? DecodeAndCache(30, 2863, 35);
      }

      public static string GetString3110()
      {
      	return StringTable.DecodedCache[31] ?? DecodeAndCache(31, 2898, 23);
      }

      public static string GetString32()
      {
      	return StringTable.DecodedCache[32] ?? DecodeAndCache(32, 2921, 29);
      }

      /// <summary>
      /// Slot 33 takes 31 bytes at 2950, so entry 34 starts at 2981.
      /// </summary>
      public static string GetString3310()
      {
      	return StringTable.DecodedCache[33] ?? DecodeAndCache(33, 2950, 31);
      }

      public static string GetString34()
      {
      	return StringTable.DecodedCache[34] ?? DecodeAndCache(34, 2981, 18);
      }

      public static string GetString3510()
      {
      	return StringTable.DecodedCache[35] ?? DecodeAndCache(35, 2999, 26);
      }

      public static string GetString36()
      {
      	return StringTable.DecodedCache[36] ?? DecodeAndCache(36, 3025, 16);
      }

      /// <summary>
      /// Slot 37 reads 14 bytes from 3041, and 3041 + 14 = 3055 begins entry 38.
      /// </summary>
      public static string GetString374()
      {
      	return StringTable.DecodedCache[37] ?? DecodeAndCache(37, 3041, 14);
      }

      public static string GetString38()
      {
      	return StringTable.DecodedCache[38] ?? DecodeAndCache(38, 3055, 56);
      }

      /// <summary>
      /// Slot 39 spans 27 bytes from 3111, up to 3137.
      /// </summary>
      public static string GetString392()
      {
      	return StringTable.DecodedCache[39] ?? DecodeAndCache(39, 3111, 27);
      }

      public static string GetString40()
      {
      	return StringTable.DecodedCache[40] ?? DecodeAndCache(40, 3138, 18);
      }

      public static string GetString412()
      {
      	return StringTable.DecodedCache[41] ?? DecodeAndCache(41, 3156, 20);
      }

      public static string GetString42()
      {
      	return StringTable.DecodedCache[42] ?? DecodeAndCache(42, 3176, 15);
      }

      /// <summary>
      /// Slot 43 holds just 8 bytes, 3191 to 3198, so entry 44 starts at 3199.
      /// </summary>
      public static string GetString432()
      {
      	return StringTable.DecodedCache[43] ?? DecodeAndCache(43, 3191, 8);
      }

      /// <summary>
      /// Slot 44 decodes 60 bytes from 3199, ending before 3259.
      /// </summary>
      public static string GetString442()
      {
      	return StringTable.DecodedCache[44] ?? DecodeAndCache(44, 3199, 60);
      }

      /// <summary>
      /// Slot 45 is 7 bytes at 3259. A short or even empty result is still non-null, so it stays
      /// cached like any other entry.
      /// </summary>
      public static string GetString452()
      {
      	return StringTable.DecodedCache[45] ?? DecodeAndCache(45, 3259, 7);
      }

      public static string GetString462()
      {
      	return StringTable.DecodedCache[46] ?? DecodeAndCache(46, 3266, 9);
      }

      /// <summary>
      /// Slot 47 spans 51 bytes from 3275, so entry 48 starts at 3326.
      /// </summary>
      public static string GetString472()
      {
      	return StringTable.DecodedCache[47] ?? DecodeAndCache(47, 3275, 51);
      }

      public static string GetString482()
      {
      	return StringTable.DecodedCache[48] ?? DecodeAndCache(48, 3326, 56);
      }

      public static string GetString492()
      {
      	return StringTable.DecodedCache[49] ?? DecodeAndCache(49, 3382, 48);
      }

      /// <summary>
      /// Slot 50 covers 7 bytes, 3430 to 3436.
      /// </summary>
      public static string GetString502()
      {
      	return StringTable.DecodedCache[50] ?? DecodeAndCache(50, 3430, 7);
      }

      public static string GetString512()
      {
      	return StringTable.DecodedCache[51] ?? DecodeAndCache(51, 3437, 20);
      }

      public static string GetString522()
      {
      	return StringTable.DecodedCache[52] ?? DecodeAndCache(52, 3457, 11);
      }

      public static string GetString532()
      {
      	return StringTable.DecodedCache[53] ?? DecodeAndCache(53, 3468, 51);
      }

      public static string GetString542()
      {
      	return StringTable.DecodedCache[54] ?? DecodeAndCache(54, 3519, 10);
      }

      /// <summary>
      /// Slot 55 is only 4 bytes, at 3529, and ends before 3533, where entry 56 starts.
      /// </summary>
      public static string GetString552()
      {
      	return StringTable.DecodedCache[55] ?? DecodeAndCache(55, 3529, 4);
      }

      public static string GetString562()
      {
      	return StringTable.DecodedCache[56] ?? DecodeAndCache(56, 3533, 40);
      }

      public static string GetString572()
      {
      	return StringTable.DecodedCache[57] ?? DecodeAndCache(57, 3573, 46);
      }

      public static string GetString58()
      {
      	return StringTable.DecodedCache[58] ?? DecodeAndCache(58, 3619, 51);
      }

      /// <summary>
      /// Entry 59 spans 82 bytes from 3670, so 3670 + 82 = 3752 begins entry 60.
      /// </summary>
      public static string GetString59()
      {
      	return StringTable.DecodedCache[59] ?? DecodeAndCache(59, 3670, 82);
      }

      public static string GetString60()
      {
      	return StringTable.DecodedCache[60] ?? DecodeAndCache(60, 3752, 47);
      }

      public static string GetString61()
      {
      	return StringTable.DecodedCache[61] ?? DecodeAndCache(61, 3799, 41);
      }

      public static string GetString622()
      {
      	return StringTable.DecodedCache[62] ?? DecodeAndCache(62, 3840, 11);
      }

      public static string GetString63()
      {
      	return StringTable.DecodedCache[63] ?? DecodeAndCache(63, 3851, 17);
      }

      public static string GetString64()
      {
      	return StringTable.DecodedCache[64] ?? DecodeAndCache(64, 3868, 17);
      }

      /// <summary>
      /// Entry 65 takes 96 bytes starting at 3885 and ends at 3980.
      /// </summary>
      public static string GetString65()
      {
      	return StringTable.DecodedCache[65] ?? DecodeAndCache(65, 3885, 96);
      }

      public static string GetString66()
      {
      	return StringTable.DecodedCache[66] ?? DecodeAndCache(66, 3981, 41);
      }

      public static string GetString67()
      {
      	return StringTable.DecodedCache[67] ?? DecodeAndCache(67, 4022, 59);
      }

      public static string GetString68()
      {
      	return StringTable.DecodedCache[68] ?? DecodeAndCache(68, 4081, 31);
      }

      public static string GetString69()
      {
      	return StringTable.DecodedCache[69] ?? DecodeAndCache(69, 4112, 37);
      }

      /// <summary>
      /// Entry 70 holds 86 bytes at 4149, so entry 71 starts at 4235.
      /// </summary>
      public static string GetString70()
      {
      	return StringTable.DecodedCache[70] ?? DecodeAndCache(70, 4149, 86);
      }

      public static string GetString71()
      {
      	return StringTable.DecodedCache[71] ?? DecodeAndCache(71, 4235, 65);
      }

      public static string GetString72()
      {
      	return StringTable.DecodedCache[72] ?? DecodeAndCache(72, 4300, 60);
      }

      public static string GetString73()
      {
      	return StringTable.DecodedCache[73] ?? DecodeAndCache(73, 4360, 56);
      }

      public static string GetString74()
      {
      	return StringTable.DecodedCache[74] ?? DecodeAndCache(74, 4416, 57);
      }

      public static string GetString75()
      {
      	return StringTable.DecodedCache[75] ?? DecodeAndCache(75, 4473, 60);
      }

      /// <summary>
      /// Entries 76 and 77 are each 62 bytes, at 4533 and 4595, so they abut exactly. Each keeps
      /// its own slot, and equal lengths do not make them share a cached string.
      /// </summary>
      public static string GetString76()
      {
      	return StringTable.DecodedCache[76] ?? DecodeAndCache(76, 4533, 62);
      }

      public static string GetString77()
      {
      	return StringTable.DecodedCache[77] ?? DecodeAndCache(77, 4595, 62);
      }

      public static string GetString78()
      {
      	return StringTable.DecodedCache[78] ?? DecodeAndCache(78, 4657, 61);
      }

      public static string GetString79()
      {
      	return StringTable.DecodedCache[79] ?? DecodeAndCache(79, 4718, 50);
      }

      public static string GetString80()
      {
      	return StringTable.DecodedCache[80] ?? DecodeAndCache(80, 4768, 54);
      }

      public static string GetString81()
      {
      	return StringTable.DecodedCache[81] ?? DecodeAndCache(81, 4822, 59);
      }

      public static string GetString822()
      {
      	return StringTable.DecodedCache[82] ?? DecodeAndCache(82, 4881, 61);
      }

      public static string GetString83()
      {
      	return StringTable.DecodedCache[83] ?? DecodeAndCache(83, 4942, 58);
      }

      /// <summary>
      /// Entry 84 is 3 bytes at 5000. Three UTF-8 bytes may decode to one, two or three characters,
      /// depending on how many bytes each character uses.
      /// </summary>
      public static string GetString84()
      {
      	return StringTable.DecodedCache[84] ?? DecodeAndCache(84, 5000, 3);
      }

      /// <summary>
      /// Entry 85 is also 3 bytes, starting where entry 84 ends at 5003 and ending before 5006.
      /// </summary>
      public static string GetString85()
      {
      	return StringTable.DecodedCache[85] ?? DecodeAndCache(85, 5003, 3);
      }

      public static string GetString86()
      {
      	return StringTable.DecodedCache[86] ?? DecodeAndCache(86, 5006, 57);
      }

      public static string GetString87()
      {
      	return StringTable.DecodedCache[87] ?? DecodeAndCache(87, 5063, 64);
      }

      public static string GetString88()
      {
      	return StringTable.DecodedCache[88] ?? DecodeAndCache(88, 5127, 60);
      }

      public static string GetString89()
      {
      	return StringTable.DecodedCache[89] ?? DecodeAndCache(89, 5187, 61);
      }

      /// <summary>
      /// Entry 90 spans 64 bytes from 5248, giving 5312 as the next offset.
      /// </summary>
      public static string GetString90()
      {
      	return StringTable.DecodedCache[90] ?? DecodeAndCache(90, 5248, 64);
      }

      public static string GetString91()
      {
      	return StringTable.DecodedCache[91] ?? DecodeAndCache(91, 5312, 62);
      }

      public static string GetString92()
      {
      	return StringTable.DecodedCache[92] ?? DecodeAndCache(92, 5374, 65);
      }

      public static string GetString93()
      {
      	return StringTable.DecodedCache[93] ?? DecodeAndCache(93, 5439, 62);
      }

      public static string GetString94()
      {
      	return StringTable.DecodedCache[94] ?? DecodeAndCache(94, 5501, 64);
      }

      public static string GetString95()
      {
      	return StringTable.DecodedCache[95] ?? DecodeAndCache(95, 5565, 63);
      }

      /// <summary>
      /// Entry 96 holds 8 bytes at 5628, reaching 5635.
      /// </summary>
      public static string GetString96()
      {
      	return StringTable.DecodedCache[96] ?? DecodeAndCache(96, 5628, 8);
      }

      public static string GetString97()
      {
      	return StringTable.DecodedCache[97] ?? DecodeAndCache(97, 5636, 74);
      }

      /// <summary>
      /// Entry 98 is a single byte at 5710. It decodes to one character if the byte is below 0x80,
      /// and otherwise to one replacement character, since a multi-byte UTF-8 sequence cannot fit
      /// in one byte.
      /// </summary>
      public static string GetString98()
      {
      	return StringTable.DecodedCache[98] ?? DecodeAndCache(98, 5710, 1);
      }

      public static string GetString99()
      {
      	return StringTable.DecodedCache[99] ?? DecodeAndCache(99, 5711, 18);
      }

      public static string GetString100()
      {
      	return StringTable.DecodedCache[100] ?? DecodeAndCache(100, 5729, 76);
      }

      public static string GetString101()
      {
      	return StringTable.DecodedCache[101] ?? DecodeAndCache(101, 5805, 18);
      }

      public static string GetString1022()
      {
      	return StringTable.DecodedCache[102] ?? DecodeAndCache(102, 5823, 88);
      }

      public static string GetString103()
      {
      	return StringTable.DecodedCache[103] ?? DecodeAndCache(103, 5911, 12);
      }

      /// <summary>
      /// Entry 104 is another single byte, at 5923, and decodes by the same one-byte rule. Entry
      /// 105 begins at 5924.
      /// </summary>
      public static string GetString104()
      {
      	return StringTable.DecodedCache[104] ?? DecodeAndCache(104, 5923, 1);
      }

      public static string GetString105()
      {
      	return StringTable.DecodedCache[105] ?? DecodeAndCache(105, 5924, 14);
      }

      public static string GetString106()
      {
      	return StringTable.DecodedCache[106] ?? DecodeAndCache(106, 5938, 17);
      }

      /// <summary>
      /// Entry 107 covers 112 bytes from 5955 to 6066.
      /// </summary>
      public static string GetString107()
      {
      	return StringTable.DecodedCache[107] ?? DecodeAndCache(107, 5955, 112);
      }

      public static string GetString108()
      {
      	return StringTable.DecodedCache[108] ?? DecodeAndCache(108, 6067, 50);
      }

      /// <summary>
      /// Entries 109 and 110 are 3 bytes each, at 6117 and 6120, and together end at 6123.
      /// </summary>
      public static string GetString109()
      {
      	return StringTable.DecodedCache[109] ?? DecodeAndCache(109, 6117, 3);
      }

      public static string GetString110()
      {
      	return StringTable.DecodedCache[110] ?? DecodeAndCache(110, 6120, 3);
      }

      public static string GetString111()
      {
      	return StringTable.DecodedCache[111] ?? DecodeAndCache(111, 6123, 11);
      }

      public static string GetString112()
      {
      	return StringTable.DecodedCache[112] ?? DecodeAndCache(112, 6134, 10);
      }

      public static string GetString113()
      {
      	return StringTable.DecodedCache[113] ?? DecodeAndCache(113, 6144, 17);
      }

      public static string GetString114()
      {
      	return StringTable.DecodedCache[114] ?? DecodeAndCache(114, 6161, 18);
      }

      public static string GetString115()
      {
      	return StringTable.DecodedCache[115] ?? DecodeAndCache(115, 6179, 13);
      }

      /// <summary>
      /// Entry 116 spans 182 bytes from 6192, so 6192 + 182 = 6374 starts entry 117.
      /// </summary>
      public static string GetString116()
      {
      	return StringTable.DecodedCache[116] ?? DecodeAndCache(116, 6192, 182);
      }

      /// <summary>
      /// Entries 117 and 118 are both 84 bytes long, running 6374 to 6457 and 6458 to 6541.
      /// </summary>
      public static string GetString117()
      {
      	return StringTable.DecodedCache[117] ?? DecodeAndCache(117, 6374, 84);
      }

      public static string GetString118()
      {
      	return StringTable.DecodedCache[118] ?? DecodeAndCache(118, 6458, 84);
      }

      public static string GetString119()
      {
      	return StringTable.DecodedCache[119] ?? DecodeAndCache(119, 6542, 19);
      }

      public static string GetString120()
      {
      	return StringTable.DecodedCache[120] ?? DecodeAndCache(120, 6561, 33);
      }

      public static string GetString121()
      {
      	return StringTable.DecodedCache[121] ?? DecodeAndCache(121, 6594, 67);
      }

      /// <summary>
      /// Entry 122 holds 112 bytes at 6661 and ends before 6773.
      /// </summary>
      public static string GetString122()
      {
      	return StringTable.DecodedCache[122] ?? DecodeAndCache(122, 6661, 112);
      }

      public static string GetString123()
      {
      	return StringTable.DecodedCache[123] ?? DecodeAndCache(123, 6773, 36);
      }

      /// <summary>
      /// Entry 124 spans 156 bytes from 6809, ending at 6964.
      /// </summary>
      public static string GetString124()
      {
      	return StringTable.DecodedCache[124] ?? DecodeAndCache(124, 6809, 156);
      }

      /// <summary>
      /// Entry 125 is 238 bytes long, from 6965 through 7202, so entry 126 starts at 7203.
      /// </summary>
      public static string GetString125()
      {
      	return StringTable.DecodedCache[125] ?? DecodeAndCache(125, 6965, 238);
      }

      public static string GetString126()
      {
      	return StringTable.DecodedCache[126] ?? DecodeAndCache(126, 7203, 31);
      }

      public static string GetString127()
      {
      	return StringTable.DecodedCache[127] ?? DecodeAndCache(127, 7234, 35);
      }

      public static string GetString128()
      {
      	return StringTable.DecodedCache[128] ?? DecodeAndCache(128, 7269, 86);
      }

      public static string GetString129()
      {
      	return StringTable.DecodedCache[129] ?? DecodeAndCache(129, 7355, 53);
      }

      /// <summary>
      /// Entry 130 is a single byte at 7408, directly followed by entry 131 at 7409.
      /// </summary>
      public static string GetString130()
      {
      	return StringTable.DecodedCache[130] ?? DecodeAndCache(130, 7408, 1);
      }

      /// <summary>
      /// Entry 131 spans 151 bytes, 7409 to 7559.
      /// </summary>
      public static string GetString131()
      {
      	return StringTable.DecodedCache[131] ?? DecodeAndCache(131, 7409, 151);
      }

      public static string GetString132()
      {
      	return StringTable.DecodedCache[132] ?? DecodeAndCache(132, 7560, 12);
      }

      public static string GetString133()
      {
      	return StringTable.DecodedCache[133] ?? DecodeAndCache(133, 7572, 116);
      }

      /// <summary>
      /// Entry 134 holds 190 bytes at 7688, so 7688 + 190 = 7878 starts entry 135.
      /// </summary>
      public static string GetString134()
      {
      	return StringTable.DecodedCache[134] ?? DecodeAndCache(134, 7688, 190);
      }

      public static string GetString135()
      {
      	return StringTable.DecodedCache[135] ?? DecodeAndCache(135, 7878, 23);
      }

      /// <summary>
      /// Entry 136 covers 237 bytes from 7901 to 8137.
      /// </summary>
      public static string GetString136()
      {
      	return StringTable.DecodedCache[136] ?? DecodeAndCache(136, 7901, 237);
      }

      /// <summary>
      /// Entry 137 takes 145 bytes at 8138, ending before 8283.
      /// </summary>
      public static string GetString137()
      {
      	return StringTable.DecodedCache[137] ?? DecodeAndCache(137, 8138, 145);
      }

      public static string GetString138()
      {
      	return StringTable.DecodedCache[138] ?? DecodeAndCache(138, 8283, 76);
      }

      public static string GetString139()
      {
      	return StringTable.DecodedCache[139] ?? DecodeAndCache(139, 8359, 73);
      }

      public static string GetString140()
      {
      	return StringTable.DecodedCache[140] ?? DecodeAndCache(140, 8432, 74);
      }

      public static string GetString141()
      {
      	return StringTable.DecodedCache[141] ?? DecodeAndCache(141, 8506, 38);
      }

      public static string GetString142()
      {
      	return StringTable.DecodedCache[142] ?? DecodeAndCache(142, 8544, 22);
      }

      public static string GetString143()
      {
      	return StringTable.DecodedCache[143] ?? DecodeAndCache(143, 8566, 37);
      }

      public static string GetString144()
      {
      	return StringTable.DecodedCache[144] ?? DecodeAndCache(144, 8603, 10);
      }

      /// <summary>
      /// Entry 145 is 8 bytes at 8613, reaching 8620.
      /// </summary>
      public static string GetString145()
      {
      	return StringTable.DecodedCache[145] ?? DecodeAndCache(145, 8613, 8);
      }

      public static string GetString146()
      {
      	return StringTable.DecodedCache[146] ?? DecodeAndCache(146, 8621, 44);
      }

      public static string GetString147()
      {
      	return StringTable.DecodedCache[147] ?? DecodeAndCache(147, 8665, 38);
      }

      public static string GetString148()
      {
      	return StringTable.DecodedCache[148] ?? DecodeAndCache(148, 8703, 42);
      }

      public static string GetString149()
      {
      	return StringTable.DecodedCache[149] ?? DecodeAndCache(149, 8745, 56);
      }

      public static string GetString150()
      {
      	return StringTable.DecodedCache[150] ?? DecodeAndCache(150, 8801, 42);
      }

      public static string GetString151()
      {
      	return StringTable.DecodedCache[151] ?? DecodeAndCache(151, 8843, 36);
      }

      public static string GetString152()
      {
      	return StringTable.DecodedCache[152] ?? DecodeAndCache(152, 8879, 33);
      }

      public static string GetString153()
      {
      	return StringTable.DecodedCache[153] ?? DecodeAndCache(153, 8912, 46);
      }

      public static string GetString154()
      {
      	return StringTable.DecodedCache[154] ?? DecodeAndCache(154, 8958, 25);
      }

      public static string GetString155()
      {
      	return StringTable.DecodedCache[155] ?? DecodeAndCache(155, 8983, 13);
      }

      /// <summary>
      /// Entry 156 holds 13 bytes at 8996, the same length as entry 155 just before it at 8983.
      /// </summary>
      public static string GetString156()
      {
      	return StringTable.DecodedCache[156] ?? DecodeAndCache(156, 8996, 13);
      }

      public static string GetString157()
      {
      	return StringTable.DecodedCache[157] ?? DecodeAndCache(157, 9009, 21);
      }

      public static string GetString158()
      {
      	return StringTable.DecodedCache[158] ?? DecodeAndCache(158, 9030, 10);
      }

      public static string GetString159()
      {
      	return StringTable.DecodedCache[159] ?? DecodeAndCache(159, 9040, 9);
      }

      public static string GetString160()
      {
      	return StringTable.DecodedCache[160] ?? DecodeAndCache(160, 9049, 13);
      }

      public static string GetString161()
      {
      	return StringTable.DecodedCache[161] ?? DecodeAndCache(161, 9062, 16);
      }

      public static string GetString1622()
      {
      	return StringTable.DecodedCache[162] ?? DecodeAndCache(162, 9078, 12);
      }

      public static string GetString163()
      {
      	return StringTable.DecodedCache[163] ?? DecodeAndCache(163, 9090, 11);
      }

      public static string GetString164()
      {
      	return StringTable.DecodedCache[164] ?? DecodeAndCache(164, 9101, 9);
      }

      /// <summary>
      /// Entry 165 is 7 bytes from 9110 to 9116.
      /// </summary>
      public static string GetString165()
      {
      	return StringTable.DecodedCache[165] ?? DecodeAndCache(165, 9110, 7);
      }

      public static string GetString166()
      {
      	return StringTable.DecodedCache[166] ?? DecodeAndCache(166, 9117, 9);
      }

      public static string GetString167()
      {
      	return StringTable.DecodedCache[167] ?? DecodeAndCache(167, 9126, 20);
      }

      /// <summary>
      /// Entries 168 and 169 are 4 bytes each, at 9146 and 9150, and end at 9154.
      /// </summary>
      public static string GetString168()
      {
      	return StringTable.DecodedCache[168] ?? DecodeAndCache(168, 9146, 4);
      }

      public static string GetString169()
      {
      	return StringTable.DecodedCache[169] ?? DecodeAndCache(169, 9150, 4);
      }

      public static string GetString170()
      {
      	return StringTable.DecodedCache[170] ?? DecodeAndCache(170, 9154, 14);
      }

      public static string GetString171()
      {
      	return StringTable.DecodedCache[171] ?? DecodeAndCache(171, 9168, 13);
      }

      public static string GetString172()
      {
      	return StringTable.DecodedCache[172] ?? DecodeAndCache(172, 9181, 13);
      }

      public static string GetString173()
      {
      	return StringTable.DecodedCache[173] ?? DecodeAndCache(173, 9194, 14);
      }

      public static string GetString174()
      {
      	return StringTable.DecodedCache[174] ?? DecodeAndCache(174, 9208, 13);
      }

      public static string GetString175()
      {
      	return StringTable.DecodedCache[175] ?? DecodeAndCache(175, 9221, 13);
      }

      public static string GetString176()
      {
      	return StringTable.DecodedCache[176] ?? DecodeAndCache(176, 9234, 21);
      }

      public static string GetString177()
      {
      	return StringTable.DecodedCache[177] ?? DecodeAndCache(177, 9255, 15);
      }

      public static string GetString178()
      {
      	return StringTable.DecodedCache[178] ?? DecodeAndCache(178, 9270, 59);
      }

      public static string GetString179()
      {
      	return StringTable.DecodedCache[179] ?? DecodeAndCache(179, 9329, 29);
      }

      /// <summary>
      /// Entry 180 spans 93 bytes from 9358, so entry 181 starts at 9451.
      /// </summary>
      public static string GetString180()
      {
      	return StringTable.DecodedCache[180] ?? DecodeAndCache(180, 9358, 93);
      }

      public static string GetString181()
      {
      	return StringTable.DecodedCache[181] ?? DecodeAndCache(181, 9451, 17);
      }

      public static string GetString1822()
      {
      	return StringTable.DecodedCache[182] ?? DecodeAndCache(182, 9468, 31);
      }

      public static string GetString183()
      {
      	return StringTable.DecodedCache[183] ?? DecodeAndCache(183, 9499, 10);
      }

      public static string GetString184()
      {
      	return StringTable.DecodedCache[184] ?? DecodeAndCache(184, 9509, 33);
      }

      public static string GetString185()
      {
      	return StringTable.DecodedCache[185] ?? DecodeAndCache(185, 9542, 54);
      }

      /// <summary>
      /// Entry 186 holds exactly 100 bytes, 9596 to 9695.
      /// </summary>
      public static string GetString186()
      {
      	return StringTable.DecodedCache[186] ?? DecodeAndCache(186, 9596, 100);
      }

      public static string GetString187()
      {
      	return StringTable.DecodedCache[187] ?? DecodeAndCache(187, 9696, 93);
      }

      public static string GetString188()
      {
      	return StringTable.DecodedCache[188] ?? DecodeAndCache(188, 9789, 10);
      }

      public static string GetString189()
      {
      	return StringTable.DecodedCache[189] ?? DecodeAndCache(189, 9799, 55);
      }

      public static string GetString190()
      {
      	return StringTable.DecodedCache[190] ?? DecodeAndCache(190, 9854, 31);
      }

      /// <summary>
      /// Entry 191 covers 89 bytes at 9885, so 9885 + 89 = 9974 begins entry 192.
      /// </summary>
      public static string GetString191()
      {
      	return StringTable.DecodedCache[191] ?? DecodeAndCache(191, 9885, 89);
      }

      public static string GetString192()
      {
      	return StringTable.DecodedCache[192] ?? DecodeAndCache(192, 9974, 36);
      }

      public static string GetString193()
      {
      	return StringTable.DecodedCache[193] ?? DecodeAndCache(193, 10010, 9);
      }

      public static string GetString194()
      {
      	return StringTable.DecodedCache[194] ?? DecodeAndCache(194, 10019, 9);
      }

      public static string GetString195()
      {
      	return StringTable.DecodedCache[195] ?? DecodeAndCache(195, 10028, 10);
      }

      public static string GetString196()
      {
      	return StringTable.DecodedCache[196] ?? DecodeAndCache(196, 10038, 16);
      }

      public static string GetString197()
      {
      	return StringTable.DecodedCache[197] ?? DecodeAndCache(197, 10054, 25);
      }

      public static string GetString198()
      {
      	return StringTable.DecodedCache[198] ?? DecodeAndCache(198, 10079, 30);
      }

      public static string GetString199()
      {
      	return StringTable.DecodedCache[199] ?? DecodeAndCache(199, 10109, 25);
      }

      public static string GetString200()
      {
      	return StringTable.DecodedCache[200] ?? DecodeAndCache(200, 10134, 28);
      }

      /// <summary>
      /// Entry 201 is 2 bytes at 10162. These can hold two ASCII characters or one two-byte UTF-8
      /// character, so the decoded string may have one or two characters.
      /// </summary>
      public static string GetString201()
      {
      	return StringTable.DecodedCache[201] ?? DecodeAndCache(201, 10162, 2);
      }

      public static string GetString2022()
      {
      	return StringTable.DecodedCache[202] ?? DecodeAndCache(202, 10164, 38);
      }

      public static string GetString203()
      {
      	return StringTable.DecodedCache[203] ?? DecodeAndCache(203, 10202, 20);
      }

      public static string GetString204()
      {
      	return StringTable.DecodedCache[204] ?? DecodeAndCache(204, 10222, 31);
      }

      /// <summary>
      /// Entry 205 spans 230 bytes from 10253 to 10482.
      /// </summary>
      public static string GetString205()
      {
      	return StringTable.DecodedCache[205] ?? DecodeAndCache(205, 10253, 230);
      }

      /// <summary>
      /// Entry 206 is 3 bytes at 10483, ending before 10486.
      /// </summary>
      public static string GetString206()
      {
      	return StringTable.DecodedCache[206] ?? DecodeAndCache(206, 10483, 3);
      }

      /// <summary>
      /// Entry 207 holds 90 bytes, so 10486 + 90 = 10576 starts entry 208.
      /// </summary>
      public static string GetString207()
      {
      	return StringTable.DecodedCache[207] ?? DecodeAndCache(207, 10486, 90);
      }

      public static string GetString208()
      {
      	return StringTable.DecodedCache[208] ?? DecodeAndCache(208, 10576, 21);
      }

      public static string GetString209()
      {
      	return StringTable.DecodedCache[209] ?? DecodeAndCache(209, 10597, 21);
      }

      /// <summary>
      /// Entry 210 is 2 bytes at 10618, followed at 10620 by entry 211.
      /// </summary>
      public static string GetString210()
      {
      	return StringTable.DecodedCache[210] ?? DecodeAndCache(210, 10618, 2);
      }

      public static string GetString211()
      {
      	return StringTable.DecodedCache[211] ?? DecodeAndCache(211, 10620, 8);
      }

      public static string GetString212()
      {
      	return StringTable.DecodedCache[212] ?? DecodeAndCache(212, 10628, 48);
      }

      public static string GetString213()
      {
      	return StringTable.DecodedCache[213] ?? DecodeAndCache(213, 10676, 18);
      }

      public static string GetString214()
      {
      	return StringTable.DecodedCache[214] ?? DecodeAndCache(214, 10694, 8);
      }

      public static string GetString215()
      {
      	return StringTable.DecodedCache[215] ?? DecodeAndCache(215, 10702, 6);
      }

      /// <summary>
      /// Entries 215 and 216 are 6 bytes each, at 10702 and 10708.
      /// </summary>
      public static string GetString216()
      {
      	return StringTable.DecodedCache[216] ?? DecodeAndCache(216, 10708, 6);
      }

      public static string GetString217()
      {
      	return StringTable.DecodedCache[217] ?? DecodeAndCache(217, 10714, 11);
      }

      public static string GetString218()
      {
      	return StringTable.DecodedCache[218] ?? DecodeAndCache(218, 10725, 12);
      }

      public static string GetString219()
      {
      	return StringTable.DecodedCache[219] ?? DecodeAndCache(219, 10737, 17);
      }

      public static string GetString220()
      {
      	return StringTable.DecodedCache[220] ?? DecodeAndCache(220, 10754, 12);
      }

      public static string GetString221()
      {
      	return StringTable.DecodedCache[221] ?? DecodeAndCache(221, 10766, 20);
      }

      public static string GetString222()
      {
      	return StringTable.DecodedCache[222] ?? DecodeAndCache(222, 10786, 9);
      }

      /// <summary>
      /// Entry 223 holds 4 bytes, 10795 to 10798.
      /// </summary>
      public static string GetString223()
      {
      	return StringTable.DecodedCache[223] ?? DecodeAndCache(223, 10795, 4);
      }

      public static string GetString224()
      {
      	return StringTable.DecodedCache[224] ?? DecodeAndCache(224, 10799, 13);
      }

      public static string GetString225()
      {
      	return StringTable.DecodedCache[225] ?? DecodeAndCache(225, 10812, 11);
      }

      public static string GetString226()
      {
      	return StringTable.DecodedCache[226] ?? DecodeAndCache(226, 10823, 10);
      }

      public static string GetString227()
      {
      	return StringTable.DecodedCache[227] ?? DecodeAndCache(227, 10833, 10);
      }

      public static string GetString228()
      {
      	return StringTable.DecodedCache[228] ?? DecodeAndCache(228, 10843, 15);
      }

      public static string GetString229()
      {
      	return StringTable.DecodedCache[229] ?? DecodeAndCache(229, 10858, 14);
      }

      public static string GetString230()
      {
      	return StringTable.DecodedCache[230] ?? DecodeAndCache(230, 10872, 14);
      }

      public static string GetString231()
      {
      	return StringTable.DecodedCache[231] ?? DecodeAndCache(231, 10886, 22);
      }

      public static string GetString232()
      {
      	return StringTable.DecodedCache[232] ?? DecodeAndCache(232, 10908, 17);
      }

      public static string GetString233()
      {
      	return StringTable.DecodedCache[233] ?? DecodeAndCache(233, 10925, 25);
      }

      public static string GetString234()
      {
      	return StringTable.DecodedCache[234] ?? DecodeAndCache(234, 10950, 16);
      }

      public static string GetString235()
      {
      	return StringTable.DecodedCache[235] ?? DecodeAndCache(235, 10966, 23);
      }

      /// <summary>
      /// Entry 236 takes 6 bytes at 10989 and ends before 10995.
      /// </summary>
      public static string GetString236()
      {
      	return StringTable.DecodedCache[236] ?? DecodeAndCache(236, 10989, 6);
      }

      public static string GetString237()
      {
      	return StringTable.DecodedCache[237] ?? DecodeAndCache(237, 10995, 40);
      }

      public static string GetString238()
      {
      	return StringTable.DecodedCache[238] ?? DecodeAndCache(238, 11035, 38);
      }

      /// <summary>
      /// Entry 239 is 2 bytes at 11073, so entry 240 begins at 11075.
      /// </summary>
      public static string GetString239()
      {
      	return StringTable.DecodedCache[239] ?? DecodeAndCache(239, 11073, 2);
      }

      public static string GetString240()
      {
      	return StringTable.DecodedCache[240] ?? DecodeAndCache(240, 11075, 11);
      }

      public static string GetString241()
      {
      	return StringTable.DecodedCache[241] ?? DecodeAndCache(241, 11086, 14);
      }

      public static string GetString242()
      {
      	return StringTable.DecodedCache[242] ?? DecodeAndCache(242, 11100, 16);
      }

      public static string GetString243()
      {
      	return StringTable.DecodedCache[243] ?? DecodeAndCache(243, 11116, 43);
      }

      public static string GetString244()
      {
      	return StringTable.DecodedCache[244] ?? DecodeAndCache(244, 11159, 69);
      }

      public static string GetString245()
      {
      	return StringTable.DecodedCache[245] ?? DecodeAndCache(245, 11228, 90);
      }

      /// <summary>
      /// Entry 246 spans 111 bytes from 11318 to 11428.
      /// </summary>
      public static string GetString246()
      {
      	return StringTable.DecodedCache[246] ?? DecodeAndCache(246, 11318, 111);
      }

      public static string GetString247()
      {
      	return StringTable.DecodedCache[247] ?? DecodeAndCache(247, 11429, 39);
      }

      public static string GetString248()
      {
      	return StringTable.DecodedCache[248] ?? DecodeAndCache(248, 11468, 39);
      }

      public static string GetString249()
      {
      	return StringTable.DecodedCache[249] ?? DecodeAndCache(249, 11507, 52);
      }

      /// <summary>
      /// Entry 250 holds 130 bytes at 11559, giving 11689 for entry 251.
      /// </summary>
      public static string GetString250()
      {
      	return StringTable.DecodedCache[250] ?? DecodeAndCache(250, 11559, 130);
      }

      public static string GetString251()
      {
      	return StringTable.DecodedCache[251] ?? DecodeAndCache(251, 11689, 27);
      }

      public static string GetString252()
      {
      	return StringTable.DecodedCache[252] ?? DecodeAndCache(252, 11716, 23);
      }

      public static string GetString253()
      {
      	return StringTable.DecodedCache[253] ?? DecodeAndCache(253, 11739, 38);
      }

      public static string GetString254()
      {
      	return StringTable.DecodedCache[254] ?? DecodeAndCache(254, 11777, 18);
      }

      public static string GetString255()
      {
      	return StringTable.DecodedCache[255] ?? DecodeAndCache(255, 11795, 68);
      }

      public static string GetString256()
      {
      	return StringTable.DecodedCache[256] ?? DecodeAndCache(256, 11863, 42);
      }

      /// <summary>
      /// Entry 257 covers 148 bytes from 11905, so 11905 + 148 = 12053 starts entry 258.
      /// </summary>
      public static string GetString257()
      {
      	return StringTable.DecodedCache[257] ?? DecodeAndCache(257, 11905, 148);
      }

      public static string GetString258()
      {
      	return StringTable.DecodedCache[258] ?? DecodeAndCache(258, 12053, 13);
      }

      public static string GetString259()
      {
      	return StringTable.DecodedCache[259] ?? DecodeAndCache(259, 12066, 63);
      }

      public static string GetString260()
      {
      	return StringTable.DecodedCache[260] ?? DecodeAndCache(260, 12129, 68);
      }

      public static string GetString261()
      {
      	return StringTable.DecodedCache[261] ?? DecodeAndCache(261, 12197, 52);
      }

      /// <summary>
      /// Slot 262 reads 6 bytes at 12249, ending at 12254.
      /// </summary>
      public static string GetString2622()
      {
      	return StringTable.DecodedCache[262] ?? DecodeAndCache(262, 12249, 6);
      }

      public static string GetString263()
      {
      	return StringTable.DecodedCache[263] ?? DecodeAndCache(263, 12255, 55);
      }

      public static string GetString264()
      {
      	return StringTable.DecodedCache[264] ?? DecodeAndCache(264, 12310, 43);
      }

      public static string GetString265()
      {
      	return StringTable.DecodedCache[265] ?? DecodeAndCache(265, 12353, 43);
      }

      public static string GetString266()
      {
      	return StringTable.DecodedCache[266] ?? DecodeAndCache(266, 12396, 31);
      }

      public static string GetString267()
      {
      	return StringTable.DecodedCache[267] ?? DecodeAndCache(267, 12427, 33);
      }

      public static string GetString268()
      {
      	return StringTable.DecodedCache[268] ?? DecodeAndCache(268, 12460, 14);
      }

      public static string GetString269()
      {
      	return StringTable.DecodedCache[269] ?? DecodeAndCache(269, 12474, 54);
      }

      public static string GetString270()
      {
      	return StringTable.DecodedCache[270] ?? DecodeAndCache(270, 12528, 41);
      }

      public static string GetString271()
      {
      	return StringTable.DecodedCache[271] ?? DecodeAndCache(271, 12569, 8);
      }

      public static string GetString272()
      {
      	return StringTable.DecodedCache[272] ?? DecodeAndCache(272, 12577, 11);
      }

      public static string GetString273()
      {
      	return StringTable.DecodedCache[273] ?? DecodeAndCache(273, 12588, 20);
      }

      public static string GetString274()
      {
      	return StringTable.DecodedCache[274] ?? DecodeAndCache(274, 12608, 61);
      }

      /// <summary>
      /// Entry 275 spans 86 bytes from 12669 to 12754.
      /// </summary>
      public static string GetString275()
      {
      	return StringTable.DecodedCache[275] ?? DecodeAndCache(275, 12669, 86);
      }

      public static string GetString276()
      {
      	return StringTable.DecodedCache[276] ?? DecodeAndCache(276, 12755, 26);
      }

      public static string GetString277()
      {
      	return StringTable.DecodedCache[277] ?? DecodeAndCache(277, 12781, 25);
      }

      /// <summary>
      /// Entry 278 is a single byte at 12806, so entry 279 starts at 12807.
      /// </summary>
      public static string GetString278()
      {
      	return StringTable.DecodedCache[278] ?? DecodeAndCache(278, 12806, 1);
      }

      public static string GetString279()
      {
      	return StringTable.DecodedCache[279] ?? DecodeAndCache(279, 12807, 7);
      }

      public static string GetString280()
      {
      	return StringTable.DecodedCache[280] ?? DecodeAndCache(280, 12814, 51);
      }

      public static string GetString281()
      {
      	return StringTable.DecodedCache[281] ?? DecodeAndCache(281, 12865, 51);
      }

      public static string GetString2822()
      {
      	return StringTable.DecodedCache[282] ?? DecodeAndCache(282, 12916, 10);
      }

      public static string GetString283()
      {
      	return StringTable.DecodedCache[283] ?? DecodeAndCache(283, 12926, 8);
      }

      public static string GetString284()
      {
      	return StringTable.DecodedCache[284] ?? DecodeAndCache(284, 12934, 15);
      }

      public static string GetString285()
      {
      	return StringTable.DecodedCache[285] ?? DecodeAndCache(285, 12949, 37);
      }

      /// <summary>
      /// Entry 286 holds 109 bytes at 12986, ending before 13095.
      /// </summary>
      public static string GetString286()
      {
      	return StringTable.DecodedCache[286] ?? DecodeAndCache(286, 12986, 109);
      }

      public static string GetString287()
      {
      	return StringTable.DecodedCache[287] ?? DecodeAndCache(287, 13095, 80);
      }

      public static string GetString288()
      {
      	return StringTable.DecodedCache[288] ?? DecodeAndCache(288, 13175, 63);
      }

      public static string GetString289()
      {
      	return StringTable.DecodedCache[289] ?? DecodeAndCache(289, 13238, 62);
      }

      public static string GetString290()
      {
      	return StringTable.DecodedCache[290] ?? DecodeAndCache(290, 13300, 14);
      }

      public static string GetString291()
      {
      	return StringTable.DecodedCache[291] ?? DecodeAndCache(291, 13314, 20);
      }

      public static string GetString292()
      {
      	return StringTable.DecodedCache[292] ?? DecodeAndCache(292, 13334, 6);
      }

      public static string GetString293()
      {
      	return StringTable.DecodedCache[293] ?? DecodeAndCache(293, 13340, 17);
      }

      /// <summary>
      /// Entry 294 is 3 bytes at 13357, followed by entry 295 at 13360.
      /// </summary>
      public static string GetString294()
      {
      	return StringTable.DecodedCache[294] ?? DecodeAndCache(294, 13357, 3);
      }

      public static string GetString295()
      {
      	return StringTable.DecodedCache[295] ?? DecodeAndCache(295, 13360, 25);
      }

      public static string GetString296()
      {
      	return StringTable.DecodedCache[296] ?? DecodeAndCache(296, 13385, 22);
      }

      public static string GetString297()
      {
      	return StringTable.DecodedCache[297] ?? DecodeAndCache(297, 13407, 19);
      }

      public static string GetString298()
      {
      	return StringTable.DecodedCache[298] ?? DecodeAndCache(298, 13426, 9);
      }

      public static string GetString299()
      {
      	return StringTable.DecodedCache[299] ?? DecodeAndCache(299, 13435, 42);
      }

      public static string GetString300()
      {
      	return StringTable.DecodedCache[300] ?? DecodeAndCache(300, 13477, 80);
      }

      public static string GetString301()
      {
      	return StringTable.DecodedCache[301] ?? DecodeAndCache(301, 13557, 29);
      }

      /// <summary>
      /// Slot 302 decodes 80 bytes at 13586, the same length as entry 300 at 13477.
      /// </summary>
      public static string GetString3022()
      {
      	return StringTable.DecodedCache[302] ?? DecodeAndCache(302, 13586, 80);
      }

      public static string GetString303()
      {
      	return StringTable.DecodedCache[303] ?? DecodeAndCache(303, 13666, 72);
      }

      /// <summary>
      /// Entry 304 spans 171 bytes from 13738, so 13738 + 171 = 13909 begins entry 305.
      /// </summary>
      public static string GetString304()
      {
      	return StringTable.DecodedCache[304] ?? DecodeAndCache(304, 13738, 171);
      }

      public static string GetString305()
      {
      	return StringTable.DecodedCache[305] ?? DecodeAndCache(305, 13909, 74);
      }

      /// <summary>
      /// Entry 306 holds 110 bytes, 13983 to 14092.
      /// </summary>
      public static string GetString306()
      {
      	return StringTable.DecodedCache[306] ?? DecodeAndCache(306, 13983, 110);
      }

      public static string GetString307()
      {
      	return StringTable.DecodedCache[307] ?? DecodeAndCache(307, 14093, 76);
      }

      public static string GetString308()
      {
      	return StringTable.DecodedCache[308] ?? DecodeAndCache(308, 14169, 12);
      }

      public static string GetString309()
      {
      	return StringTable.DecodedCache[309] ?? DecodeAndCache(309, 14181, 39);
      }

      public static string GetString310()
      {
      	return StringTable.DecodedCache[310] ?? DecodeAndCache(310, 14220, 49);
      }

      /// <summary>
      /// Entries 311, 312 and 313 are 120, 117 and 115 bytes long, running back to back from 14269
      /// to 14620.
      /// </summary>
      public static string GetString311()
      {
      	return StringTable.DecodedCache[311] ?? DecodeAndCache(311, 14269, 120);
      }

      public static string GetString312()
      {
      	return StringTable.DecodedCache[312] ?? DecodeAndCache(312, 14389, 117);
      }

      public static string GetString313()
      {
      	return StringTable.DecodedCache[313] ?? DecodeAndCache(313, 14506, 115);
      }

      public static string GetString314()
      {
      	return StringTable.DecodedCache[314] ?? DecodeAndCache(314, 14621, 27);
      }

      public static string GetString315()
      {
      	return StringTable.DecodedCache[315] ?? DecodeAndCache(315, 14648, 70);
      }

      public static string GetString316()
      {
      	return StringTable.DecodedCache[316] ?? DecodeAndCache(316, 14718, 25);
      }

      public static string GetString317()
      {
      	return StringTable.DecodedCache[317] ?? DecodeAndCache(317, 14743, 66);
      }

      /// <summary>
      /// Entry 318 covers 135 bytes at 14809, ending before 14944.
      /// </summary>
      public static string GetString318()
      {
      	return StringTable.DecodedCache[318] ?? DecodeAndCache(318, 14809, 135);
      }

      public static string GetString319()
      {
      	return StringTable.DecodedCache[319] ?? DecodeAndCache(319, 14944, 20);
      }

      public static string GetString320()
      {
      	return StringTable.DecodedCache[320] ?? DecodeAndCache(320, 14964, 8);
      }

      public static string GetString321()
      {
      	return StringTable.DecodedCache[321] ?? DecodeAndCache(321, 14972, 108);
      }

      public static string GetString322()
      {
      	return StringTable.DecodedCache[322] ?? DecodeAndCache(322, 15080, 66);
      }

      public static string GetString323()
      {
      	return StringTable.DecodedCache[323] ?? DecodeAndCache(323, 15146, 21);
      }

      public static string GetString324()
      {
      	return StringTable.DecodedCache[324] ?? DecodeAndCache(324, 15167, 35);
      }

      /// <summary>
      /// Entry 325 spans 168 bytes from 15202, so entry 326 starts at 15370.
      /// </summary>
      public static string GetString325()
      {
      	return StringTable.DecodedCache[325] ?? DecodeAndCache(325, 15202, 168);
      }

      public static string GetString326()
      {
      	return StringTable.DecodedCache[326] ?? DecodeAndCache(326, 15370, 25);
      }

      public static string GetString327()
      {
      	return StringTable.DecodedCache[327] ?? DecodeAndCache(327, 15395, 71);
      }

      public static string GetString328()
      {
      	return StringTable.DecodedCache[328] ?? DecodeAndCache(328, 15466, 26);
      }

      public static string GetString329()
      {
      	return StringTable.DecodedCache[329] ?? DecodeAndCache(329, 15492, 45);
      }

      public static string GetString330()
      {
      	return StringTable.DecodedCache[330] ?? DecodeAndCache(330, 15537, 45);
      }

      public static string GetString331()
      {
      	return StringTable.DecodedCache[331] ?? DecodeAndCache(331, 15582, 20);
      }

      public static string GetString332()
      {
      	return StringTable.DecodedCache[332] ?? DecodeAndCache(332, 15602, 19);
      }

      public static string GetString333()
      {
      	return StringTable.DecodedCache[333] ?? DecodeAndCache(333, 15621, 13);
      }

      public static string GetString334()
      {
      	return StringTable.DecodedCache[334] ?? DecodeAndCache(334, 15634, 11);
      }

      public static string GetString335()
      {
      	return StringTable.DecodedCache[335] ?? DecodeAndCache(335, 15645, 20);
      }

      public static string GetString336()
      {
      	return StringTable.DecodedCache[336] ?? DecodeAndCache(336, 15665, 18);
      }

      public static string GetString337()
      {
      	return StringTable.DecodedCache[337] ?? DecodeAndCache(337, 15683, 21);
      }

      public static string GetString338()
      {
      	return StringTable.DecodedCache[338] ?? DecodeAndCache(338, 15704, 14);
      }

      public static string GetString339()
      {
      	return StringTable.DecodedCache[339] ?? DecodeAndCache(339, 15718, 6);
      }

      public static string GetString340()
      {
      	return StringTable.DecodedCache[340] ?? DecodeAndCache(340, 15724, 32);
      }

      /// <summary>
      /// Entry 341 is 3 bytes at 15756, ending before 15759.
      /// </summary>
      public static string GetString341()
      {
      	return StringTable.DecodedCache[341] ?? DecodeAndCache(341, 15756, 3);
      }

      public static string GetString342()
      {
      	return StringTable.DecodedCache[342] ?? DecodeAndCache(342, 15759, 32);
      }

      public static string GetString343()
      {
      	return StringTable.DecodedCache[343] ?? DecodeAndCache(343, 15791, 101);
      }

      public static string GetString344()
      {
      	return StringTable.DecodedCache[344] ?? DecodeAndCache(344, 15892, 64);
      }

      /// <summary>
      /// Entry 345 holds 4 bytes, 15956 to 15959.
      /// </summary>
      public static string GetString345()
      {
      	return StringTable.DecodedCache[345] ?? DecodeAndCache(345, 15956, 4);
      }

      public static string GetString346()
      {
      	return StringTable.DecodedCache[346] ?? DecodeAndCache(346, 15960, 27);
      }

      public static string GetString347()
      {
      	return StringTable.DecodedCache[347] ?? DecodeAndCache(347, 15987, 14);
      }

      public static string GetString348()
      {
      	return StringTable.DecodedCache[348] ?? DecodeAndCache(348, 16001, 19);
      }

      public static string GetString349()
      {
      	return StringTable.DecodedCache[349] ?? DecodeAndCache(349, 16020, 66);
      }

      public static string GetString350()
      {
      	return StringTable.DecodedCache[350] ?? DecodeAndCache(350, 16086, 87);
      }

      public static string GetString351()
      {
      	return StringTable.DecodedCache[351] ?? DecodeAndCache(351, 16173, 55);
      }

      public static string GetString352()
      {
      	return StringTable.DecodedCache[352] ?? DecodeAndCache(352, 16228, 48);
      }

      public static string GetString353()
      {
      	return StringTable.DecodedCache[353] ?? DecodeAndCache(353, 16276, 22);
      }

      public static string GetString354()
      {
      	return StringTable.DecodedCache[354] ?? DecodeAndCache(354, 16298, 14);
      }

      public static string GetString355()
      {
      	return StringTable.DecodedCache[355] ?? DecodeAndCache(355, 16312, 25);
      }

      /// <summary>
      /// Entry 356 spans 143 bytes from 16337, giving 16480 for entry 357.
      /// </summary>
      public static string GetString356()
      {
      	return StringTable.DecodedCache[356] ?? DecodeAndCache(356, 16337, 143);
      }

      public static string GetString357()
      {
      	return StringTable.DecodedCache[357] ?? DecodeAndCache(357, 16480, 44);
      }

      /// <summary>
      /// Entry 358 holds 163 bytes at 16524 and ends at 16686.
      /// </summary>
      public static string GetString358()
      {
      	return StringTable.DecodedCache[358] ?? DecodeAndCache(358, 16524, 163);
      }

      public static string GetString359()
      {
      	return StringTable.DecodedCache[359] ?? DecodeAndCache(359, 16687, 32);
      }

      /// <summary>
      /// Entry 360 covers 125 bytes from 16719, so 16719 + 125 = 16844 starts entry 361.
      /// </summary>
      public static string GetString360()
      {
      	return StringTable.DecodedCache[360] ?? DecodeAndCache(360, 16719, 125);
      }

      public static string GetString361()
      {
      	return StringTable.DecodedCache[361] ?? DecodeAndCache(361, 16844, 17);
      }

      public static string GetString362()
      {
      	return StringTable.DecodedCache[362] ?? DecodeAndCache(362, 16861, 93);
      }

      public static string GetString363()
      {
      	return StringTable.DecodedCache[363] ?? DecodeAndCache(363, 16954, 33);
      }

      /// <summary>
      /// Slot 364 decodes 59 bytes at 16987, ending before 17046.
      /// </summary>
      public static string GetString3642()
      {
      	return StringTable.DecodedCache[364] ?? DecodeAndCache(364, 16987, 59);
      }

      public static string GetString365()
      {
      	return StringTable.DecodedCache[365] ?? DecodeAndCache(365, 17046, 89);
      }

      public static string GetString366()
      {
      	return StringTable.DecodedCache[366] ?? DecodeAndCache(366, 17135, 92);
      }

      /// <summary>
      /// Entry 367 spans 96 bytes from 17227 to 17322.
      /// </summary>
      public static string GetString367()
      {
      	return StringTable.DecodedCache[367] ?? DecodeAndCache(367, 17227, 96);
      }

      public static string GetString368()
      {
      	return StringTable.DecodedCache[368] ?? DecodeAndCache(368, 17323, 17);
      }

      public static string GetString369()
      {
      	return StringTable.DecodedCache[369] ?? DecodeAndCache(369, 17340, 50);
      }

      public static string GetString370()
      {
      	return StringTable.DecodedCache[370] ?? DecodeAndCache(370, 17390, 13);
      }

      public static string GetString371()
      {
      	return StringTable.DecodedCache[371] ?? DecodeAndCache(371, 17403, 21);
      }

      /// <summary>
      /// Entry 372 holds 70 bytes at 17424, so the final entry starts at 17494.
      /// </summary>
      public static string GetString372()
      {
      	return StringTable.DecodedCache[372] ?? DecodeAndCache(372, 17424, 70);
      }

      /// <summary>
      /// Entry 373 is the last one: 13 bytes from 17494 to 17506. The sum 17494 + 13 = 17507 is
      /// therefore the smallest length Utf8Data can have for every getter to work, and 374 the
      /// smallest length of DecodedCache.
      /// </summary>
      public static string GetString373()
      {
      	// Like every other getter, this one returns the cached string after the first successful
      	// call. A failed decode leaves slot 373 null, so the next call tries again.
      	return StringTable.DecodedCache[373] ?? DecodeAndCache(373, 17494, 13);
      }
   }
}
