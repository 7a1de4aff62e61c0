/*
 * Declares a block of parameterless static string accessors, all built the same way: read one
 * DecodedCache slot and, only if it is null, pass the slot index, a start offset and a length to
 * DecodeAndCache. There are 73 accessors, on slots 2179 through 2251 in declaration order. Each
 * start offset equals the previous start plus the previous length, so together the spans run from
 * 104113 to 107315 with no gap or overlap.
 */
namespace App.Localization
{
	internal partial class StringTable
	{
		/// <summary>
		/// Slot 2179 opens this block. Its span is 7 long from 104113, so it ends at 104120, which
		/// is where the next accessor's span begins.
		/// </summary>
		public static string GetString1100()
		{
			// The ?? operator returns the slot whenever it is not null. DecodeAndCache runs only
			// for a null slot, and the caller then gets that call's return value rather than a
			// second read of the slot.
			return StringTable.DecodedCache[2179] ?? StringTable.DecodeAndCache(2179, 104113, 7);
		}

		public static string GetString2100()
		{
			return StringTable.DecodedCache[2180] ?? StringTable.DecodeAndCache(2180, 104120, 8);
		}

		public static string GetString375()
		{
			return StringTable.DecodedCache[2181] ?? StringTable.DecodeAndCache(2181, 104128, 13);
		}

		public static string GetString410()
		{
			return StringTable.DecodedCache[2182] ?? StringTable.DecodeAndCache(2182, 104141, 11);
		}

		public static string GetString510()
		{
			return StringTable.DecodedCache[2183] ?? StringTable.DecodeAndCache(2183, 104152, 16);
		}

		public static string GetString62()
		{
			return StringTable.DecodedCache[2184] ?? StringTable.DecodeAndCache(2184, 104168, 9);
		}

		/// <summary>
		/// A non-null slot 2185 is returned without any use of its 69-long span at 104177. That
		/// span is passed on only when the slot is still null.
		/// </summary>
		public static string GetString7()
		{
			return StringTable.DecodedCache[2185] ?? StringTable.DecodeAndCache(2185, 104177, 69);
		}

		/// <summary>
		/// The pair passed here is (104246, 161). The next accessor's start, 104407, is exactly
		/// 104246 + 161, so changing this length would misalign every later span unless their
		/// starts move too.
		/// </summary>
		public static string GetString82()
		{
			return StringTable.DecodedCache[2186] ?? StringTable.DecodeAndCache(2186, 104246, 161);
		}

		public static string GetString9()
		{
			return StringTable.DecodedCache[2187] ?? StringTable.DecodeAndCache(2187, 104407, 61);
		}

		public static string GetString102()
		{
			return StringTable.DecodedCache[2188] ?? StringTable.DecodeAndCache(2188, 104468, 81);
		}

		public static string GetString11()
		{
			return StringTable.DecodedCache[2189] ?? StringTable.DecodeAndCache(2189, 104549, 119);
		}

		public static string GetString1210()
		{
			return StringTable.DecodedCache[2190] ?? StringTable.DecodeAndCache(2190, 104668, 36);
		}

		public static string GetString13()
		{
			return StringTable.DecodedCache[2191] ?? StringTable.DecodeAndCache(2191, 104704, 39);
		}

		/// <summary>
		/// The span is 154 long from 104743 and ends at 104897, the start used by the following
		/// accessor.
		/// </summary>
		public static string GetString1410()
		{
			return StringTable.DecodedCache[2192] ?? StringTable.DecodeAndCache(2192, 104743, 154);
		}

		public static string GetString15()
		{
			return StringTable.DecodedCache[2193] ?? StringTable.DecodeAndCache(2193, 104897, 57);
		}

		public static string GetString162()
		{
			return StringTable.DecodedCache[2194] ?? StringTable.DecodeAndCache(2194, 104954, 65);
		}

		public static string GetString17()
		{
			return StringTable.DecodedCache[2195] ?? StringTable.DecodeAndCache(2195, 105019, 36);
		}

		public static string GetString182()
		{
			return StringTable.DecodedCache[2196] ?? StringTable.DecodeAndCache(2196, 105055, 22);
		}

		public static string GetString19()
		{
			return StringTable.DecodedCache[2197] ?? StringTable.DecodeAndCache(2197, 105077, 35);
		}

		public static string GetString202()
		{
			return StringTable.DecodedCache[2198] ?? StringTable.DecodeAndCache(2198, 105112, 62);
		}

		/// <summary>
		/// Slot 2199 takes 83 from 105174, and 105174 + 83 = 105257 is the next start. Slot index
		/// and start offset both step forward together down the file.
		/// </summary>
		public static string GetString21()
		{
			return StringTable.DecodedCache[2199] ?? StringTable.DecodeAndCache(2199, 105174, 83);
		}

