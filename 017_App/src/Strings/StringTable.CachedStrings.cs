/*
 * Each static accessor returns the string for one index from 748 to 955, taken from the slot at
 * that index in Cache when the slot is non-null. When the slot is null, the accessor calls
 * DecodeString with the same index, a start offset and a length. The offset and length pairs tile
 * one unbroken range from 31338 to 42651: each offset equals the previous offset plus the previous
 * length, with no gaps or overlaps. The accessors keep no state of their own and do not depend on
 * each other, so they can be called in any order once Cache and DecodeString are usable.
 */
namespace Strings
{
	internal partial class StringTable
	{
		/// <summary>
		/// This is the lowest index in this table. Its span starts at 31338 and covers 57
		/// positions, so it ends at 31395, which is exactly where index 749 begins. Every accessor
		/// below is chained the same way. Changing one length therefore means shifting every later
		/// offset by the same difference, or neighbouring spans will overlap or leave a gap.
		/// </summary>
		public static string GetCachedString748()
		{
			// The ?? operator falls through only on null. An empty string already held in
			// Cache[748] is returned as it is, and DecodeString is not called. The first argument
			// repeats the slot number 748, and every accessor here passes its own number in both
			// places.
			return Cache[748] ?? DecodeString(748, 31338, 57);
		}

		public static string GetCachedString749()
		{
			// The offset here comes from the previous entry: 31338 + 57 = 31395. The next one
			// follows the same way: 31395 + 36 = 31431, which is the offset used by index 750.
			return Cache[749] ?? DecodeString(749, 31395, 36);
		}

		public static string GetCachedString750()
		{
			return Cache[750] ?? DecodeString(750, 31431, 64);
		}

		public static string GetCachedString751()
		{
			return Cache[751] ?? DecodeString(751, 31495, 81);
		}

		public static string GetCachedString752()
		{
			// The spans vary widely in size. This one covers 282 positions, from 31576 up to
			// 31858, and 31858 is the start of index 753.
			return Cache[752] ?? DecodeString(752, 31576, 282);
		}

		public static string GetCachedString753()
		{
			// At 310 positions this is the longest span in this table. It runs from 31858 to
			// 32168, where index 754 starts.
			return Cache[753] ?? DecodeString(753, 31858, 310);
		}

		public static string GetCachedString754()
		{
			return Cache[754] ?? DecodeString(754, 32168, 19);
		}

		public static string GetCachedString755()
		{
			// With 289 positions, this span runs from 32187 to 32476, and index 756 picks up at
			// 32476.
			return Cache[755] ?? DecodeString(755, 32187, 289);
		}

		public static string GetCachedString756()
		{
			return Cache[756] ?? DecodeString(756, 32476, 38);
		}

		public static string GetCachedString757()
		{
			return Cache[757] ?? DecodeString(757, 32514, 29);
		}

		public static string GetCachedString758()
		{
			return Cache[758] ?? DecodeString(758, 32543, 37);
		}

		public static string GetCachedString759()
		{
			return Cache[759] ?? DecodeString(759, 32580, 38);
		}

		public static string GetCachedString760()
		{
			// Index 760 covers 7 positions and index 761 covers 8, from 32618 to 32625 and then to
			// 32633. Short spans go through exactly the same lookup-then-decode path as long ones.
			return Cache[760] ?? DecodeString(760, 32618, 7);
		}

		public static string GetCachedString761()
		{
			return Cache[761] ?? DecodeString(761, 32625, 8);
		}

		public static string GetCachedString762()
		{
			return Cache[762] ?? DecodeString(762, 32633, 28);
		}

		public static string GetCachedString763()
		{
			return Cache[763] ?? DecodeString(763, 32661, 18);
		}

		public static string GetCachedString764()
		{
			return Cache[764] ?? DecodeString(764, 32679, 23);
		}

		public static string GetCachedString765()
		{
			return Cache[765] ?? DecodeString(765, 32702, 23);
		}

		public static string GetCachedString766()
		{
			return Cache[766] ?? DecodeString(766, 32725, 16);
		}

		public static string GetCachedString767()
		{
			return Cache[767] ?? DecodeString(767, 32741, 18);
		}

