/*
 * Provides one static, argument-free accessor for each table index from 748 through 1115, so a
 * caller fixes its index just by choosing which method to call. Every accessor reads DecodedCache
 * at its own index and returns that entry when it is non-null. Only a null entry sends control to
 * DecodeAndCache, which receives the same index, a start position and a count. The start and count
 * pairs are laid end to end, each start being the previous start plus the previous count, so the
 * ranges run from 35000 up to 50188 with no gap or overlap. Changing any count without shifting
 * every later start by the same amount would break that tiling.
 */
namespace App.Localization
{
	internal partial class StringTable
	{
		/// <summary>
		/// Index 748 opens this run of accessors: its range starts at 35000 and covers 31
		/// positions, ending at 35031, which is exactly where CachedString749 begins.
		/// </summary>
		public static string CachedString748()
		{
			return StringTable.DecodedCache[748] ?? StringTable.DecodeAndCache(748, 35000, 31);
		}
		/// <summary>
		/// Slot 749 is read first; only if it is null does DecodeAndCache receive start 35031 and
		/// count 162, a range ending at 35193, the start of the next accessor.
		/// </summary>
		public static string CachedString749()
		{
			return StringTable.DecodedCache[749] ?? StringTable.DecodeAndCache(749, 35031, 162);
		}
		/// <summary>
		/// 35193 + 33 = 35226, the start of CachedString751, so these two ranges meet without
		/// overlapping.
		/// </summary>
		public static string CachedString750()
		{
			return StringTable.DecodedCache[750] ?? StringTable.DecodeAndCache(750, 35193, 33);
		}
		/// <summary>
		/// Count 263 is one of the larger ones in this block: 35226 + 263 = 35489, the start used
		/// by CachedString752.
		/// </summary>
		public static string CachedString751()
		{
			return StringTable.DecodedCache[751] ?? StringTable.DecodeAndCache(751, 35226, 263);
		}
		public static string CachedString752()
		{
			return StringTable.DecodedCache[752] ?? StringTable.DecodeAndCache(752, 35489, 18);
		}
		/// <summary>
		/// The ?? operator tests only for null, so any string already held at slot 753, an empty
		/// one included, is returned without calling DecodeAndCache; otherwise the 149-position
		/// range from 35507 to 35656 is passed.
		/// </summary>
		public static string CachedString753()
		{
			return StringTable.DecodedCache[753] ?? StringTable.DecodeAndCache(753, 35507, 149);
		}
		public static string CachedString754()
		{
			return StringTable.DecodedCache[754] ?? StringTable.DecodeAndCache(754, 35656, 36);
		}
		/// <summary>
		/// Start 35692 plus count 161 gives 35853, matching CachedString756 and keeping the ranges
		/// contiguous.
		/// </summary>
		public static string CachedString755()
		{
			return StringTable.DecodedCache[755] ?? StringTable.DecodeAndCache(755, 35692, 161);
		}
		public static string CachedString756()
		{
			return StringTable.DecodedCache[756] ?? StringTable.DecodeAndCache(756, 35853, 29);
		}
		public static string CachedString757()
		{
			return StringTable.DecodedCache[757] ?? StringTable.DecodeAndCache(757, 35882, 16);
		}
		/// <summary>
		/// The range runs from 35898 to 36006, 108 positions, ending where CachedString759 starts.
		/// </summary>
		public static string CachedString758()
		{
			return StringTable.DecodedCache[758] ?? StringTable.DecodeAndCache(758, 35898, 108);
		}
		public static string CachedString759()
		{
			return StringTable.DecodedCache[759] ?? StringTable.DecodeAndCache(759, 36006, 16);
		}
		public static string CachedString760()
		{
			return StringTable.DecodedCache[760] ?? StringTable.DecodeAndCache(760, 36022, 29);
		}
		/// <summary>
		/// This uses the same count, 29, as CachedString760; only the start differs, 36051 against
		/// 36022, because each start follows on from the range before it.
		/// </summary>
		public static string CachedString761()
		{
			return StringTable.DecodedCache[761] ?? StringTable.DecodeAndCache(761, 36051, 29);
		}
		public static string CachedString762()
		{
			return StringTable.DecodedCache[762] ?? StringTable.DecodeAndCache(762, 36080, 23);
		}
		/// <summary>
		/// 36103 + 128 = 36231, the start of CachedString764; a count of 128 here means a large
		/// step in the start positions.
		/// </summary>
		public static string CachedString763()
		{
			return StringTable.DecodedCache[763] ?? StringTable.DecodeAndCache(763, 36103, 128);
		}
		public static string CachedString764()
		{
			return StringTable.DecodedCache[764] ?? StringTable.DecodeAndCache(764, 36231, 25);
		}
		/// <summary>
		/// Count 129 moves the next start from 36256 to 36385, where CachedString766 begins.
		/// </summary>
		public static string CachedString765()
		{
			return StringTable.DecodedCache[765] ?? StringTable.DecodeAndCache(765, 36256, 129);
		}
		public static string CachedString766()
		{
			return StringTable.DecodedCache[766] ?? StringTable.DecodeAndCache(766, 36385, 33);
		}
		public static string CachedString767()
		{
			return StringTable.DecodedCache[767] ?? StringTable.DecodeAndCache(767, 36418, 50);
		}
		public static string CachedString768()
		{
			return StringTable.DecodedCache[768] ?? StringTable.DecodeAndCache(768, 36468, 38);
		}
		/// <summary>
		/// This is one of the shortest ranges here, 4 positions from 36506, so CachedString770
		/// starts at 36510.
		/// </summary>
		public static string CachedString769()
		{
			return StringTable.DecodedCache[769] ?? StringTable.DecodeAndCache(769, 36506, 4);
		}
		public static string CachedString770()
		{
			return StringTable.DecodedCache[770] ?? StringTable.DecodeAndCache(770, 36510, 11);
		}
		/// <summary>
		/// 36521 + 111 = 36632, the start passed by CachedString772.
		/// </summary>
		public static string CachedString771()
		{
			return StringTable.DecodedCache[771] ?? StringTable.DecodeAndCache(771, 36521, 111);
		}
		public static string CachedString772()
		{
			return StringTable.DecodedCache[772] ?? StringTable.DecodeAndCache(772, 36632, 27);
		}
		public static string CachedString773()
		{
			return StringTable.DecodedCache[773] ?? StringTable.DecodeAndCache(773, 36659, 11);
		}
		public static string CachedString774()
		{
			return StringTable.DecodedCache[774] ?? StringTable.DecodeAndCache(774, 36670, 9);
		}
		/// <summary>
		/// Count 103 from start 36679 ends at 36782, the start of CachedString776.
		/// </summary>
		public static string CachedString775()
		{
			return StringTable.DecodedCache[775] ?? StringTable.DecodeAndCache(775, 36679, 103);
		}
		public static string CachedString776()
		{
			return StringTable.DecodedCache[776] ?? StringTable.DecodeAndCache(776, 36782, 51);
		}
		public static string CachedString777()
		{
			return StringTable.DecodedCache[777] ?? StringTable.DecodeAndCache(777, 36833, 37);
		}
		public static string CachedString778()
		{
			return StringTable.DecodedCache[778] ?? StringTable.DecodeAndCache(778, 36870, 38);
		}
		/// <summary>
		/// 36908 + 57 = 36965; CachedString780 picks up from that position.
		/// </summary>
		public static string CachedString779()
		{
			return StringTable.DecodedCache[779] ?? StringTable.DecodeAndCache(779, 36908, 57);
		}
		/// <summary>
		/// From here through CachedString798 every count stays between 9 and 18, so the starts
		/// advance in small steps from 36965 to 37210.
		/// </summary>
		public static string CachedString780()
		{
			return StringTable.DecodedCache[780] ?? StringTable.DecodeAndCache(780, 36965, 15);
		}
		public static string CachedString781()
		{
			return StringTable.DecodedCache[781] ?? StringTable.DecodeAndCache(781, 36980, 18);
		}
		public static string CachedString782()
		{
			return StringTable.DecodedCache[782] ?? StringTable.DecodeAndCache(782, 36998, 15);
		}
		public static string CachedString783()
		{
			return StringTable.DecodedCache[783] ?? StringTable.DecodeAndCache(783, 37013, 16);
		}
		/// <summary>
		/// 37029 + 10 = 37039, matching the start passed by CachedString785.
		/// </summary>
		public static string CachedString784()
		{
			return StringTable.DecodedCache[784] ?? StringTable.DecodeAndCache(784, 37029, 10);
		}
		public static string CachedString785()
		{
			return StringTable.DecodedCache[785] ?? StringTable.DecodeAndCache(785, 37039, 16);
		}
		public static string CachedString786()
		{
			return StringTable.DecodedCache[786] ?? StringTable.DecodeAndCache(786, 37055, 11);
		}
		public static string CachedString787()
		{
			return StringTable.DecodedCache[787] ?? StringTable.DecodeAndCache(787, 37066, 15);
		}
		public static string CachedString788()
		{
			return StringTable.DecodedCache[788] ?? StringTable.DecodeAndCache(788, 37081, 10);
		}
		/// <summary>
		/// Counts of 9 here and in CachedString790 move the start from 37091 to 37100 and then to
		/// 37109.
		/// </summary>
		public static string CachedString789()
		{
			return StringTable.DecodedCache[789] ?? StringTable.DecodeAndCache(789, 37091, 9);
		}
		public static string CachedString790()
		{
			return StringTable.DecodedCache[790] ?? StringTable.DecodeAndCache(790, 37100, 9);
		}
		public static string CachedString791()
		{
			return StringTable.DecodedCache[791] ?? StringTable.DecodeAndCache(791, 37109, 16);
		}
		public static string CachedString792()
		{
			return StringTable.DecodedCache[792] ?? StringTable.DecodeAndCache(792, 37125, 16);
		}
		public static string CachedString793()
		{
			return StringTable.DecodedCache[793] ?? StringTable.DecodeAndCache(793, 37141, 10);
		}
		public static string CachedString794()
		{
			return StringTable.DecodedCache[794] ?? StringTable.DecodeAndCache(794, 37151, 16);
		}
		public static string CachedString795()
		{
			return StringTable.DecodedCache[795] ?? StringTable.DecodeAndCache(795, 37167, 10);
		}
		public static string CachedString796()
		{
			return StringTable.DecodedCache[796] ?? StringTable.DecodeAndCache(796, 37177, 18);
		}
		public static string CachedString797()
		{
			return StringTable.DecodedCache[797] ?? StringTable.DecodeAndCache(797, 37195, 15);
		}
		public static string CachedString798()
		{
			return StringTable.DecodedCache[798] ?? StringTable.DecodeAndCache(798, 37210, 9);
		}
		/// <summary>
		/// A single range of 281 positions follows the short run above: 37219 + 281 = 37500, the
		/// start of CachedString800.
		/// </summary>
		public static string CachedString799()
		{
			return StringTable.DecodedCache[799] ?? StringTable.DecodeAndCache(799, 37219, 281);
		}
		/// <summary>
		/// Start 37500 with count 43 ends at 37543, where CachedString801 begins.
		/// </summary>
		public static string CachedString800()
		{
			return StringTable.DecodedCache[800] ?? StringTable.DecodeAndCache(800, 37500, 43);
		}
		public static string CachedString801()
		{
			return StringTable.DecodedCache[801] ?? StringTable.DecodeAndCache(801, 37543, 45);
		}
		public static string CachedString802()
		{
			return StringTable.DecodedCache[802] ?? StringTable.DecodeAndCache(802, 37588, 57);
		}
		/// <summary>
		/// Only 4 positions are requested for index 803: 37645 up to 37649.
		/// </summary>
		public static string CachedString803()
		{
			return StringTable.DecodedCache[803] ?? StringTable.DecodeAndCache(803, 37645, 4);
		}
		public static string CachedString804()
		{
			return StringTable.DecodedCache[804] ?? StringTable.DecodeAndCache(804, 37649, 17);
		}
		public static string CachedString805()
		{
			return StringTable.DecodedCache[805] ?? StringTable.DecodeAndCache(805, 37666, 16);
		}
		/// <summary>
		/// 37682 + 33 = 37715, the start of CachedString807.
		/// </summary>
		public static string CachedString806()
		{
			return StringTable.DecodedCache[806] ?? StringTable.DecodeAndCache(806, 37682, 33);
		}
		public static string CachedString807()
		{
			return StringTable.DecodedCache[807] ?? StringTable.DecodeAndCache(807, 37715, 23);
		}
		public static string CachedString808()
		{
			return StringTable.DecodedCache[808] ?? StringTable.DecodeAndCache(808, 37738, 47);
		}
		/// <summary>
		/// The neighbouring entries 809 and 810 both use count 49, covering 37785 to 37834 and then
		/// 37834 to 37883.
		/// </summary>
		public static string CachedString809()
		{
			return StringTable.DecodedCache[809] ?? StringTable.DecodeAndCache(809, 37785, 49);
		}
		public static string CachedString810()
		{
			return StringTable.DecodedCache[810] ?? StringTable.DecodeAndCache(810, 37834, 49);
		}
		public static string CachedString811()
		{
			return StringTable.DecodedCache[811] ?? StringTable.DecodeAndCache(811, 37883, 16);
		}
		public static string CachedString812()
		{
			return StringTable.DecodedCache[812] ?? StringTable.DecodeAndCache(812, 37899, 54);
		}
		/// <summary>
		/// 37953 + 21 = 37974, so CachedString814 starts at 37974.
		/// </summary>
		public static string CachedString813()
		{
			return StringTable.DecodedCache[813] ?? StringTable.DecodeAndCache(813, 37953, 21);
		}
		public static string CachedString814()
		{
			return StringTable.DecodedCache[814] ?? StringTable.DecodeAndCache(814, 37974, 41);
		}
		public static string CachedString815()
		{
			return StringTable.DecodedCache[815] ?? StringTable.DecodeAndCache(815, 38015, 17);
		}
		/// <summary>
		/// Count 83 takes the range from 38032 to 38115.
		/// </summary>
		public static string CachedString816()
		{
			return StringTable.DecodedCache[816] ?? StringTable.DecodeAndCache(816, 38032, 83);
		}
		public static string CachedString817()
		{
			return StringTable.DecodedCache[817] ?? StringTable.DecodeAndCache(817, 38115, 33);
		}
		public static string CachedString818()
		{
			return StringTable.DecodedCache[818] ?? StringTable.DecodeAndCache(818, 38148, 18);
		}
		/// <summary>
		/// 38166 + 101 = 38267; CachedString820 starts there.
		/// </summary>
		public static string CachedString819()
		{
			return StringTable.DecodedCache[819] ?? StringTable.DecodeAndCache(819, 38166, 101);
		}
		public static string CachedString820()
		{
			return StringTable.DecodedCache[820] ?? StringTable.DecodeAndCache(820, 38267, 47);
		}
		public static string CachedString821()
		{
			return StringTable.DecodedCache[821] ?? StringTable.DecodeAndCache(821, 38314, 12);
		}
		/// <summary>
		/// Ten positions from 38326 end at 38336, the start of CachedString823.
		/// </summary>
		public static string CachedString822()
		{
			return StringTable.DecodedCache[822] ?? StringTable.DecodeAndCache(822, 38326, 10);
		}
		public static string CachedString823()
		{
			return StringTable.DecodedCache[823] ?? StringTable.DecodeAndCache(823, 38336, 15);
		}
		public static string CachedString824()
		{
			return StringTable.DecodedCache[824] ?? StringTable.DecodeAndCache(824, 38351, 44);
		}
		/// <summary>
		/// 38395 + 27 = 38422, matching CachedString826.
		/// </summary>
		public static string CachedString825()
		{
			return StringTable.DecodedCache[825] ?? StringTable.DecodeAndCache(825, 38395, 27);
		}
		public static string CachedString826()
		{
			return StringTable.DecodedCache[826] ?? StringTable.DecodeAndCache(826, 38422, 42);
		}
		public static string CachedString827()
		{
			return StringTable.DecodedCache[827] ?? StringTable.DecodeAndCache(827, 38464, 58);
		}
		/// <summary>
		/// Count 73 from 38522 reaches 38595, the start passed by CachedString829.
		/// </summary>
		public static string CachedString828()
		{
			return StringTable.DecodedCache[828] ?? StringTable.DecodeAndCache(828, 38522, 73);
		}
		/// <summary>
		/// 38595 + 81 = 38676, where CachedString830 begins.
		/// </summary>
		public static string CachedString829()
		{
			return StringTable.DecodedCache[829] ?? StringTable.DecodeAndCache(829, 38595, 81);
		}
		public static string CachedString830()
		{
			return StringTable.DecodedCache[830] ?? StringTable.DecodeAndCache(830, 38676, 19);
		}
		public static string CachedString831()
		{
			return StringTable.DecodedCache[831] ?? StringTable.DecodeAndCache(831, 38695, 17);
		}
		public static string CachedString832()
		{
			return StringTable.DecodedCache[832] ?? StringTable.DecodeAndCache(832, 38712, 10);
		}
		/// <summary>
		/// Thirteen positions from 38722 end at 38735.
		/// </summary>
		public static string CachedString833()
		{
			return StringTable.DecodedCache[833] ?? StringTable.DecodeAndCache(833, 38722, 13);
		}
		public static string CachedString834()
		{
			return StringTable.DecodedCache[834] ?? StringTable.DecodeAndCache(834, 38735, 29);
		}
		public static string CachedString835()
		{
			return StringTable.DecodedCache[835] ?? StringTable.DecodeAndCache(835, 38764, 28);
		}
		public static string CachedString836()
		{
			return StringTable.DecodedCache[836] ?? StringTable.DecodeAndCache(836, 38792, 25);
		}
		/// <summary>
		/// 38817 + 30 = 38847, the start of CachedString838.
		/// </summary>
		public static string CachedString837()
		{
			return StringTable.DecodedCache[837] ?? StringTable.DecodeAndCache(837, 38817, 30);
		}
		public static string CachedString838()
		{
			return StringTable.DecodedCache[838] ?? StringTable.DecodeAndCache(838, 38847, 37);
		}
		public static string CachedString839()
		{
			return StringTable.DecodedCache[839] ?? StringTable.DecodeAndCache(839, 38884, 43);
		}
		/// <summary>
		/// Count 69 carries the range from 38927 to 38996.
		/// </summary>
		public static string CachedString840()
		{
			return StringTable.DecodedCache[840] ?? StringTable.DecodeAndCache(840, 38927, 69);
		}
		public static string CachedString841()
		{
			return StringTable.DecodedCache[841] ?? StringTable.DecodeAndCache(841, 38996, 38);
		}
		/// <summary>
		/// With count 2, this entry and CachedString1023 have the second-smallest count in the
		/// file; 39034 + 2 = 39036.
		/// </summary>
		public static string CachedString842()
		{
			return StringTable.DecodedCache[842] ?? StringTable.DecodeAndCache(842, 39034, 2);
		}
		public static string CachedString843()
		{
			return StringTable.DecodedCache[843] ?? StringTable.DecodeAndCache(843, 39036, 32);
		}
		public static string CachedString844()
		{
			return StringTable.DecodedCache[844] ?? StringTable.DecodeAndCache(844, 39068, 29);
		}
		/// <summary>
		/// 39097 + 17 = 39114, the start passed by CachedString846.
		/// </summary>
		public static string CachedString845()
		{
			return StringTable.DecodedCache[845] ?? StringTable.DecodeAndCache(845, 39097, 17);
		}
		public static string CachedString846()
		{
			return StringTable.DecodedCache[846] ?? StringTable.DecodeAndCache(846, 39114, 33);
		}
		public static string CachedString847()
		{
			return StringTable.DecodedCache[847] ?? StringTable.DecodeAndCache(847, 39147, 44);
		}
		/// <summary>
		/// Count 35 from 39191 ends at 39226.
		/// </summary>
		public static string CachedString848()
		{
			return StringTable.DecodedCache[848] ?? StringTable.DecodeAndCache(848, 39191, 35);
		}
		public static string CachedString849()
		{
			return StringTable.DecodedCache[849] ?? StringTable.DecodeAndCache(849, 39226, 18);
		}
		public static string CachedString850()
		{
			return StringTable.DecodedCache[850] ?? StringTable.DecodeAndCache(850, 39244, 35);
		}
		public static string CachedString851()
		{
			return StringTable.DecodedCache[851] ?? StringTable.DecodeAndCache(851, 39279, 14);
		}
		/// <summary>
		/// 39293 + 46 = 39339, the start of CachedString853.
		/// </summary>
		public static string CachedString852()
		{
			return StringTable.DecodedCache[852] ?? StringTable.DecodeAndCache(852, 39293, 46);
		}
		public static string CachedString853()
		{
			return StringTable.DecodedCache[853] ?? StringTable.DecodeAndCache(853, 39339, 35);
		}
		public static string CachedString854()
		{
			return StringTable.DecodedCache[854] ?? StringTable.DecodeAndCache(854, 39374, 23);
		}
		/// <summary>
		/// Count 55 moves from 39397 to 39452.
		/// </summary>
		public static string CachedString855()
		{
			return StringTable.DecodedCache[855] ?? StringTable.DecodeAndCache(855, 39397, 55);
		}
		public static string CachedString856()
		{
			return StringTable.DecodedCache[856] ?? StringTable.DecodeAndCache(856, 39452, 37);
		}
		public static string CachedString857()
		{
			return StringTable.DecodedCache[857] ?? StringTable.DecodeAndCache(857, 39489, 25);
		}
		/// <summary>
		/// 39514 + 57 = 39571, where CachedString859 starts.
		/// </summary>
		public static string CachedString858()
		{
			return StringTable.DecodedCache[858] ?? StringTable.DecodeAndCache(858, 39514, 57);
		}
		public static string CachedString859()
		{
			return StringTable.DecodedCache[859] ?? StringTable.DecodeAndCache(859, 39571, 47);
		}
		public static string CachedString860()
		{
			return StringTable.DecodedCache[860] ?? StringTable.DecodeAndCache(860, 39618, 32);
		}
		/// <summary>
		/// Count 93 from 39650 ends at 39743.
		/// </summary>
		public static string CachedString861()
		{
			return StringTable.DecodedCache[861] ?? StringTable.DecodeAndCache(861, 39650, 93);
		}
		public static string CachedString862()
		{
			return StringTable.DecodedCache[862] ?? StringTable.DecodeAndCache(862, 39743, 83);
		}
		public static string CachedString863()
		{
			return StringTable.DecodedCache[863] ?? StringTable.DecodeAndCache(863, 39826, 13);
		}
		/// <summary>
		/// 39839 + 177 = 40016; entries 864, 865 and 866 together cover 433 positions, up to 40272.
		/// </summary>
		public static string CachedString864()
		{
			return StringTable.DecodedCache[864] ?? StringTable.DecodeAndCache(864, 39839, 177);
		}
		/// <summary>
		/// 40016 + 147 = 40163, the start of CachedString866.
		/// </summary>
		public static string CachedString865()
		{
			return StringTable.DecodedCache[865] ?? StringTable.DecodeAndCache(865, 40016, 147);
		}
		/// <summary>
		/// Count 109 from 40163 ends at 40272.
		/// </summary>
		public static string CachedString866()
		{
			return StringTable.DecodedCache[866] ?? StringTable.DecodeAndCache(866, 40163, 109);
		}
		public static string CachedString867()
		{
			return StringTable.DecodedCache[867] ?? StringTable.DecodeAndCache(867, 40272, 35);
		}
		public static string CachedString868()
		{
			return StringTable.DecodedCache[868] ?? StringTable.DecodeAndCache(868, 40307, 41);
		}
		public static string CachedString869()
		{
			return StringTable.DecodedCache[869] ?? StringTable.DecodeAndCache(869, 40348, 13);
		}
		public static string CachedString870()
		{
			return StringTable.DecodedCache[870] ?? StringTable.DecodeAndCache(870, 40361, 15);
		}
		/// <summary>
		/// 40376 + 115 = 40491, the start of CachedString872.
		/// </summary>
		public static string CachedString871()
		{
			return StringTable.DecodedCache[871] ?? StringTable.DecodeAndCache(871, 40376, 115);
		}
		public static string CachedString872()
		{
			return StringTable.DecodedCache[872] ?? StringTable.DecodeAndCache(872, 40491, 86);
		}
		public static string CachedString873()
		{
			return StringTable.DecodedCache[873] ?? StringTable.DecodeAndCache(873, 40577, 31);
		}
		/// <summary>
		/// Count 25 from 40608 reaches 40633.
		/// </summary>
		public static string CachedString874()
		{
			return StringTable.DecodedCache[874] ?? StringTable.DecodeAndCache(874, 40608, 25);
		}
		public static string CachedString875()
		{
			return StringTable.DecodedCache[875] ?? StringTable.DecodeAndCache(875, 40633, 20);
		}
		public static string CachedString876()
		{
			return StringTable.DecodedCache[876] ?? StringTable.DecodeAndCache(876, 40653, 10);
		}
		/// <summary>
		/// Six positions from 40663 end at 40669.
		/// </summary>
		public static string CachedString877()
		{
			return StringTable.DecodedCache[877] ?? StringTable.DecodeAndCache(877, 40663, 6);
		}
		public static string CachedString878()
		{
			return StringTable.DecodedCache[878] ?? StringTable.DecodeAndCache(878, 40669, 52);
		}
		public static string CachedString879()
		{
			return StringTable.DecodedCache[879] ?? StringTable.DecodeAndCache(879, 40721, 20);
		}
		public static string CachedString880()
		{
			return StringTable.DecodedCache[880] ?? StringTable.DecodeAndCache(880, 40741, 18);
		}
		public static string CachedString881()
		{
			return StringTable.DecodedCache[881] ?? StringTable.DecodeAndCache(881, 40759, 19);
		}
		/// <summary>
		/// 40778 + 90 = 40868, matching CachedString883.
		/// </summary>
		public static string CachedString882()
		{
			return StringTable.DecodedCache[882] ?? StringTable.DecodeAndCache(882, 40778, 90);
		}
		public static string CachedString883()
		{
			return StringTable.DecodedCache[883] ?? StringTable.DecodeAndCache(883, 40868, 31);
		}
		public static string CachedString884()
		{
			return StringTable.DecodedCache[884] ?? StringTable.DecodeAndCache(884, 40899, 16);
		}
		/// <summary>
		/// Count 59 carries the range from 40915 to 40974.
		/// </summary>
		public static string CachedString885()
		{
			return StringTable.DecodedCache[885] ?? StringTable.DecodeAndCache(885, 40915, 59);
		}
		public static string CachedString886()
		{
			return StringTable.DecodedCache[886] ?? StringTable.DecodeAndCache(886, 40974, 21);
		}
		public static string CachedString887()
		{
			return StringTable.DecodedCache[887] ?? StringTable.DecodeAndCache(887, 40995, 33);
		}
		public static string CachedString888()
		{
			return StringTable.DecodedCache[888] ?? StringTable.DecodeAndCache(888, 41028, 29);
		}
		public static string CachedString889()
		{
			return StringTable.DecodedCache[889] ?? StringTable.DecodeAndCache(889, 41057, 39);
		}
		/// <summary>
		/// 41096 + 112 = 41208, the start of CachedString891.
		/// </summary>
		public static string CachedString890()
		{
			return StringTable.DecodedCache[890] ?? StringTable.DecodeAndCache(890, 41096, 112);
		}
		public static string CachedString891()
		{
			return StringTable.DecodedCache[891] ?? StringTable.DecodeAndCache(891, 41208, 43);
		}
		public static string CachedString892()
		{
			return StringTable.DecodedCache[892] ?? StringTable.DecodeAndCache(892, 41251, 19);
		}
		/// <summary>
		/// Count 55 from 41270 ends at 41325.
		/// </summary>
		public static string CachedString893()
		{
			return StringTable.DecodedCache[893] ?? StringTable.DecodeAndCache(893, 41270, 55);
		}
		public static string CachedString894()
		{
			return StringTable.DecodedCache[894] ?? StringTable.DecodeAndCache(894, 41325, 30);
		}
		public static string CachedString895()
		{
			return StringTable.DecodedCache[895] ?? StringTable.DecodeAndCache(895, 41355, 20);
		}
		/// <summary>
		/// Ten positions from 41375 end at 41385.
		/// </summary>
		public static string CachedString896()
		{
			return StringTable.DecodedCache[896] ?? StringTable.DecodeAndCache(896, 41375, 10);
		}
		public static string CachedString897()
		{
			return StringTable.DecodedCache[897] ?? StringTable.DecodeAndCache(897, 41385, 12);
		}
		public static string CachedString898()
		{
			return StringTable.DecodedCache[898] ?? StringTable.DecodeAndCache(898, 41397, 14);
		}
		public static string CachedString899()
		{
			return StringTable.DecodedCache[899] ?? StringTable.DecodeAndCache(899, 41411, 11);
		}
		/// <summary>
		/// 41422 + 19 = 41441, where CachedString901 begins.
		/// </summary>
		public static string CachedString900()
		{
			return StringTable.DecodedCache[900] ?? StringTable.DecodeAndCache(900, 41422, 19);
		}
		public static string CachedString901()
		{
			return StringTable.DecodedCache[901] ?? StringTable.DecodeAndCache(901, 41441, 13);
		}
		public static string CachedString902()
		{
			return StringTable.DecodedCache[902] ?? StringTable.DecodeAndCache(902, 41454, 15);
		}
		public static string CachedString903()
		{
			return StringTable.DecodedCache[903] ?? StringTable.DecodeAndCache(903, 41469, 19);
		}
		/// <summary>
		/// Count 52 from 41488 ends at 41540, the start of CachedString905.
		/// </summary>
		public static string CachedString904()
		{
			return StringTable.DecodedCache[904] ?? StringTable.DecodeAndCache(904, 41488, 52);
		}
		public static string CachedString905()
		{
			return StringTable.DecodedCache[905] ?? StringTable.DecodeAndCache(905, 41540, 13);
		}
		/// <summary>
		/// Entries 905 and 906 each take 13 positions: 41540 to 41553, then 41553 to 41566.
		/// </summary>
		public static string CachedString906()
		{
			return StringTable.DecodedCache[906] ?? StringTable.DecodeAndCache(906, 41553, 13);
		}
		public static string CachedString907()
		{
			return StringTable.DecodedCache[907] ?? StringTable.DecodeAndCache(907, 41566, 15);
		}
		public static string CachedString908()
		{
			return StringTable.DecodedCache[908] ?? StringTable.DecodeAndCache(908, 41581, 17);
		}
		/// <summary>
		/// 41598 + 35 = 41633, the start of CachedString910.
		/// </summary>
		public static string CachedString909()
		{
			return StringTable.DecodedCache[909] ?? StringTable.DecodeAndCache(909, 41598, 35);
		}
		public static string CachedString910()
		{
			return StringTable.DecodedCache[910] ?? StringTable.DecodeAndCache(910, 41633, 40);
		}
		public static string CachedString911()
		{
			return StringTable.DecodedCache[911] ?? StringTable.DecodeAndCache(911, 41673, 13);
		}
		public static string CachedString912()
		{
			return StringTable.DecodedCache[912] ?? StringTable.DecodeAndCache(912, 41686, 12);
		}
		/// <summary>
		/// Count 51 from 41698 reaches 41749.
		/// </summary>
		public static string CachedString913()
		{
			return StringTable.DecodedCache[913] ?? StringTable.DecodeAndCache(913, 41698, 51);
		}
		public static string CachedString914()
		{
			return StringTable.DecodedCache[914] ?? StringTable.DecodeAndCache(914, 41749, 35);
		}
		public static string CachedString915()
		{
			return StringTable.DecodedCache[915] ?? StringTable.DecodeAndCache(915, 41784, 33);
		}
		public static string CachedString916()
		{
			return StringTable.DecodedCache[916] ?? StringTable.DecodeAndCache(916, 41817, 44);
		}
		public static string CachedString917()
		{
			return StringTable.DecodedCache[917] ?? StringTable.DecodeAndCache(917, 41861, 19);
		}
		/// <summary>
		/// Count 209 is one of the larger ranges: 41880 + 209 = 42089, the start of
		/// CachedString919.
		/// </summary>
		public static string CachedString918()
		{
			return StringTable.DecodedCache[918] ?? StringTable.DecodeAndCache(918, 41880, 209);
		}
		public static string CachedString919()
		{
			return StringTable.DecodedCache[919] ?? StringTable.DecodeAndCache(919, 42089, 12);
		}
		/// <summary>
		/// 42101 + 123 = 42224, matching CachedString921.
		/// </summary>
		public static string CachedString920()
		{
			return StringTable.DecodedCache[920] ?? StringTable.DecodeAndCache(920, 42101, 123);
		}
		public static string CachedString921()
		{
			return StringTable.DecodedCache[921] ?? StringTable.DecodeAndCache(921, 42224, 39);
		}
		public static string CachedString922()
		{
			return StringTable.DecodedCache[922] ?? StringTable.DecodeAndCache(922, 42263, 34);
		}
		public static string CachedString923()
		{
			return StringTable.DecodedCache[923] ?? StringTable.DecodeAndCache(923, 42297, 39);
		}
		/// <summary>
		/// Count 142 from 42336 ends at 42478.
		/// </summary>
		public static string CachedString924()
		{
			return StringTable.DecodedCache[924] ?? StringTable.DecodeAndCache(924, 42336, 142);
		}
		/// <summary>
		/// 42478 + 72 = 42550, where CachedString926 starts.
		/// </summary>
		public static string CachedString925()
		{
			return StringTable.DecodedCache[925] ?? StringTable.DecodeAndCache(925, 42478, 72);
		}
		public static string CachedString926()
		{
			return StringTable.DecodedCache[926] ?? StringTable.DecodeAndCache(926, 42550, 12);
		}
		public static string CachedString927()
		{
			return StringTable.DecodedCache[927] ?? StringTable.DecodeAndCache(927, 42562, 23);
		}
		public static string CachedString928()
		{
			return StringTable.DecodedCache[928] ?? StringTable.DecodeAndCache(928, 42585, 34);
		}
		public static string CachedString929()
		{
			return StringTable.DecodedCache[929] ?? StringTable.DecodeAndCache(929, 42619, 32);
		}
		/// <summary>
		/// Count 107 from 42651 ends at 42758.
		/// </summary>
		public static string CachedString930()
		{
			return StringTable.DecodedCache[930] ?? StringTable.DecodeAndCache(930, 42651, 107);
		}
		public static string CachedString931()
		{
			return StringTable.DecodedCache[931] ?? StringTable.DecodeAndCache(931, 42758, 34);
		}
		public static string CachedString932()
		{
			return StringTable.DecodedCache[932] ?? StringTable.DecodeAndCache(932, 42792, 26);
		}
		public static string CachedString933()
		{
			return StringTable.DecodedCache[933] ?? StringTable.DecodeAndCache(933, 42818, 51);
		}
		public static string CachedString934()
		{
			return StringTable.DecodedCache[934] ?? StringTable.DecodeAndCache(934, 42869, 21);
		}
		/// <summary>
		/// 42890 + 95 = 42985, the start passed by CachedString936.
		/// </summary>
		public static string CachedString935()
		{
			return StringTable.DecodedCache[935] ?? StringTable.DecodeAndCache(935, 42890, 95);
		}
		public static string CachedString936()
		{
			return StringTable.DecodedCache[936] ?? StringTable.DecodeAndCache(936, 42985, 33);
		}
		/// <summary>
		/// Count 94 from 43018 reaches 43112.
		/// </summary>
		public static string CachedString937()
		{
			return StringTable.DecodedCache[937] ?? StringTable.DecodeAndCache(937, 43018, 94);
		}
		public static string CachedString938()
		{
			return StringTable.DecodedCache[938] ?? StringTable.DecodeAndCache(938, 43112, 26);
		}
		public static string CachedString939()
		{
			return StringTable.DecodedCache[939] ?? StringTable.DecodeAndCache(939, 43138, 45);
		}
		public static string CachedString940()
		{
			return StringTable.DecodedCache[940] ?? StringTable.DecodeAndCache(940, 43183, 19);
		}
		/// <summary>
		/// Entries 941 and 943 both use count 47, from 43202 and from 43281, ending at 43249 and
		/// 43328.
		/// </summary>
		public static string CachedString941()
		{
			return StringTable.DecodedCache[941] ?? StringTable.DecodeAndCache(941, 43202, 47);
		}
		public static string CachedString942()
		{
			return StringTable.DecodedCache[942] ?? StringTable.DecodeAndCache(942, 43249, 32);
		}
		public static string CachedString943()
		{
			return StringTable.DecodedCache[943] ?? StringTable.DecodeAndCache(943, 43281, 47);
		}
		public static string CachedString944()
		{
			return StringTable.DecodedCache[944] ?? StringTable.DecodeAndCache(944, 43328, 34);
		}
		public static string CachedString945()
		{
			return StringTable.DecodedCache[945] ?? StringTable.DecodeAndCache(945, 43362, 14);
		}
		/// <summary>
		/// Ten positions from 43376 end at 43386.
		/// </summary>
		public static string CachedString946()
		{
			return StringTable.DecodedCache[946] ?? StringTable.DecodeAndCache(946, 43376, 10);
		}
		public static string CachedString947()
		{
			return StringTable.DecodedCache[947] ?? StringTable.DecodeAndCache(947, 43386, 15);
		}
		public static string CachedString948()
		{
			return StringTable.DecodedCache[948] ?? StringTable.DecodeAndCache(948, 43401, 14);
		}
		public static string CachedString949()
		{
			return StringTable.DecodedCache[949] ?? StringTable.DecodeAndCache(949, 43415, 15);
		}
		public static string CachedString950()
		{
			return StringTable.DecodedCache[950] ?? StringTable.DecodeAndCache(950, 43430, 14);
		}
		public static string CachedString951()
		{
			return StringTable.DecodedCache[951] ?? StringTable.DecodeAndCache(951, 43444, 14);
		}
		/// <summary>
		/// Only 3 positions from 43458; CachedString953 starts at 43461.
		/// </summary>
		public static string CachedString952()
		{
			return StringTable.DecodedCache[952] ?? StringTable.DecodeAndCache(952, 43458, 3);
		}
		public static string CachedString953()
		{
			return StringTable.DecodedCache[953] ?? StringTable.DecodeAndCache(953, 43461, 14);
		}
		/// <summary>
		/// 43475 + 86 = 43561, the start of CachedString955.
		/// </summary>
		public static string CachedString954()
		{
			return StringTable.DecodedCache[954] ?? StringTable.DecodeAndCache(954, 43475, 86);
		}
		public static string CachedString955()
		{
			return StringTable.DecodedCache[955] ?? StringTable.DecodeAndCache(955, 43561, 26);
		}
		public static string CachedString956()
		{
			return StringTable.DecodedCache[956] ?? StringTable.DecodeAndCache(956, 43587, 28);
		}
		public static string CachedString957()
		{
			return StringTable.DecodedCache[957] ?? StringTable.DecodeAndCache(957, 43615, 16);
		}
		/// <summary>
		/// Nine positions here, then 7 and 8 in the next two entries, move the start from 43631 to
		/// 43640, 43647 and 43655.
		/// </summary>
		public static string CachedString958()
		{
			return StringTable.DecodedCache[958] ?? StringTable.DecodeAndCache(958, 43631, 9);
		}
		public static string CachedString959()
		{
			return StringTable.DecodedCache[959] ?? StringTable.DecodeAndCache(959, 43640, 7);
		}
		public static string CachedString960()
		{
			return StringTable.DecodedCache[960] ?? StringTable.DecodeAndCache(960, 43647, 8);
		}
		/// <summary>
		/// Entries 961 and 962 each take 10: 43655 to 43665, then 43665 to 43675.
		/// </summary>
		public static string CachedString961()
		{
			return StringTable.DecodedCache[961] ?? StringTable.DecodeAndCache(961, 43655, 10);
		}
		public static string CachedString962()
		{
			return StringTable.DecodedCache[962] ?? StringTable.DecodeAndCache(962, 43665, 10);
		}
		public static string CachedString963()
		{
			return StringTable.DecodedCache[963] ?? StringTable.DecodeAndCache(963, 43675, 9);
		}
		/// <summary>
		/// Entries 963 through 965 each take 9, starting at 43675, 43684 and 43693.
		/// </summary>
		public static string CachedString964()
		{
			return StringTable.DecodedCache[964] ?? StringTable.DecodeAndCache(964, 43684, 9);
		}
		public static string CachedString965()
		{
			return StringTable.DecodedCache[965] ?? StringTable.DecodeAndCache(965, 43693, 9);
		}
		public static string CachedString966()
		{
			return StringTable.DecodedCache[966] ?? StringTable.DecodeAndCache(966, 43702, 13);
		}
		public static string CachedString967()
		{
			return StringTable.DecodedCache[967] ?? StringTable.DecodeAndCache(967, 43715, 12);
		}
		public static string CachedString968()
		{
			return StringTable.DecodedCache[968] ?? StringTable.DecodeAndCache(968, 43727, 9);
		}
		public static string CachedString969()
		{
			return StringTable.DecodedCache[969] ?? StringTable.DecodeAndCache(969, 43736, 10);
		}
		public static string CachedString970()
		{
			return StringTable.DecodedCache[970] ?? StringTable.DecodeAndCache(970, 43746, 12);
		}
		/// <summary>
		/// 43758 + 51 = 43809, the start of CachedString972.
		/// </summary>
		public static string CachedString971()
		{
			return StringTable.DecodedCache[971] ?? StringTable.DecodeAndCache(971, 43758, 51);
		}
		/// <summary>
		/// Count 134 from 43809 ends at 43943.
		/// </summary>
		public static string CachedString972()
		{
			return StringTable.DecodedCache[972] ?? StringTable.DecodeAndCache(972, 43809, 134);
		}
		public static string CachedString973()
		{
			return StringTable.DecodedCache[973] ?? StringTable.DecodeAndCache(973, 43943, 17);
		}
		/// <summary>
		/// 43960 + 116 = 44076, where CachedString975 begins.
		/// </summary>
		public static string CachedString974()
		{
			return StringTable.DecodedCache[974] ?? StringTable.DecodeAndCache(974, 43960, 116);
		}
		public static string CachedString975()
		{
			return StringTable.DecodedCache[975] ?? StringTable.DecodeAndCache(975, 44076, 71);
		}
		/// <summary>
		/// Count 80 from 44147 reaches 44227.
		/// </summary>
		public static string CachedString976()
		{
			return StringTable.DecodedCache[976] ?? StringTable.DecodeAndCache(976, 44147, 80);
		}
		/// <summary>
		/// Entries 977 and 978 share count 30: 44227 to 44257, then 44257 to 44287.
		/// </summary>
		public static string CachedString977()
		{
			return StringTable.DecodedCache[977] ?? StringTable.DecodeAndCache(977, 44227, 30);
		}
		public static string CachedString978()
		{
			return StringTable.DecodedCache[978] ?? StringTable.DecodeAndCache(978, 44257, 30);
		}
		/// <summary>
		/// Entries 979 and 980 share count 38: 44287 to 44325, then 44325 to 44363.
		/// </summary>
		public static string CachedString979()
		{
			return StringTable.DecodedCache[979] ?? StringTable.DecodeAndCache(979, 44287, 38);
		}
		public static string CachedString980()
		{
			return StringTable.DecodedCache[980] ?? StringTable.DecodeAndCache(980, 44325, 38);
		}
		/// <summary>
		/// 44363 + 102 = 44465, the start of CachedString982.
		/// </summary>
		public static string CachedString981()
		{
			return StringTable.DecodedCache[981] ?? StringTable.DecodeAndCache(981, 44363, 102);
		}
		public static string CachedString982()
		{
			return StringTable.DecodedCache[982] ?? StringTable.DecodeAndCache(982, 44465, 36);
		}
		public static string CachedString983()
		{
			return StringTable.DecodedCache[983] ?? StringTable.DecodeAndCache(983, 44501, 38);
		}
		public static string CachedString984()
		{
			return StringTable.DecodedCache[984] ?? StringTable.DecodeAndCache(984, 44539, 35);
		}
		/// <summary>
		/// Five positions from 44574 end at 44579.
		/// </summary>
		public static string CachedString985()
		{
			return StringTable.DecodedCache[985] ?? StringTable.DecodeAndCache(985, 44574, 5);
		}
		public static string CachedString986()
		{
			return StringTable.DecodedCache[986] ?? StringTable.DecodeAndCache(986, 44579, 53);
		}
		/// <summary>
		/// Count 64 from 44632 ends at 44696.
		/// </summary>
		public static string CachedString987()
		{
			return StringTable.DecodedCache[987] ?? StringTable.DecodeAndCache(987, 44632, 64);
		}
		public static string CachedString988()
		{
			return StringTable.DecodedCache[988] ?? StringTable.DecodeAndCache(988, 44696, 63);
		}
		public static string CachedString989()
		{
			return StringTable.DecodedCache[989] ?? StringTable.DecodeAndCache(989, 44759, 35);
		}
		/// <summary>
		/// 44794 + 61 = 44855, matching CachedString991.
		/// </summary>
		public static string CachedString990()
		{
			return StringTable.DecodedCache[990] ?? StringTable.DecodeAndCache(990, 44794, 61);
		}
		public static string CachedString991()
		{
			return StringTable.DecodedCache[991] ?? StringTable.DecodeAndCache(991, 44855, 41);
		}
		/// <summary>
		/// Count 70 from 44896 reaches 44966.
		/// </summary>
		public static string CachedString992()
		{
			return StringTable.DecodedCache[992] ?? StringTable.DecodeAndCache(992, 44896, 70);
		}
		public static string CachedString993()
		{
			return StringTable.DecodedCache[993] ?? StringTable.DecodeAndCache(993, 44966, 10);
		}
		public static string CachedString994()
		{
			return StringTable.DecodedCache[994] ?? StringTable.DecodeAndCache(994, 44976, 40);
		}
		public static string CachedString995()
		{
			return StringTable.DecodedCache[995] ?? StringTable.DecodeAndCache(995, 45016, 45);
		}
		public static string CachedString996()
		{
			return StringTable.DecodedCache[996] ?? StringTable.DecodeAndCache(996, 45061, 48);
		}
		/// <summary>
		/// 45109 + 67 = 45176, the start of CachedString998.
		/// </summary>
		public static string CachedString997()
		{
			return StringTable.DecodedCache[997] ?? StringTable.DecodeAndCache(997, 45109, 67);
		}
		public static string CachedString998()
		{
			return StringTable.DecodedCache[998] ?? StringTable.DecodeAndCache(998, 45176, 51);
		}
		public static string CachedString999()
		{
			return StringTable.DecodedCache[999] ?? StringTable.DecodeAndCache(999, 45227, 27);
		}
		/// <summary>
		/// Count 59 from 45254 ends at 45313.
		/// </summary>
		public static string CachedString1000()
		{
			return StringTable.DecodedCache[1000] ?? StringTable.DecodeAndCache(1000, 45254, 59);
		}
		public static string CachedString1001()
		{
			return StringTable.DecodedCache[1001] ?? StringTable.DecodeAndCache(1001, 45313, 33);
		}
		public static string CachedString1002()
		{
			return StringTable.DecodedCache[1002] ?? StringTable.DecodeAndCache(1002, 45346, 37);
		}
		public static string CachedString1003()
		{
			return StringTable.DecodedCache[1003] ?? StringTable.DecodeAndCache(1003, 45383, 33);
		}
		/// <summary>
		/// 45416 + 72 = 45488, where CachedString1005 starts.
		/// </summary>
		public static string CachedString1004()
		{
			return StringTable.DecodedCache[1004] ?? StringTable.DecodeAndCache(1004, 45416, 72);
		}
		public static string CachedString1005()
		{
			return StringTable.DecodedCache[1005] ?? StringTable.DecodeAndCache(1005, 45488, 23);
		}
		/// <summary>
		/// Count 83 from 45511 ends at 45594.
		/// </summary>
		public static string CachedString1006()
		{
			return StringTable.DecodedCache[1006] ?? StringTable.DecodeAndCache(1006, 45511, 83);
		}
		public static string CachedString1007()
		{
			return StringTable.DecodedCache[1007] ?? StringTable.DecodeAndCache(1007, 45594, 25);
		}
		/// <summary>
		/// 45619 + 100 = 45719, the start of CachedString1009.
		/// </summary>
		public static string CachedString1008()
		{
			return StringTable.DecodedCache[1008] ?? StringTable.DecodeAndCache(1008, 45619, 100);
		}
		/// <summary>
		/// Five positions from 45719 end at 45724.
		/// </summary>
		public static string CachedString1009()
		{
			return StringTable.DecodedCache[1009] ?? StringTable.DecodeAndCache(1009, 45719, 5);
		}
		public static string CachedString1010()
		{
			return StringTable.DecodedCache[1010] ?? StringTable.DecodeAndCache(1010, 45724, 7);
		}
		public static string CachedString1011()
		{
			return StringTable.DecodedCache[1011] ?? StringTable.DecodeAndCache(1011, 45731, 8);
		}
		public static string CachedString1012()
		{
			return StringTable.DecodedCache[1012] ?? StringTable.DecodeAndCache(1012, 45739, 46);
		}
		public static string CachedString1013()
		{
			return StringTable.DecodedCache[1013] ?? StringTable.DecodeAndCache(1013, 45785, 19);
		}
		/// <summary>
		/// Four positions from 45804 end at 45808.
		/// </summary>
		public static string CachedString1014()
		{
			return StringTable.DecodedCache[1014] ?? StringTable.DecodeAndCache(1014, 45804, 4);
		}
		public static string CachedString1015()
		{
			return StringTable.DecodedCache[1015] ?? StringTable.DecodeAndCache(1015, 45808, 6);
		}
		public static string CachedString1016()
		{
			return StringTable.DecodedCache[1016] ?? StringTable.DecodeAndCache(1016, 45814, 32);
		}
		/// <summary>
		/// Count 158 from 45846 ends at 46004, the start of CachedString1018.
		/// </summary>
		public static string CachedString1017()
		{
			return StringTable.DecodedCache[1017] ?? StringTable.DecodeAndCache(1017, 45846, 158);
		}
		/// <summary>
		/// 46004 + 111 = 46115.
		/// </summary>
		public static string CachedString1018()
		{
			return StringTable.DecodedCache[1018] ?? StringTable.DecodeAndCache(1018, 46004, 111);
		}
		public static string CachedString1019()
		{
			return StringTable.DecodedCache[1019] ?? StringTable.DecodeAndCache(1019, 46115, 33);
		}
		public static string CachedString1020()
		{
			return StringTable.DecodedCache[1020] ?? StringTable.DecodeAndCache(1020, 46148, 47);
		}
		/// <summary>
		/// Entries 1021 and 1022 take 4 each and 1023 takes 2, moving the start from 46195 to
		/// 46199, 46203 and 46205.
		/// </summary>
		public static string CachedString1021()
		{
			return StringTable.DecodedCache[1021] ?? StringTable.DecodeAndCache(1021, 46195, 4);
		}
		public static string CachedString1022()
		{
			return StringTable.DecodedCache[1022] ?? StringTable.DecodeAndCache(1022, 46199, 4);
		}
		public static string CachedString1023()
		{
			return StringTable.DecodedCache[1023] ?? StringTable.DecodeAndCache(1023, 46203, 2);
		}
		public static string CachedString1024()
		{
			return StringTable.DecodedCache[1024] ?? StringTable.DecodeAndCache(1024, 46205, 10);
		}
		public static string CachedString1025()
		{
			// 46215 + 76 = 46291, the start of CachedString1026.
			return StringTable.DecodedCache[1025] ?? StringTable.DecodeAndCache(1025, 46215, 76);
		}
		public static string CachedString1026()
		{
			return StringTable.DecodedCache[1026] ?? StringTable.DecodeAndCache(1026, 46291, 15);
		}
		public static string CachedString1027()
		{
			// Count 90 from 46306 reaches 46396.
			return StringTable.DecodedCache[1027] ?? StringTable.DecodeAndCache(1027, 46306, 90);
		}
		public static string CachedString1028()
		{
			return StringTable.DecodedCache[1028] ?? StringTable.DecodeAndCache(1028, 46396, 17);
		}
		public static string CachedString1029()
		{
			return StringTable.DecodedCache[1029] ?? StringTable.DecodeAndCache(1029, 46413, 38);
		}
		public static string CachedString1030()
		{
			return StringTable.DecodedCache[1030] ?? StringTable.DecodeAndCache(1030, 46451, 11);
		}
		/// <summary>
		/// Count 227 is one of the larger ranges: 46462 + 227 = 46689.
		/// </summary>
		public static string CachedString1031()
		{
			return StringTable.DecodedCache[1031] ?? StringTable.DecodeAndCache(1031, 46462, 227);
		}
		public static string CachedString1032()
		{
			return StringTable.DecodedCache[1032] ?? StringTable.DecodeAndCache(1032, 46689, 8);
		}
		public static string CachedString1033()
		{
			return StringTable.DecodedCache[1033] ?? StringTable.DecodeAndCache(1033, 46697, 30);
		}
		/// <summary>
		/// 46727 + 56 = 46783, where CachedString1035 starts.
		/// </summary>
		public static string CachedString1034()
		{
			return StringTable.DecodedCache[1034] ?? StringTable.DecodeAndCache(1034, 46727, 56);
		}
		public static string CachedString1035()
		{
			return StringTable.DecodedCache[1035] ?? StringTable.DecodeAndCache(1035, 46783, 18);
		}
		public static string CachedString1036()
		{
			return StringTable.DecodedCache[1036] ?? StringTable.DecodeAndCache(1036, 46801, 13);
		}
		public static string CachedString1037()
		{
			return StringTable.DecodedCache[1037] ?? StringTable.DecodeAndCache(1037, 46814, 9);
		}
		public static string CachedString1038()
		{
			return StringTable.DecodedCache[1038] ?? StringTable.DecodeAndCache(1038, 46823, 12);
		}
		public static string CachedString1039()
		{
			return StringTable.DecodedCache[1039] ?? StringTable.DecodeAndCache(1039, 46835, 8);
		}
		public static string CachedString1040()
		{
			return StringTable.DecodedCache[1040] ?? StringTable.DecodeAndCache(1040, 46843, 11);
		}
		/// <summary>
		/// Count 79 from 46854 ends at 46933.
		/// </summary>
		public static string CachedString1041()
		{
			return StringTable.DecodedCache[1041] ?? StringTable.DecodeAndCache(1041, 46854, 79);
		}
		public static string CachedString1042()
		{
			return StringTable.DecodedCache[1042] ?? StringTable.DecodeAndCache(1042, 46933, 12);
		}
		/// <summary>
		/// 46945 + 90 = 47035, the start of CachedString1044.
		/// </summary>
		public static string CachedString1043()
		{
			return StringTable.DecodedCache[1043] ?? StringTable.DecodeAndCache(1043, 46945, 90);
		}
		public static string CachedString1044()
		{
			return StringTable.DecodedCache[1044] ?? StringTable.DecodeAndCache(1044, 47035, 13);
		}
		public static string CachedString1045()
		{
			return StringTable.DecodedCache[1045] ?? StringTable.DecodeAndCache(1045, 47048, 16);
		}
		public static string CachedString1046()
		{
			return StringTable.DecodedCache[1046] ?? StringTable.DecodeAndCache(1046, 47064, 15);
		}
		public static string CachedString1047()
		{
			return StringTable.DecodedCache[1047] ?? StringTable.DecodeAndCache(1047, 47079, 13);
		}
		public static string CachedString1048()
		{
			return StringTable.DecodedCache[1048] ?? StringTable.DecodeAndCache(1048, 47092, 14);
		}
		public static string CachedString1049()
		{
			return StringTable.DecodedCache[1049] ?? StringTable.DecodeAndCache(1049, 47106, 21);
		}
		public static string CachedString1050()
		{
			return StringTable.DecodedCache[1050] ?? StringTable.DecodeAndCache(1050, 47127, 25);
		}
		/// <summary>
		/// Count 43 from 47152 reaches 47195.
		/// </summary>
		public static string CachedString1051()
		{
			return StringTable.DecodedCache[1051] ?? StringTable.DecodeAndCache(1051, 47152, 43);
		}
		public static string CachedString1052()
		{
			return StringTable.DecodedCache[1052] ?? StringTable.DecodeAndCache(1052, 47195, 6);
		}
		public static string CachedString1053()
		{
			return StringTable.DecodedCache[1053] ?? StringTable.DecodeAndCache(1053, 47201, 9);
		}
		public static string CachedString1054()
		{
			return StringTable.DecodedCache[1054] ?? StringTable.DecodeAndCache(1054, 47210, 10);
		}
		public static string CachedString1055()
		{
			return StringTable.DecodedCache[1055] ?? StringTable.DecodeAndCache(1055, 47220, 13);
		}
		/// <summary>
		/// 47233 + 68 = 47301, matching CachedString1057.
		/// </summary>
		public static string CachedString1056()
		{
			return StringTable.DecodedCache[1056] ?? StringTable.DecodeAndCache(1056, 47233, 68);
		}
		public static string CachedString1057()
		{
			return StringTable.DecodedCache[1057] ?? StringTable.DecodeAndCache(1057, 47301, 10);
		}
		public static string CachedString1058()
		{
			return StringTable.DecodedCache[1058] ?? StringTable.DecodeAndCache(1058, 47311, 11);
		}
		public static string CachedString1059()
		{
			return StringTable.DecodedCache[1059] ?? StringTable.DecodeAndCache(1059, 47322, 14);
		}
		public static string CachedString1060()
		{
			return StringTable.DecodedCache[1060] ?? StringTable.DecodeAndCache(1060, 47336, 11);
		}
		public static string CachedString1061()
		{
			return StringTable.DecodedCache[1061] ?? StringTable.DecodeAndCache(1061, 47347, 10);
		}
		public static string CachedString1062()
		{
			return StringTable.DecodedCache[1062] ?? StringTable.DecodeAndCache(1062, 47357, 11);
		}
		/// <summary>
		/// Count 133 from 47368 ends at 47501.
		/// </summary>
		public static string CachedString1063()
		{
			return StringTable.DecodedCache[1063] ?? StringTable.DecodeAndCache(1063, 47368, 133);
		}
		public static string CachedString1064()
		{
			return StringTable.DecodedCache[1064] ?? StringTable.DecodeAndCache(1064, 47501, 31);
		}
		public static string CachedString1065()
		{
			return StringTable.DecodedCache[1065] ?? StringTable.DecodeAndCache(1065, 47532, 23);
		}
		public static string CachedString1066()
		{
			return StringTable.DecodedCache[1066] ?? StringTable.DecodeAndCache(1066, 47555, 59);
		}
		/// <summary>
		/// 47614 + 54 = 47668, the start of CachedString1068.
		/// </summary>
		public static string CachedString1067()
		{
			return StringTable.DecodedCache[1067] ?? StringTable.DecodeAndCache(1067, 47614, 54);
		}
		public static string CachedString1068()
		{
			return StringTable.DecodedCache[1068] ?? StringTable.DecodeAndCache(1068, 47668, 31);
		}
		public static string CachedString1069()
		{
			return StringTable.DecodedCache[1069] ?? StringTable.DecodeAndCache(1069, 47699, 59);
		}
		public static string CachedString1070()
		{
			return StringTable.DecodedCache[1070] ?? StringTable.DecodeAndCache(1070, 47758, 65);
		}
		/// <summary>
		/// Count 104 from 47823 ends at 47927.
		/// </summary>
		public static string CachedString1071()
		{
			return StringTable.DecodedCache[1071] ?? StringTable.DecodeAndCache(1071, 47823, 104);
		}
		public static string CachedString1072()
		{
			return StringTable.DecodedCache[1072] ?? StringTable.DecodeAndCache(1072, 47927, 11);
		}
		public static string CachedString1073()
		{
			return StringTable.DecodedCache[1073] ?? StringTable.DecodeAndCache(1073, 47938, 40);
		}
		public static string CachedString1074()
		{
			return StringTable.DecodedCache[1074] ?? StringTable.DecodeAndCache(1074, 47978, 20);
		}
		public static string CachedString1075()
		{
			return StringTable.DecodedCache[1075] ?? StringTable.DecodeAndCache(1075, 47998, 52);
		}
		/// <summary>
		/// 48050 + 85 = 48135, where CachedString1077 begins.
		/// </summary>
		public static string CachedString1076()
		{
			return StringTable.DecodedCache[1076] ?? StringTable.DecodeAndCache(1076, 48050, 85);
		}
		public static string CachedString1077()
		{
			return StringTable.DecodedCache[1077] ?? StringTable.DecodeAndCache(1077, 48135, 75);
		}
		/// <summary>
		/// Count 110 from 48210 reaches 48320.
		/// </summary>
		public static string CachedString1078()
		{
			return StringTable.DecodedCache[1078] ?? StringTable.DecodeAndCache(1078, 48210, 110);
		}
		public static string CachedString1079()
		{
			return StringTable.DecodedCache[1079] ?? StringTable.DecodeAndCache(1079, 48320, 10);
		}
		public static string CachedString1080()
		{
			return StringTable.DecodedCache[1080] ?? StringTable.DecodeAndCache(1080, 48330, 7);
		}
		public static string CachedString1081()
		{
			return StringTable.DecodedCache[1081] ?? StringTable.DecodeAndCache(1081, 48337, 7);
		}
		public static string CachedString1082()
		{
			return StringTable.DecodedCache[1082] ?? StringTable.DecodeAndCache(1082, 48344, 9);
		}
		public static string CachedString1083()
		{
			return StringTable.DecodedCache[1083] ?? StringTable.DecodeAndCache(1083, 48353, 7);
		}
		public static string CachedString1084()
		{
			return StringTable.DecodedCache[1084] ?? StringTable.DecodeAndCache(1084, 48360, 10);
		}
		/// <summary>
		/// Count 1 is the smallest in the file: the range is just position 48370, and
		/// CachedString1086 starts at 48371.
		/// </summary>
		public static string CachedString1085()
		{
			return StringTable.DecodedCache[1085] ?? StringTable.DecodeAndCache(1085, 48370, 1);
		}
		public static string CachedString1086()
		{
			return StringTable.DecodedCache[1086] ?? StringTable.DecodeAndCache(1086, 48371, 19);
		}
		public static string CachedString1087()
		{
			return StringTable.DecodedCache[1087] ?? StringTable.DecodeAndCache(1087, 48390, 15);
		}
		/// <summary>
		/// 48405 + 76 = 48481, the start of CachedString1089.
		/// </summary>
		public static string CachedString1088()
		{
			return StringTable.DecodedCache[1088] ?? StringTable.DecodeAndCache(1088, 48405, 76);
		}
		public static string CachedString1089()
		{
			return StringTable.DecodedCache[1089] ?? StringTable.DecodeAndCache(1089, 48481, 38);
		}
		public static string CachedString1090()
		{
			return StringTable.DecodedCache[1090] ?? StringTable.DecodeAndCache(1090, 48519, 31);
		}
		public static string CachedString1091()
		{
			return StringTable.DecodedCache[1091] ?? StringTable.DecodeAndCache(1091, 48550, 44);
		}
		public static string CachedString1092()
		{
			return StringTable.DecodedCache[1092] ?? StringTable.DecodeAndCache(1092, 48594, 50);
		}
		/// <summary>
		/// Count 84 from 48644 ends at 48728.
		/// </summary>
		public static string CachedString1093()
		{
			return StringTable.DecodedCache[1093] ?? StringTable.DecodeAndCache(1093, 48644, 84);
		}
		public static string CachedString1094()
		{
			return StringTable.DecodedCache[1094] ?? StringTable.DecodeAndCache(1094, 48728, 19);
		}
		public static string CachedString1095()
		{
			return StringTable.DecodedCache[1095] ?? StringTable.DecodeAndCache(1095, 48747, 70);
		}
		public static string CachedString1096()
		{
			return StringTable.DecodedCache[1096] ?? StringTable.DecodeAndCache(1096, 48817, 34);
		}
		public static string CachedString1097()
		{
			return StringTable.DecodedCache[1097] ?? StringTable.DecodeAndCache(1097, 48851, 6);
		}
		public static string CachedString1098()
		{
			return StringTable.DecodedCache[1098] ?? StringTable.DecodeAndCache(1098, 48857, 23);
		}
		/// <summary>
		/// 48880 + 212 = 49092, the start of CachedString1100.
		/// </summary>
		public static string CachedString1099()
		{
			return StringTable.DecodedCache[1099] ?? StringTable.DecodeAndCache(1099, 48880, 212);
		}
		public static string CachedString1100()
		{
			return StringTable.DecodedCache[1100] ?? StringTable.DecodeAndCache(1100, 49092, 15);
		}
		/// <summary>
		/// Count 322 is the largest in the file: 49107 + 322 = 49429, the start of
		/// CachedString1102.
		/// </summary>
		public static string CachedString1101()
		{
			return StringTable.DecodedCache[1101] ?? StringTable.DecodeAndCache(1101, 49107, 322);
		}
		public static string CachedString1102()
		{
			return StringTable.DecodedCache[1102] ?? StringTable.DecodeAndCache(1102, 49429, 21);
		}
		/// <summary>
		/// 49450 + 164 = 49614, matching CachedString1104.
		/// </summary>
		public static string CachedString1103()
		{
			return StringTable.DecodedCache[1103] ?? StringTable.DecodeAndCache(1103, 49450, 164);
		}
		public static string CachedString1104()
		{
			return StringTable.DecodedCache[1104] ?? StringTable.DecodeAndCache(1104, 49614, 70);
		}
		/// <summary>
		/// Count 120 from 49684 ends at 49804.
		/// </summary>
		public static string CachedString1105()
		{
			return StringTable.DecodedCache[1105] ?? StringTable.DecodeAndCache(1105, 49684, 120);
		}
		public static string CachedString1106()
		{
			return StringTable.DecodedCache[1106] ?? StringTable.DecodeAndCache(1106, 49804, 16);
		}
		public static string CachedString1107()
		{
			return StringTable.DecodedCache[1107] ?? StringTable.DecodeAndCache(1107, 49820, 30);
		}
		public static string CachedString1108()
		{
			return StringTable.DecodedCache[1108] ?? StringTable.DecodeAndCache(1108, 49850, 35);
		}
		public static string CachedString1109()
		{
			return StringTable.DecodedCache[1109] ?? StringTable.DecodeAndCache(1109, 49885, 27);
		}
		public static string CachedString1110()
		{
			return StringTable.DecodedCache[1110] ?? StringTable.DecodeAndCache(1110, 49912, 22);
		}
		/// <summary>
		/// 49934 + 51 = 49985, the start of CachedString1112.
		/// </summary>
		public static string CachedString1111()
		{
			return StringTable.DecodedCache[1111] ?? StringTable.DecodeAndCache(1111, 49934, 51);
		}
		public static string CachedString1112()
		{
			return StringTable.DecodedCache[1112] ?? StringTable.DecodeAndCache(1112, 49985, 44);
		}
		public static string CachedString1113()
		{
			return StringTable.DecodedCache[1113] ?? StringTable.DecodeAndCache(1113, 50029, 48);
		}
		/// <summary>
		/// Count 94 from 50077 ends at 50171, the start of the final accessor.
		/// </summary>
		public static string CachedString1114()
		{
			return StringTable.DecodedCache[1114] ?? StringTable.DecodeAndCache(1114, 50077, 94);
		}
		/// <summary>
		/// The last accessor covers 17 positions from 50171, so the ranges in this file end at
		/// 50188. If DecodeAndCache returns null, that null is passed straight to the caller, since
		/// nothing here checks the result.
		/// </summary>
		public static string CachedString1115()
		{
			return StringTable.DecodedCache[1115] ?? StringTable.DecodeAndCache(1115, 50171, 17);
		}
	}
}