		public static string GetString2210()
		{
			return StringTable.DecodedCache[2200] ?? StringTable.DecodeAndCache(2200, 105257, 35);
		}

		public static string GetString23()
		{
			return StringTable.DecodedCache[2201] ?? StringTable.DecodeAndCache(2201, 105292, 85);
		}

		public static string GetString2410()
		{
			return StringTable.DecodedCache[2202] ?? StringTable.DecodeAndCache(2202, 105377, 29);
		}

		public static string GetString25()
		{
			return StringTable.DecodedCache[2203] ?? StringTable.DecodeAndCache(2203, 105406, 44);
		}

		public static string GetString262()
		{
			return StringTable.DecodedCache[2204] ?? StringTable.DecodeAndCache(2204, 105450, 13);
		}

		public static string GetString27()
		{
			return StringTable.DecodedCache[2205] ?? StringTable.DecodeAndCache(2205, 105463, 13);
		}

		public static string GetString282()
		{
			return StringTable.DecodedCache[2206] ?? StringTable.DecodeAndCache(2206, 105476, 11);
		}

		public static string GetString29()
		{
			return StringTable.DecodedCache[2207] ?? StringTable.DecodeAndCache(2207, 105487, 53);
		}

		public static string GetString302()
		{
			return StringTable.DecodedCache[2208] ?? StringTable.DecodeAndCache(2208, 105540, 26);
		}

		/// <summary>
		/// The span is 50 long from 105566 and ends at 105616, where slot 2210 begins.
		/// </summary>
		public static string GetString31()
		{
			return StringTable.DecodedCache[2209] ?? StringTable.DecodeAndCache(2209, 105566, 50);
		}

		public static string GetString3210()
		{
			return StringTable.DecodedCache[2210] ?? StringTable.DecodeAndCache(2210, 105616, 16);
		}

		public static string GetString33()
		{
			return StringTable.DecodedCache[2211] ?? StringTable.DecodeAndCache(2211, 105632, 20);
		}

		public static string GetString3410()
		{
			return StringTable.DecodedCache[2212] ?? StringTable.DecodeAndCache(2212, 105652, 11);
		}

		public static string GetString35()
		{
			return StringTable.DecodedCache[2213] ?? StringTable.DecodeAndCache(2213, 105663, 19);
		}

		public static string GetString364()
		{
			return StringTable.DecodedCache[2214] ?? StringTable.DecodeAndCache(2214, 105682, 51);
		}

		public static string GetString37()
		{
			return StringTable.DecodedCache[2215] ?? StringTable.DecodeAndCache(2215, 105733, 41);
		}

		public static string GetString382()
		{
			return StringTable.DecodedCache[2216] ?? StringTable.DecodeAndCache(2216, 105774, 71);
		}

		public static string GetString39()
		{
			return StringTable.DecodedCache[2217] ?? StringTable.DecodeAndCache(2217, 105845, 25);
		}

		/// <summary>
		/// A short span of 4 from 105870 still keeps the chain: the next accessor starts at 105874.
		/// </summary>
		public static string GetString402()
		{
			return StringTable.DecodedCache[2218] ?? StringTable.DecodeAndCache(2218, 105870, 4);
		}

		public static string GetString41()
		{
			return StringTable.DecodedCache[2219] ?? StringTable.DecodeAndCache(2219, 105874, 92);
		}

		public static string GetString422()
		{
			return StringTable.DecodedCache[2220] ?? StringTable.DecodeAndCache(2220, 105966, 72);
		}

		public static string GetString43()
		{
			return StringTable.DecodedCache[2221] ?? StringTable.DecodeAndCache(2221, 106038, 96);
		}

		public static string GetString44()
		{
			return StringTable.DecodedCache[2222] ?? StringTable.DecodeAndCache(2222, 106134, 93);
		}

		/// <summary>
		/// The span is 238 long, from 106227 to 106465. Length alone sets how far the next start
		/// moves, however long the span is.
		/// </summary>
		public static string GetString45()
		{
			return StringTable.DecodedCache[2223] ?? StringTable.DecodeAndCache(2223, 106227, 238);
		}

		public static string GetString46()
		{
			return StringTable.DecodedCache[2224] ?? StringTable.DecodeAndCache(2224, 106465, 122);
		}

		/// <summary>
		/// 272 is the largest length in this block, covering 106587 up to 106859.
		/// </summary>
		public static string GetString47()
		{
			return StringTable.DecodedCache[2225] ?? StringTable.DecodeAndCache(2225, 106587, 272);
		}