		public static string GetCachedString768()
		{
			return Cache[768] ?? DecodeString(768, 32759, 14);
		}

		public static string GetCachedString769()
		{
			return Cache[769] ?? DecodeString(769, 32773, 25);
		}

		public static string GetCachedString770()
		{
			return Cache[770] ?? DecodeString(770, 32798, 20);
		}

		public static string GetCachedString771()
		{
			// Indexes 771 and 772 both cover 135 positions. They are laid back to back at 32818
			// and 32953, and the second ends at 33088.
			return Cache[771] ?? DecodeString(771, 32818, 135);
		}

		public static string GetCachedString772()
		{
			return Cache[772] ?? DecodeString(772, 32953, 135);
		}

		public static string GetCachedString773()
		{
			return Cache[773] ?? DecodeString(773, 33088, 124);
		}

		public static string GetCachedString774()
		{
			return Cache[774] ?? DecodeString(774, 33212, 24);
		}

		public static string GetCachedString775()
		{
			return Cache[775] ?? DecodeString(775, 33236, 20);
		}

		public static string GetCachedString776()
		{
			// This span covers only 3 positions, from 33256 to 33259. Index 777 starts right after
			// it.
			return Cache[776] ?? DecodeString(776, 33256, 3);
		}

		public static string GetCachedString777()
		{
			return Cache[777] ?? DecodeString(777, 33259, 16);
		}

		public static string GetCachedString778()
		{
			return Cache[778] ?? DecodeString(778, 33275, 16);
		}

		public static string GetCachedString779()
		{
			return Cache[779] ?? DecodeString(779, 33291, 17);
		}

		public static string GetCachedString780()
		{
			return Cache[780] ?? DecodeString(780, 33308, 43);
		}

		public static string GetCachedString781()
		{
			return Cache[781] ?? DecodeString(781, 33351, 38);
		}

		public static string GetCachedString782()
		{
			return Cache[782] ?? DecodeString(782, 33389, 33);
		}

		public static string GetCachedString783()
		{
			return Cache[783] ?? DecodeString(783, 33422, 27);
		}

		public static string GetCachedString784()
		{
			return Cache[784] ?? DecodeString(784, 33449, 80);
		}

		public static string GetCachedString785()
		{
			return Cache[785] ?? DecodeString(785, 33529, 67);
		}

		public static string GetCachedString786()
		{
			// The span covers 161 positions, from 33596 to 33757. Index 787 then covers 110
			// positions, up to 33867.
			return Cache[786] ?? DecodeString(786, 33596, 161);
		}

		public static string GetCachedString787()
		{
			return Cache[787] ?? DecodeString(787, 33757, 110);
		}

		public static string GetCachedString788()
		{
			return Cache[788] ?? DecodeString(788, 33867, 51);
		}

		public static string GetCachedString789()
		{
			return Cache[789] ?? DecodeString(789, 33918, 43);
		}

		public static string GetCachedString790()
		{
			return Cache[790] ?? DecodeString(790, 33961, 181);
		}

		/// <summary>
		/// The null check and the decode are separate steps, not one atomic step. Two threads that
		/// both find Cache[790] null can each call DecodeString for the same span. Whatever each
		/// call returns is what that caller gets.
		/// </summary>
		public static string GetCachedString791()
		{
			return Cache[791] ?? DecodeString(791, 34142, 182);
		}

		public static string GetCachedString792()
		{
			return Cache[792] ?? DecodeString(792, 34324, 156);
		}

		public static string GetCachedString793()
		{
			return Cache[793] ?? DecodeString(793, 34480, 108);
		}

		public static string GetCachedString794()
		{
			return Cache[794] ?? DecodeString(794, 34588, 69);
		}

		public static string GetCachedString795()
		{
			return Cache[795] ?? DecodeString(795, 34657, 36);
		}

		public static string GetCachedString796()
		{
			// A 293-position span, from 34693 to 34986. Index 797 starts at 34986.
			return Cache[796] ?? DecodeString(796, 34693, 293);
		}

		public static string GetCachedString797()
		{
			return Cache[797] ?? DecodeString(797, 34986, 71);
		}

		public static string GetCachedString798()
		{
			return Cache[798] ?? DecodeString(798, 35057, 146);
		}

