namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// Each accessor reads its own slot and falls back to DecodeString with the same slot
        /// number, a start offset and a length. The first argument must match the index read from
        /// Cache, or the method reads one slot and decodes into another.
        /// </summary>
        public static string GetString748()
        {
            // Offsets run without gaps: 25924 + 19 = 25943, the start of slot 749. Changing one
            // length means shifting every later offset by the same amount.
            return Cache[748] ?? DecodeString(748, 25924, 19);
        }
        
        public static string GetString749()
        {
            // 25943 + 18 = 25961, so slot 750 begins where this one ends.
            return Cache[749] ?? DecodeString(749, 25943, 18);
        }
        
        public static string GetString750()
        {
            // Six units from 25961 reach 25967, the next start. That gap is the only link between
            // neighbouring slots.
            return Cache[750] ?? DecodeString(750, 25961, 6);
        }
        
        public static string GetString751()
        {
            return Cache[751] ?? DecodeString(751, 25967, 14);
        }
        
        public static string GetString752()
        {
            return Cache[752] ?? DecodeString(752, 25981, 8);
        }
        
        public static string GetString753()
        {
            return Cache[753] ?? DecodeString(753, 25989, 30);
        }
        
        public static string GetString754()
        {
            return Cache[754] ?? DecodeString(754, 26019, 49);
        }
        
        public static string GetString755()
        {
            return Cache[755] ?? DecodeString(755, 26068, 60);
        }
        
        public static string GetString756()
        {
            // A length of 1 is valid here. 26128 + 1 = 26129 is the next start, so single-unit
            // entries still advance the offset.
            return Cache[756] ?? DecodeString(756, 26128, 1);
        }
        
        public static string GetString757()
        {
            // Another single-unit slot, ending at 26130, where slot 758 starts.
            return Cache[757] ?? DecodeString(757, 26129, 1);
        }
        
        public static string GetString758()
        {
            return Cache[758] ?? DecodeString(758, 26130, 18);
        }
        
        public static string GetString759()
        {
            return Cache[759] ?? DecodeString(759, 26148, 22);
        }
        
        public static string GetString760()
        {
            return Cache[760] ?? DecodeString(760, 26170, 18);
        }
        
        public static string GetString761()
        {
            return Cache[761] ?? DecodeString(761, 26188, 19);
        }
        
        public static string GetString762()
        {
            return Cache[762] ?? DecodeString(762, 26207, 57);
        }
        
        public static string GetString763()
        {
            // This is one of the longer entries: 26264 + 95 = 26359, the start of slot 764.
            return Cache[763] ?? DecodeString(763, 26264, 95);
        }
        
        public static string GetString764()
        {
            return Cache[764] ?? DecodeString(764, 26359, 78);
        }
        
        public static string GetString765()
        {
            // 26437 + 96 = 26533. A wrong length here would misplace the start of slot 766 and
            // every slot after it.
            return Cache[765] ?? DecodeString(765, 26437, 96);
        }
        
        public static string GetString766()
        {
            return Cache[766] ?? DecodeString(766, 26533, 4);
        }
        
        public static string GetString767()
        {
            return Cache[767] ?? DecodeString(767, 26537, 25);
        }
        
        public static string GetString768()
        {
            return Cache[768] ?? DecodeString(768, 26562, 6);
        }
        
        public static string GetString769()
        {
            return Cache[769] ?? DecodeString(769, 26568, 5);
        }
        
        public static string GetString770()
        {
            return Cache[770] ?? DecodeString(770, 26573, 17);
        }
        
        public static string GetString771()
        {
            // Two units from 26590 end at 26592, which slot 772 uses with length 1, so 773 starts
            // at 26593.
            return Cache[771] ?? DecodeString(771, 26590, 2);
        }
        
        public static string GetString772()
        {
            return Cache[772] ?? DecodeString(772, 26592, 1);
        }
        
        public static string GetString773()
        {
            return Cache[773] ?? DecodeString(773, 26593, 25);
        }
        
        public static string GetString774()
        {
            return Cache[774] ?? DecodeString(774, 26618, 19);
        }
        
        public static string GetString775()
        {
            return Cache[775] ?? DecodeString(775, 26637, 28);
        }
        
        public static string GetString776()
        {
            return Cache[776] ?? DecodeString(776, 26665, 6);
        }
        
        public static string GetString777()
        {
            return Cache[777] ?? DecodeString(777, 26671, 26);
        }
        
        public static string GetString778()
        {
            return Cache[778] ?? DecodeString(778, 26697, 21);
        }
        
        public static string GetString779()
        {
            return Cache[779] ?? DecodeString(779, 26718, 17);
        }
        
        public static string GetString780()
        {
            return Cache[780] ?? DecodeString(780, 26735, 21);
        }
        
        public static string GetString781()
        {
            return Cache[781] ?? DecodeString(781, 26756, 5);
        }
        
        public static string GetString782()
        {
            return Cache[782] ?? DecodeString(782, 26761, 8);
        }
        
        public static string GetString783()
        {
            return Cache[783] ?? DecodeString(783, 26769, 7);
        }
        
        public static string GetString784()
        {
            return Cache[784] ?? DecodeString(784, 26776, 4);
        }
        
        public static string GetString785()
        {
            return Cache[785] ?? DecodeString(785, 26780, 3);
        }
        
        public static string GetString786()
        {
            return Cache[786] ?? DecodeString(786, 26783, 8);
        }
        
        public static string GetString787()
        {
            return Cache[787] ?? DecodeString(787, 26791, 3);
        }

        /// <summary>
        /// The expression-bodied form behaves the same as the block form. 26794 + 32 = 26826 is
        /// where slot 789 begins.
        /// </summary>
        public static string GetString788() => Cache[788] ?? DecodeString(788, 26794, 32);
        

        public static string GetString789()
        {
            return Cache[789] ?? DecodeString(789, 26826, 18);
        }

        /// <summary>
        /// Slots 790 through 796 each span 4 units, from 26844 up to 26872. Slot 797 starts at
        /// 26872 with length 10.
        /// </summary>
        public static string GetString790() => Cache[790] ?? DecodeString(790, 26844, 4);
        

        public static string GetString791()
        {
            // This slot continues the run of four-unit entries: 26848 to 26852.
            return Cache[791] ?? DecodeString(791, 26848, 4);
        }
        
        public static string GetString792()
        {
            return Cache[792] ?? DecodeString(792, 26852, 4);
        }
        
        public static string GetString793()
        {
            return Cache[793] ?? DecodeString(793, 26856, 4);
        }
        
        public static string GetString794()
        {
            return Cache[794] ?? DecodeString(794, 26860, 4);
        }
        
        public static string GetString795()
        {
            return Cache[795] ?? DecodeString(795, 26864, 4);
        }
        
        public static string GetString796()
        {
            return Cache[796] ?? DecodeString(796, 26868, 4);
        }
        
        public static string GetString797()
        {
            return Cache[797] ?? DecodeString(797, 26872, 10);
        }
        
        public static string GetString798()
        {
            // A single unit at 26882, so slot 799 starts at 26883.
            return Cache[798] ?? DecodeString(798, 26882, 1);
        }
        

        public static string GetString799()
        {
            return Cache[799] ?? DecodeString(799, 26883, 5);
        }
        
        public static string GetString800()
        {
            return Cache[800] ?? DecodeString(800, 26888, 16);
        }
        
        public static string GetString801()
        {
            return Cache[801] ?? DecodeString(801, 26904, 25);
        }

        /// <summary>
        /// 26929 + 4 = 26933, the start of slot 803.
        /// </summary>
        public static string GetString802() => Cache[802] ?? DecodeString(802, 26929, 4);
        

        public static string GetString803()
        {
            return Cache[803] ?? DecodeString(803, 26933, 8);
        }
        
        public static string GetString804()
        {
            return Cache[804] ?? DecodeString(804, 26941, 15);
        }
        
        public static string GetString805()
        {
            // This one-unit slot at 26956 sits between 26941 + 15 and slot 806 at 26957.
            return Cache[805] ?? DecodeString(805, 26956, 1);
        }
        
        public static string GetString806()
        {
            return Cache[806] ?? DecodeString(806, 26957, 23);
        }
        
        public static string GetString807()
        {
            return Cache[807] ?? DecodeString(807, 26980, 9);
        }
        
        public static string GetString808()
        {
            return Cache[808] ?? DecodeString(808, 26989, 27);
        }
        
        public static string GetString809()
        {
            return Cache[809] ?? DecodeString(809, 27016, 11);
        }
        
        public static string GetString810()
        {
            return Cache[810] ?? DecodeString(810, 27027, 48);
        }
        
        public static string GetString811()
        {
            return Cache[811] ?? DecodeString(811, 27075, 15);
        }
        
        public static string GetString812()
        {
            return Cache[812] ?? DecodeString(812, 27090, 27);
        }
        
        public static string GetString813()
        {
            return Cache[813] ?? DecodeString(813, 27117, 8);
        }
        
        public static string GetString814()
        {
            return Cache[814] ?? DecodeString(814, 27125, 14);
        }
        
        public static string GetString815()
        {
            return Cache[815] ?? DecodeString(815, 27139, 7);
        }
        
        public static string GetString816()
        {
            return Cache[816] ?? DecodeString(816, 27146, 12);
        }
        
        public static string GetString817()
        {
            return Cache[817] ?? DecodeString(817, 27158, 9);
        }
        
        public static string GetString818()
        {
            return Cache[818] ?? DecodeString(818, 27167, 8);
        }
        
        public static string GetString819()
        {
            return Cache[819] ?? DecodeString(819, 27175, 11);
        }
        
        public static string GetString820()
        {
            return Cache[820] ?? DecodeString(820, 27186, 11);
        }
        
        public static string GetString821()
        {
            return Cache[821] ?? DecodeString(821, 27197, 27);
        }
        
        public static string GetString822()
        {
            return Cache[822] ?? DecodeString(822, 27224, 12);
        }
        
        public static string GetString823()
        {
            return Cache[823] ?? DecodeString(823, 27236, 14);
        }
        
        public static string GetString824()
        {
            return Cache[824] ?? DecodeString(824, 27250, 6);
        }
        
        public static string GetString825()
        {
            // 27256 + 46 = 27302. Inserting a new slot in the middle of the table would require
            // renumbering the offsets of all later entries.
            return Cache[825] ?? DecodeString(825, 27256, 46);
        }
        
        public static string GetString826()
        {
            return Cache[826] ?? DecodeString(826, 27302, 8);
        }
        
        public static string GetString827()
        {
            return Cache[827] ?? DecodeString(827, 27310, 14);
        }
        
        public static string GetString828()
        {
            return Cache[828] ?? DecodeString(828, 27324, 13);
        }
        
        public static string GetString829()
        {
            return Cache[829] ?? DecodeString(829, 27337, 50);
        }
        
        public static string GetString830()
        {
            return Cache[830] ?? DecodeString(830, 27387, 9);
        }
        
        public static string GetString831()
        {
            return Cache[831] ?? DecodeString(831, 27396, 6);
        }
        
        public static string GetString832()
        {
            return Cache[832] ?? DecodeString(832, 27402, 10);
        }
        
        public static string GetString833()
        {
            return Cache[833] ?? DecodeString(833, 27412, 11);
        }
        
        public static string GetString834()
        {
            return Cache[834] ?? DecodeString(834, 27423, 17);
        }
        
        public static string GetString835()
        {
            return Cache[835] ?? DecodeString(835, 27440, 21);
        }
        
        public static string GetString836()
        {
            // Slots 836 to 838 each take 7 units: 27461, 27468, 27475, then 27482 for slot 839.
            return Cache[836] ?? DecodeString(836, 27461, 7);
        }
        
        public static string GetString837()
        {
            return Cache[837] ?? DecodeString(837, 27468, 7);
        }
        
        public static string GetString838()
        {
            return Cache[838] ?? DecodeString(838, 27475, 7);
        }
        
        public static string GetString839()
        {
            return Cache[839] ?? DecodeString(839, 27482, 6);
        }
        
        public static string GetString840()
        {
            return Cache[840] ?? DecodeString(840, 27488, 13);
        }
        
        public static string GetString841()
        {
            return Cache[841] ?? DecodeString(841, 27501, 31);
        }
        
        public static string GetString842()
        {
            // 27532 + 69 = 27601, the start of slot 843.
            return Cache[842] ?? DecodeString(842, 27532, 69);
        }
        
        public static string GetString843()
        {
            return Cache[843] ?? DecodeString(843, 27601, 23);
        }
        
        public static string GetString844()
        {
            // Two-unit slots 844 and 845 cover 27624 to 27628.
            return Cache[844] ?? DecodeString(844, 27624, 2);
        }
        

        public static string GetString845()
        {
            return Cache[845] ?? DecodeString(845, 27626, 2);
        }
        
        public static string GetString846()
        {
            return Cache[846] ?? DecodeString(846, 27628, 11);
        }
        
        public static string GetString847()
        {
            return Cache[847] ?? DecodeString(847, 27639, 4);
        }
        
        public static string GetString848()
        {
            return Cache[848] ?? DecodeString(848, 27643, 16);
        }

        /// <summary>
        /// This is the last slot in this part of the table. It covers the single unit at 27659, so
        /// any slot that follows would start at 27660.
        /// </summary>
        public static string GetString849() => Cache[849] ?? DecodeString(849, 27659, 1);
    }
}