		/// <summary>
		/// 2 is the smallest length here. It occupies 106859 and 106860, and the next start is
		/// 106861.
		/// </summary>
		public static string GetString48()
		{
			return StringTable.DecodedCache[2226] ?? StringTable.DecodeAndCache(2226, 106859, 2);
		}

		public static string GetString49()
		{
			return StringTable.DecodedCache[2227] ?? StringTable.DecodeAndCache(2227, 106861, 39);
		}

		public static string GetString50()
		{
			return StringTable.DecodedCache[2228] ?? StringTable.DecodeAndCache(2228, 106900, 41);
		}

		public static string GetString51()
		{
			return StringTable.DecodedCache[2229] ?? StringTable.DecodeAndCache(2229, 106941, 42);
		}

		public static string GetString52()
		{
			return StringTable.DecodedCache[2230] ?? StringTable.DecodeAndCache(2230, 106983, 18);
		}

		public static string GetString53()
		{
			return StringTable.DecodedCache[2231] ?? StringTable.DecodeAndCache(2231, 107001, 53);
		}

		public static string GetString54()
		{
			return StringTable.DecodedCache[2232] ?? StringTable.DecodeAndCache(2232, 107054, 35);
		}

		public static string GetString55()
		{
			return StringTable.DecodedCache[2233] ?? StringTable.DecodeAndCache(2233, 107089, 5);
		}

		public static string GetString56()
		{
			return StringTable.DecodedCache[2234] ?? StringTable.DecodeAndCache(2234, 107094, 10);
		}

		public static string GetString57()
		{
			return StringTable.DecodedCache[2235] ?? StringTable.DecodeAndCache(2235, 107104, 15);
		}

		public static string GetString582()
		{
			return StringTable.DecodedCache[2236] ?? StringTable.DecodeAndCache(2236, 107119, 40);
		}

		/// <summary>
		/// Slot 2237 takes 10 from 107159, so slot 2238 starts at 107169.
		/// </summary>
		public static string GetString592()
		{
			return StringTable.DecodedCache[2237] ?? StringTable.DecodeAndCache(2237, 107159, 10);
		}

		public static string GetString602()
		{
			return StringTable.DecodedCache[2238] ?? StringTable.DecodeAndCache(2238, 107169, 17);
		}

		public static string GetString612()
		{
			return StringTable.DecodedCache[2239] ?? StringTable.DecodeAndCache(2239, 107186, 14);
		}

		public static string GetString623()
		{
			return StringTable.DecodedCache[2240] ?? StringTable.DecodeAndCache(2240, 107200, 9);
		}

		public static string GetString632()
		{
			return StringTable.DecodedCache[2241] ?? StringTable.DecodeAndCache(2241, 107209, 10);
		}

		public static string GetString642()
		{
			return StringTable.DecodedCache[2242] ?? StringTable.DecodeAndCache(2242, 107219, 9);
		}

		public static string GetString652()
		{
			return StringTable.DecodedCache[2243] ?? StringTable.DecodeAndCache(2243, 107228, 9);
		}

		/// <summary>
		/// Several neighbouring spans share length 9. Here it is 107237 to 107246, and the next
		/// accessor starts at 107246.
		/// </summary>
		public static string GetString662()
		{
			return StringTable.DecodedCache[2244] ?? StringTable.DecodeAndCache(2244, 107237, 9);
		}

		public static string GetString672()
		{
			return StringTable.DecodedCache[2245] ?? StringTable.DecodeAndCache(2245, 107246, 14);
		}

		public static string GetString682()
		{
			return StringTable.DecodedCache[2246] ?? StringTable.DecodeAndCache(2246, 107260, 9);
		}

		public static string GetString692()
		{
			return StringTable.DecodedCache[2247] ?? StringTable.DecodeAndCache(2247, 107269, 8);
		}

		public static string GetString702()
		{
			return StringTable.DecodedCache[2248] ?? StringTable.DecodeAndCache(2248, 107277, 13);
		}

		public static string GetString712()
		{
			return StringTable.DecodedCache[2249] ?? StringTable.DecodeAndCache(2249, 107290, 8);
		}

		public static string GetString722()
		{
			return StringTable.DecodedCache[2250] ?? StringTable.DecodeAndCache(2250, 107298, 9);
		}

		/// <summary>
		/// This is the last accessor in the block: slot 2251, 8 long from 107307. The block's spans
		/// therefore end at 107315.
		/// </summary>
		public static string GetString732()
		{
			return StringTable.DecodedCache[2251] ?? StringTable.DecodeAndCache(2251, 107307, 8);
		}
	}
}