		public static string GetCachedString799()
		{
			// The span runs from 35203 for 253 positions and ends at 35456, which is the offset
			// passed by index 800.
			return Cache[799] ?? DecodeString(799, 35203, 253);
		}

		public static string GetCachedString800()
		{
			return Cache[800] ?? DecodeString(800, 35456, 126);
		}

		public static string GetCachedString801()
		{
			return Cache[801] ?? DecodeString(801, 35582, 23);
		}

		public static string GetCachedString802()
		{
			return Cache[802] ?? DecodeString(802, 35605, 64);
		}

		public static string GetCachedString803()
		{
			return Cache[803] ?? DecodeString(803, 35669, 27);
		}

		public static string GetCachedString804()
		{
			return Cache[804] ?? DecodeString(804, 35696, 26);
		}

		public static string GetCachedString805()
		{
			return Cache[805] ?? DecodeString(805, 35722, 44);
		}

		public static string GetCachedString806()
		{
			return Cache[806] ?? DecodeString(806, 35766, 40);
		}

		public static string GetCachedString807()
		{
			return Cache[807] ?? DecodeString(807, 35806, 83);
		}

		public static string GetCachedString808()
		{
			return Cache[808] ?? DecodeString(808, 35889, 50);
		}

		public static string GetCachedString809()
		{
			// Indexes 809 and 810 again cover 7 and 8 positions, like 760 and 761. Here they run
			// from 35939 to 35946 and then to 35954.
			return Cache[809] ?? DecodeString(809, 35939, 7);
		}

		public static string GetCachedString810()
		{
			return Cache[810] ?? DecodeString(810, 35946, 8);
		}

		public static string GetCachedString811()
		{
			return Cache[811] ?? DecodeString(811, 35954, 176);
		}

		public static string GetCachedString812()
		{
			return Cache[812] ?? DecodeString(812, 36130, 35);
		}

		public static string GetCachedString813()
		{
			return Cache[813] ?? DecodeString(813, 36165, 47);
		}

		public static string GetCachedString814()
		{
			return Cache[814] ?? DecodeString(814, 36212, 142);
		}

		public static string GetCachedString815()
		{
			return Cache[815] ?? DecodeString(815, 36354, 17);
		}

		public static string GetCachedString816()
		{
			return Cache[816] ?? DecodeString(816, 36371, 15);
		}

		public static string GetCachedString817()
		{
			// A 275-position span, from 36386 to 36661. The 220-position span of index 818 starts
			// there and ends at 36881.
			return Cache[817] ?? DecodeString(817, 36386, 275);
		}

		public static string GetCachedString818()
		{
			return Cache[818] ?? DecodeString(818, 36661, 220);
		}

		public static string GetCachedString819()
		{
			return Cache[819] ?? DecodeString(819, 36881, 32);
		}

		public static string GetCachedString820()
		{
			// The span covers 268 positions, from 36913 to 37181, where index 821 begins.
			return Cache[820] ?? DecodeString(820, 36913, 268);
		}

		public static string GetCachedString821()
		{
			return Cache[821] ?? DecodeString(821, 37181, 43);
		}

		public static string GetCachedString822()
		{
			return Cache[822] ?? DecodeString(822, 37224, 25);
		}

		public static string GetCachedString823()
		{
			return Cache[823] ?? DecodeString(823, 37249, 50);
		}

		public static string GetCachedString824()
		{
			return Cache[824] ?? DecodeString(824, 37299, 62);
		}

		public static string GetCachedString825()
		{
			return Cache[825] ?? DecodeString(825, 37361, 53);
		}

		public static string GetCachedString826()
		{
			return Cache[826] ?? DecodeString(826, 37414, 15);
		}

		public static string GetCachedString827()
		{
			return Cache[827] ?? DecodeString(827, 37429, 46);
		}

		public static string GetCachedString828()
		{
			return Cache[828] ?? DecodeString(828, 37475, 77);
		}

		public static string GetCachedString829()
		{
			return Cache[829] ?? DecodeString(829, 37552, 135);
		}

		public static string GetCachedString830()
		{
			return Cache[830] ?? DecodeString(830, 37687, 187);
		}

		public static string GetCachedString831()
		{
			return Cache[831] ?? DecodeString(831, 37874, 76);
		}

		public static string GetCachedString832()
		{
			// A 214-position span, from 37950 to 38164. Index 833 starts at 38164.
			return Cache[832] ?? DecodeString(832, 37950, 214);
		}

		public static string GetCachedString833()
		{
			return Cache[833] ?? DecodeString(833, 38164, 64);
		}

		public static string GetCachedString834()
		{
			return Cache[834] ?? DecodeString(834, 38228, 151);
		}

		public static string GetCachedString835()
		{
			return Cache[835] ?? DecodeString(835, 38379, 97);
		}

		public static string GetCachedString836()
		{
			return Cache[836] ?? DecodeString(836, 38476, 17);
		}

		public static string GetCachedString837()
		{
			return Cache[837] ?? DecodeString(837, 38493, 79);
		}

		public static string GetCachedString838()
		{
			return Cache[838] ?? DecodeString(838, 38572, 54);
		}

		public static string GetCachedString839()
		{
			return Cache[839] ?? DecodeString(839, 38626, 87);
		}

		public static string GetCachedString840()
		{
			return Cache[840] ?? DecodeString(840, 38713, 163);
		}

		public static string GetCachedString841()
		{
			return Cache[841] ?? DecodeString(841, 38876, 55);
		}

		public static string GetCachedString842()
		{
			return Cache[842] ?? DecodeString(842, 38931, 77);
		}

		public static string GetCachedString843()
		{
			return Cache[843] ?? DecodeString(843, 39008, 47);
		}

		public static string GetCachedString844()
		{
			return Cache[844] ?? DecodeString(844, 39055, 54);
		}

		public static string GetCachedString845()
		{
			return Cache[845] ?? DecodeString(845, 39109, 76);
		}

		public static string GetCachedString846()
		{
			return Cache[846] ?? DecodeString(846, 39185, 57);
		}

		public static string GetCachedString847()
		{
			// The span runs 203 positions, from 39242 to 39445, followed by index 848 at 39445.
			return Cache[847] ?? DecodeString(847, 39242, 203);
		}

		public static string GetCachedString848()
		{
			return Cache[848] ?? DecodeString(848, 39445, 69);
		}

		public static string GetCachedString849()
		{
			return Cache[849] ?? DecodeString(849, 39514, 6);
		}

		public static string GetCachedString850()
		{
			return Cache[850] ?? DecodeString(850, 39520, 43);
		}

		public static string GetCachedString851()
		{
			return Cache[851] ?? DecodeString(851, 39563, 21);
		}

		public static string GetCachedString852()
		{
			return Cache[852] ?? DecodeString(852, 39584, 35);
		}

		public static string GetCachedString853()
		{
			return Cache[853] ?? DecodeString(853, 39619, 14);
		}

		public static string GetCachedString854()
		{
			return Cache[854] ?? DecodeString(854, 39633, 22);
		}

		public static string GetCachedString855()
		{
			return Cache[855] ?? DecodeString(855, 39655, 10);
		}

		public static string GetCachedString856()
		{
			return Cache[856] ?? DecodeString(856, 39665, 30);
		}

		public static string GetCachedString857()
		{
			return Cache[857] ?? DecodeString(857, 39695, 42);
		}

		public static string GetCachedString858()
		{
			return Cache[858] ?? DecodeString(858, 39737, 40);
		}

		public static string GetCachedString859()
		{
			return Cache[859] ?? DecodeString(859, 39777, 40);
		}

		public static string GetCachedString860()
		{
			return Cache[860] ?? DecodeString(860, 39817, 61);
		}

		public static string GetCachedString861()
		{
			return Cache[861] ?? DecodeString(861, 39878, 37);
		}

		public static string GetCachedString862()
		{
			return Cache[862] ?? DecodeString(862, 39915, 10);
		}

		public static string GetCachedString863()
		{
			return Cache[863] ?? DecodeString(863, 39925, 15);
		}

		public static string GetCachedString864()
		{
			return Cache[864] ?? DecodeString(864, 39940, 16);
		}

		public static string GetCachedString865()
		{
			return Cache[865] ?? DecodeString(865, 39956, 21);
		}

		public static string GetCachedString866()
		{
			return Cache[866] ?? DecodeString(866, 39977, 23);
		}

		public static string GetCachedString867()
		{
			// This offset is only a position within the range and is reached by the same chaining:
			// 39977 + 23 = 40000.
			return Cache[867] ?? DecodeString(867, 40000, 10);
		}

		public static string GetCachedString868()
		{
			return Cache[868] ?? DecodeString(868, 40010, 15);
		}

		public static string GetCachedString869()
		{
			return Cache[869] ?? DecodeString(869, 40025, 12);
		}

		public static string GetCachedString870()
		{
			return Cache[870] ?? DecodeString(870, 40037, 30);
		}

		public static string GetCachedString871()
		{
			return Cache[871] ?? DecodeString(871, 40067, 12);
		}

		public static string GetCachedString872()
		{
			return Cache[872] ?? DecodeString(872, 40079, 30);
		}

		public static string GetCachedString873()
		{
			return Cache[873] ?? DecodeString(873, 40109, 15);
		}

		public static string GetCachedString874()
		{
			return Cache[874] ?? DecodeString(874, 40124, 14);
		}

		public static string GetCachedString875()
		{
			return Cache[875] ?? DecodeString(875, 40138, 14);
		}

		public static string GetCachedString876()
		{
			// Indexes 874, 875 and 876 each cover 14 positions, at 40124, 40138 and 40152. Index
			// 877 therefore starts at 40152 + 14 = 40166.
			return Cache[876] ?? DecodeString(876, 40152, 14);
		}

		public static string GetCachedString877()
		{
			return Cache[877] ?? DecodeString(877, 40166, 46);
		}

		public static string GetCachedString878()
		{
			return Cache[878] ?? DecodeString(878, 40212, 54);
		}

		public static string GetCachedString879()
		{
			return Cache[879] ?? DecodeString(879, 40266, 4);
		}

		public static string GetCachedString880()
		{
			return Cache[880] ?? DecodeString(880, 40270, 3);
		}

		public static string GetCachedString881()
		{
			return Cache[881] ?? DecodeString(881, 40273, 3);
		}

		public static string GetCachedString882()
		{
			// This is one of the shortest spans, a single position at 40276. It is still decoded
			// through DecodeString when the slot is null; nothing here treats one-position entries
			// differently.
			return Cache[882] ?? DecodeString(882, 40276, 1);
		}

		public static string GetCachedString883()
		{
			return Cache[883] ?? DecodeString(883, 40277, 21);
		}

		public static string GetCachedString884()
		{
			return Cache[884] ?? DecodeString(884, 40298, 4);
		}

		public static string GetCachedString885()
		{
			return Cache[885] ?? DecodeString(885, 40302, 4);
		}

		public static string GetCachedString886()
		{
			// A 152-position span, from 40306 to 40458. It is followed by index 887 covering 36
			// positions.
			return Cache[886] ?? DecodeString(886, 40306, 152);
		}

		public static string GetCachedString887()
		{
			return Cache[887] ?? DecodeString(887, 40458, 36);
		}

		public static string GetCachedString888()
		{
			return Cache[888] ?? DecodeString(888, 40494, 19);
		}

		public static string GetCachedString889()
		{
			return Cache[889] ?? DecodeString(889, 40513, 9);
		}

		public static string GetCachedString890()
		{
			return Cache[890] ?? DecodeString(890, 40522, 122);
		}

		public static string GetCachedString891()
		{
			return Cache[891] ?? DecodeString(891, 40644, 36);
		}

		public static string GetCachedString892()
		{
			return Cache[892] ?? DecodeString(892, 40680, 19);
		}

		public static string GetCachedString893()
		{
			// Another single-position span, at 40699. The 3-position span of index 894 follows it,
			// from 40700 to 40703.
			return Cache[893] ?? DecodeString(893, 40699, 1);
		}

		public static string GetCachedString894()
		{
			return Cache[894] ?? DecodeString(894, 40700, 3);
		}

		/// <summary>
		/// From here through index 921, every span covers 36 positions. In that run, the offset for
		/// index k is 40703 + 36 × (k − 895). For example, index 910 gets 40703 + 36 × 15 = 41243,
		/// which matches the value passed below.
		/// </summary>
		public static string GetCachedString895()
		{
			return Cache[895] ?? DecodeString(895, 40703, 36);
		}

		public static string GetCachedString896()
		{
			return Cache[896] ?? DecodeString(896, 40739, 36);
		}

		public static string GetCachedString897()
		{
			return Cache[897] ?? DecodeString(897, 40775, 36);
		}

		public static string GetCachedString898()
		{
			return Cache[898] ?? DecodeString(898, 40811, 36);
		}

		public static string GetCachedString899()
		{
			return Cache[899] ?? DecodeString(899, 40847, 36);
		}

		public static string GetCachedString900()
		{
			return Cache[900] ?? DecodeString(900, 40883, 36);
		}

		public static string GetCachedString901()
		{
			return Cache[901] ?? DecodeString(901, 40919, 36);
		}

		public static string GetCachedString902()
		{
			return Cache[902] ?? DecodeString(902, 40955, 36);
		}

		public static string GetCachedString903()
		{
			return Cache[903] ?? DecodeString(903, 40991, 36);
		}

		public static string GetCachedString904()
		{
			return Cache[904] ?? DecodeString(904, 41027, 36);
		}

		public static string GetCachedString905()
		{
			return Cache[905] ?? DecodeString(905, 41063, 36);
		}

		public static string GetCachedString906()
		{
			return Cache[906] ?? DecodeString(906, 41099, 36);
		}

		public static string GetCachedString907()
		{
			return Cache[907] ?? DecodeString(907, 41135, 36);
		}

		public static string GetCachedString908()
		{
			return Cache[908] ?? DecodeString(908, 41171, 36);
		}

		public static string GetCachedString909()
		{
			return Cache[909] ?? DecodeString(909, 41207, 36);
		}

		public static string GetCachedString910()
		{
			return Cache[910] ?? DecodeString(910, 41243, 36);
		}

		public static string GetCachedString911()
		{
			// Still inside the fixed run: index 911 gets 40703 + 36 × 16 = 41279.
			return Cache[911] ?? DecodeString(911, 41279, 36);
		}

		public static string GetCachedString912()
		{
			return Cache[912] ?? DecodeString(912, 41315, 36);
		}

		public static string GetCachedString913()
		{
			return Cache[913] ?? DecodeString(913, 41351, 36);
		}

		public static string GetCachedString914()
		{
			return Cache[914] ?? DecodeString(914, 41387, 36);
		}

		public static string GetCachedString915()
		{
			return Cache[915] ?? DecodeString(915, 41423, 36);
		}

		public static string GetCachedString916()
		{
			return Cache[916] ?? DecodeString(916, 41459, 36);
		}

		public static string GetCachedString917()
		{
			return Cache[917] ?? DecodeString(917, 41495, 36);
		}

		public static string GetCachedString918()
		{
			return Cache[918] ?? DecodeString(918, 41531, 36);
		}

		public static string GetCachedString919()
		{
			return Cache[919] ?? DecodeString(919, 41567, 36);
		}

		public static string GetCachedString920()
		{
			return Cache[920] ?? DecodeString(920, 41603, 36);
		}

		public static string GetCachedString921()
		{
			return Cache[921] ?? DecodeString(921, 41639, 36);
		}

		public static string GetCachedString922()
		{
			// This span is 38 positions instead of 36, so it breaks the fixed run. Index 923
			// starts at 41713, not at 41711. Every later offset in the table carries that extra 2.
			return Cache[922] ?? DecodeString(922, 41675, 38);
		}

		public static string GetCachedString923()
		{
			return Cache[923] ?? DecodeString(923, 41713, 36);
		}

		public static string GetCachedString924()
		{
			// A 30-position span, from 41749 to 41779. The two lengths 38 and 30 in this stretch
			// add up to two 36-position spans less 4.
			return Cache[924] ?? DecodeString(924, 41749, 30);
		}

		public static string GetCachedString925()
		{
			return Cache[925] ?? DecodeString(925, 41779, 36);
		}

		public static string GetCachedString926()
		{
			// A 52-position span, from 41815 to 41867. The spans after it go back to 36 positions
			// until index 931.
			return Cache[926] ?? DecodeString(926, 41815, 52);
		}

		public static string GetCachedString927()
		{
			return Cache[927] ?? DecodeString(927, 41867, 36);
		}

		public static string GetCachedString928()
		{
			return Cache[928] ?? DecodeString(928, 41903, 36);
		}

		public static string GetCachedString929()
		{
			return Cache[929] ?? DecodeString(929, 41939, 36);
		}

		public static string GetCachedString930()
		{
			return Cache[930] ?? DecodeString(930, 41975, 36);
		}

		public static string GetCachedString931()
		{
			// This span covers 27 positions, from 42011 to 42038. The next four entries return to
			// 36 positions each and end at 42182.
			return Cache[931] ?? DecodeString(931, 42011, 27);
		}

		public static string GetCachedString932()
		{
			return Cache[932] ?? DecodeString(932, 42038, 36);
		}

		public static string GetCachedString933()
		{
			return Cache[933] ?? DecodeString(933, 42074, 36);
		}

		public static string GetCachedString934()
		{
			return Cache[934] ?? DecodeString(934, 42110, 36);
		}

		public static string GetCachedString935()
		{
			return Cache[935] ?? DecodeString(935, 42146, 36);
		}

		public static string GetCachedString936()
		{
			return Cache[936] ?? DecodeString(936, 42182, 6);
		}

		public static string GetCachedString937()
		{
			return Cache[937] ?? DecodeString(937, 42188, 13);
		}

		public static string GetCachedString938()
		{
			return Cache[938] ?? DecodeString(938, 42201, 7);
		}

		public static string GetCachedString939()
		{
			// Indexes 938, 939 and 940 each cover 7 positions, at 42201, 42208 and 42215. Index
			// 941 follows at 42222.
			return Cache[939] ?? DecodeString(939, 42208, 7);
		}

		public static string GetCachedString940()
		{
			return Cache[940] ?? DecodeString(940, 42215, 7);
		}

		public static string GetCachedString941()
		{
			return Cache[941] ?? DecodeString(941, 42222, 19);
		}

		public static string GetCachedString942()
		{
			return Cache[942] ?? DecodeString(942, 42241, 27);
		}

		public static string GetCachedString943()
		{
			return Cache[943] ?? DecodeString(943, 42268, 23);
		}

		public static string GetCachedString944()
		{
			return Cache[944] ?? DecodeString(944, 42291, 15);
		}

		public static string GetCachedString945()
		{
			return Cache[945] ?? DecodeString(945, 42306, 8);
		}

		public static string GetCachedString946()
		{
			return Cache[946] ?? DecodeString(946, 42314, 7);
		}

		public static string GetCachedString947()
		{
			// Another single-position span, at 42321. Index 948 starts right after it, at 42322.
			return Cache[947] ?? DecodeString(947, 42321, 1);
		}

		public static string GetCachedString948()
		{
			return Cache[948] ?? DecodeString(948, 42322, 8);
		}

		public static string GetCachedString949()
		{
			return Cache[949] ?? DecodeString(949, 42330, 48);
		}

		public static string GetCachedString950()
		{
			// This span covers 67 positions, from 42378 to 42445. Index 951 then covers 42, up to
			// 42487.
			return Cache[950] ?? DecodeString(950, 42378, 67);
		}

		public static string GetCachedString951()
		{
			return Cache[951] ?? DecodeString(951, 42445, 42);
		}

		public static string GetCachedString952()
		{
			return Cache[952] ?? DecodeString(952, 42487, 62);
		}

		public static string GetCachedString953()
		{
			return Cache[953] ?? DecodeString(953, 42549, 42);
		}

		public static string GetCachedString954()
		{
			return Cache[954] ?? DecodeString(954, 42591, 57);
		}

		/// <summary>
		/// This is the highest index here. Cache has to accept index 955 for this lookup to succeed
		/// at all.
		/// </summary>
		public static string GetCachedString955()
		{
			// The table's range ends here: 42648 + 3 = 42651. A following entry would start at
			// offset 42651 to keep the spans unbroken.
			return Cache[955] ?? DecodeString(955, 42648, 3);
		}
	}
}
