/*
 * Returns strings 748 through 936 of the shared static StringTable, one accessor per index. Each
 * accessor reads its own slot of the static CachedStrings array. When that slot holds a non-null
 * string, the accessor returns it at once; otherwise it calls DecodeString with the same index and
 * two integers, and returns whatever that call returns. No accessor here writes to CachedStrings,
 * so whether a later call finds the slot filled depends on DecodeString or other members of the
 * partial class. For each accessor after the first, the second argument equals the previous
 * accessor's second argument plus its third, so the pairs form one unbroken chain from 19035 to
 * 22166.
 */
namespace Support.Text
{
    internal partial class StringTable
    {
        /// <summary>
        /// Index 748 is the lowest index these accessors serve, and its second argument, 19035,
        /// starts the chain that every later accessor continues. The ?? operator evaluates
        /// DecodeString only when CachedStrings[748] is null, so a filled slot never triggers the
        /// call.
        /// </summary>
        public static string CachedString748()
        {
            // One step of the chain: 19035 + 38 = 19073, which is the second argument
            // CachedString749 passes. The same sum links each pair of neighbouring accessors
            // below, up to the last one.
            return CachedStrings[748] ?? DecodeString(748, 19035, 38);
        }

        /// <summary>
        /// The first argument to DecodeString is always the same number as the array index the
        /// accessor reads. This keeps the slot that is checked and the index passed to DecodeString
        /// the same. Any new accessor has to repeat the number in both places.
        /// </summary>
        public static string CachedString749()
        {
            // 19073 + 36 = 19109, the second argument of CachedString750. If the third argument
            // here changed, every later second argument would stop matching this sum.
            return CachedStrings[749] ?? DecodeString(749, 19073, 36);
        }

        /// <summary>
        /// No lock surrounds the null check and the decode call. Two threads that both find slot
        /// 750 null will each call DecodeString, and each thread returns the result of its own
        /// call.
        /// </summary>
        public static string CachedString750()
        {
            // If DecodeString returns null for index 750, the accessor returns null as well. The
            // ?? operator adds no fallback beyond that one call.
            return CachedStrings[750] ?? DecodeString(750, 19109, 26);
        }

        public static string CachedString751()
        {
            return CachedStrings[751] ?? DecodeString(751, 19135, 23);
        }

        public static string CachedString752()
        {
            return CachedStrings[752] ?? DecodeString(752, 19158, 23);
        }

        public static string CachedString753()
        {
            return CachedStrings[753] ?? DecodeString(753, 19181, 33);
        }

        public static string CachedString754()
        {
            return CachedStrings[754] ?? DecodeString(754, 19214, 35);
        }

        public static string CachedString755()
        {
            return CachedStrings[755] ?? DecodeString(755, 19249, 27);
        }

        /// <summary>
        /// Index 756 passes a third argument of 4, as do 758 and 759. Its second argument, 19276,
        /// equals 19249 + 27, carried over from CachedString755.
        /// </summary>
        public static string CachedString756()
        {
            return CachedStrings[756] ?? DecodeString(756, 19276, 4);
        }

        public static string CachedString757()
        {
            return CachedStrings[757] ?? DecodeString(757, 19280, 24);
        }

        public static string CachedString758()
        {
            // 19304 follows from 19280 + 24 (CachedString757). After this, 19304 + 4 = 19308 gives
            // the second argument of CachedString759.
            return CachedStrings[758] ?? DecodeString(758, 19304, 4);
        }

        public static string CachedString759()
        {
            return CachedStrings[759] ?? DecodeString(759, 19308, 4);
        }

        public static string CachedString760()
        {
            return CachedStrings[760] ?? DecodeString(760, 19312, 9);
        }

        public static string CachedString761()
        {
            return CachedStrings[761] ?? DecodeString(761, 19321, 10);
        }

        public static string CachedString762()
        {
            return CachedStrings[762] ?? DecodeString(762, 19331, 10);
        }

        public static string CachedString763()
        {
            return CachedStrings[763] ?? DecodeString(763, 19341, 12);
        }

        public static string CachedString764()
        {
            // 19353 = 19341 + 12, from CachedString763. A third argument of 7 here moves
            // CachedString765 to 19360.
            return CachedStrings[764] ?? DecodeString(764, 19353, 7);
        }

        public static string CachedString765()
        {
            return CachedStrings[765] ?? DecodeString(765, 19360, 12);
        }

        public static string CachedString766()
        {
            return CachedStrings[766] ?? DecodeString(766, 19372, 15);
        }

        public static string CachedString767()
        {
            return CachedStrings[767] ?? DecodeString(767, 19387, 11);
        }

        public static string CachedString768()
        {
            return CachedStrings[768] ?? DecodeString(768, 19398, 12);
        }

        public static string CachedString769()
        {
            return CachedStrings[769] ?? DecodeString(769, 19410, 16);
        }

        public static string CachedString770()
        {
            return CachedStrings[770] ?? DecodeString(770, 19426, 8);
        }

        public static string CachedString771()
        {
            return CachedStrings[771] ?? DecodeString(771, 19434, 11);
        }

        public static string CachedString772()
        {
            return CachedStrings[772] ?? DecodeString(772, 19445, 13);
        }

        public static string CachedString773()
        {
            return CachedStrings[773] ?? DecodeString(773, 19458, 18);
        }

        public static string CachedString774()
        {
            // Index 774 passes one of the larger third arguments, 57. Its second argument, 19476,
            // is 19458 + 18 from CachedString773, and 19476 + 57 = 19533 gives CachedString775.
            return CachedStrings[774] ?? DecodeString(774, 19476, 57);
        }

        public static string CachedString775()
        {
            return CachedStrings[775] ?? DecodeString(775, 19533, 51);
        }

        public static string CachedString776()
        {
            return CachedStrings[776] ?? DecodeString(776, 19584, 43);
        }

        public static string CachedString777()
        {
            return CachedStrings[777] ?? DecodeString(777, 19627, 41);
        }

        public static string CachedString778()
        {
            // A third argument of 3 at 19668, which is 19627 + 41 from CachedString777.
            // CachedString779 therefore starts at 19671.
            return CachedStrings[778] ?? DecodeString(778, 19668, 3);
        }

        public static string CachedString779()
        {
            return CachedStrings[779] ?? DecodeString(779, 19671, 6);
        }

        public static string CachedString780()
        {
            return CachedStrings[780] ?? DecodeString(780, 19677, 9);
        }

        public static string CachedString781()
        {
            return CachedStrings[781] ?? DecodeString(781, 19686, 14);
        }

        public static string CachedString782()
        {
            return CachedStrings[782] ?? DecodeString(782, 19700, 19);
        }

        public static string CachedString783()
        {
            return CachedStrings[783] ?? DecodeString(783, 19719, 17);
        }

        public static string CachedString784()
        {
            return CachedStrings[784] ?? DecodeString(784, 19736, 4);
        }

        public static string CachedString785()
        {
            return CachedStrings[785] ?? DecodeString(785, 19740, 23);
        }

        public static string CachedString786()
        {
            return CachedStrings[786] ?? DecodeString(786, 19763, 7);
        }

        public static string CachedString787()
        {
            return CachedStrings[787] ?? DecodeString(787, 19770, 8);
        }

        public static string CachedString788()
        {
            // Index 788 passes the smallest third argument in this range, 1, and 800 and 804 also
            // pass 1. Its second argument, 19778, is 19770 + 8, so CachedString789 continues at
            // 19779.
            return CachedStrings[788] ?? DecodeString(788, 19778, 1);
        }

        public static string CachedString789()
        {
            return CachedStrings[789] ?? DecodeString(789, 19779, 6);
        }

        public static string CachedString790()
        {
            return CachedStrings[790] ?? DecodeString(790, 19785, 7);
        }

        public static string CachedString791()
        {
            return CachedStrings[791] ?? DecodeString(791, 19792, 15);
        }

        public static string CachedString792()
        {
            return CachedStrings[792] ?? DecodeString(792, 19807, 10);
        }

        public static string CachedString793()
        {
            return CachedStrings[793] ?? DecodeString(793, 19817, 9);
        }

        public static string CachedString794()
        {
            return CachedStrings[794] ?? DecodeString(794, 19826, 16);
        }

        public static string CachedString795()
        {
            return CachedStrings[795] ?? DecodeString(795, 19842, 16);
        }

        public static string CachedString796()
        {
            return CachedStrings[796] ?? DecodeString(796, 19858, 13);
        }

        public static string CachedString797()
        {
            return CachedStrings[797] ?? DecodeString(797, 19871, 11);
        }

        public static string CachedString798()
        {
            return CachedStrings[798] ?? DecodeString(798, 19882, 19);
        }

        public static string CachedString799()
        {
            return CachedStrings[799] ?? DecodeString(799, 19901, 7);
        }

        public static string CachedString800()
        {
            // 19908 = 19901 + 7 from CachedString799. With a third argument of 1, CachedString801
            // continues at 19909.
            return CachedStrings[800] ?? DecodeString(800, 19908, 1);
        }

        public static string CachedString801()
        {
            // Indices 801, 802 and 803 each pass a third argument of 2, so their second arguments
            // step 19909, 19911, 19913. 19913 + 2 = 19915 then feeds CachedString804.
            return CachedStrings[801] ?? DecodeString(801, 19909, 2);
        }

        public static string CachedString802()
        {
            return CachedStrings[802] ?? DecodeString(802, 19911, 2);
        }

        public static string CachedString803()
        {
            return CachedStrings[803] ?? DecodeString(803, 19913, 2);
        }

        public static string CachedString804()
        {
            // Another third argument of 1, at 19915. The next second argument is therefore 19916
            // for CachedString805.
            return CachedStrings[804] ?? DecodeString(804, 19915, 1);
        }

        public static string CachedString805()
        {
            return CachedStrings[805] ?? DecodeString(805, 19916, 6);
        }

        public static string CachedString806()
        {
            return CachedStrings[806] ?? DecodeString(806, 19922, 11);
        }

        public static string CachedString807()
        {
            return CachedStrings[807] ?? DecodeString(807, 19933, 15);
        }

        public static string CachedString808()
        {
            return CachedStrings[808] ?? DecodeString(808, 19948, 18);
        }

        public static string CachedString809()
        {
            return CachedStrings[809] ?? DecodeString(809, 19966, 16);
        }

        public static string CachedString810()
        {
            return CachedStrings[810] ?? DecodeString(810, 19982, 14);
        }

        public static string CachedString811()
        {
            return CachedStrings[811] ?? DecodeString(811, 19996, 16);
        }

        public static string CachedString812()
        {
            return CachedStrings[812] ?? DecodeString(812, 20012, 18);
        }

        public static string CachedString813()
        {
            return CachedStrings[813] ?? DecodeString(813, 20030, 7);
        }

        public static string CachedString814()
        {
            return CachedStrings[814] ?? DecodeString(814, 20037, 10);
        }

        public static string CachedString815()
        {
            return CachedStrings[815] ?? DecodeString(815, 20047, 13);
        }

        public static string CachedString816()
        {
            // 20060 = 20047 + 13 from CachedString815. A third argument of 74 carries
            // CachedString817 to 20134.
            return CachedStrings[816] ?? DecodeString(816, 20060, 74);
        }

        public static string CachedString817()
        {
            return CachedStrings[817] ?? DecodeString(817, 20134, 38);
        }

        public static string CachedString818()
        {
            return CachedStrings[818] ?? DecodeString(818, 20172, 8);
        }

        public static string CachedString819()
        {
            return CachedStrings[819] ?? DecodeString(819, 20180, 12);
        }

        public static string CachedString820()
        {
            return CachedStrings[820] ?? DecodeString(820, 20192, 19);
        }

        public static string CachedString821()
        {
            return CachedStrings[821] ?? DecodeString(821, 20211, 12);
        }

        public static string CachedString822()
        {
            return CachedStrings[822] ?? DecodeString(822, 20223, 15);
        }

        public static string CachedString823()
        {
            return CachedStrings[823] ?? DecodeString(823, 20238, 22);
        }

        public static string CachedString824()
        {
            // Indices 824, 825 and 826 pass third arguments of 2, 3 and 4, giving second arguments
            // 20260, 20262 and 20265. CachedString827 then starts at 20269.
            return CachedStrings[824] ?? DecodeString(824, 20260, 2);
        }

        public static string CachedString825()
        {
            return CachedStrings[825] ?? DecodeString(825, 20262, 3);
        }

        public static string CachedString826()
        {
            return CachedStrings[826] ?? DecodeString(826, 20265, 4);
        }

        public static string CachedString827()
        {
            // 20269 + 36 = 20305, the second argument of CachedString828. The small values that
            // follow (2, 3, 8) step it to 20307, 20310 and 20318.
            return CachedStrings[827] ?? DecodeString(827, 20269, 36);
        }

        public static string CachedString828()
        {
            return CachedStrings[828] ?? DecodeString(828, 20305, 2);
        }

        public static string CachedString829()
        {
            return CachedStrings[829] ?? DecodeString(829, 20307, 3);
        }

        public static string CachedString830()
        {
            return CachedStrings[830] ?? DecodeString(830, 20310, 8);
        }

        public static string CachedString831()
        {
            return CachedStrings[831] ?? DecodeString(831, 20318, 5);
        }

        public static string CachedString832()
        {
            return CachedStrings[832] ?? DecodeString(832, 20323, 7);
        }

        public static string CachedString833()
        {
            return CachedStrings[833] ?? DecodeString(833, 20330, 9);
        }

        public static string CachedString834()
        {
            return CachedStrings[834] ?? DecodeString(834, 20339, 15);
        }

        public static string CachedString835()
        {
            return CachedStrings[835] ?? DecodeString(835, 20354, 3);
        }

        public static string CachedString836()
        {
            // 20357 = 20354 + 3 from CachedString835. The third argument of 31 sets
            // CachedString837 at 20388.
            return CachedStrings[836] ?? DecodeString(836, 20357, 31);
        }

        public static string CachedString837()
        {
            return CachedStrings[837] ?? DecodeString(837, 20388, 20);
        }

        public static string CachedString838()
        {
            // Index 838 passes the largest third argument in this range, 95. 20408 + 95 = 20503,
            // which is the second argument of CachedString839.
            return CachedStrings[838] ?? DecodeString(838, 20408, 95);
        }

        public static string CachedString839()
        {
            return CachedStrings[839] ?? DecodeString(839, 20503, 21);
        }

        public static string CachedString840()
        {
            return CachedStrings[840] ?? DecodeString(840, 20524, 11);
        }

        public static string CachedString841()
        {
            return CachedStrings[841] ?? DecodeString(841, 20535, 6);
        }

        public static string CachedString842()
        {
            return CachedStrings[842] ?? DecodeString(842, 20541, 5);
        }

        public static string CachedString843()
        {
            return CachedStrings[843] ?? DecodeString(843, 20546, 8);
        }

        public static string CachedString844()
        {
            return CachedStrings[844] ?? DecodeString(844, 20554, 14);
        }

        public static string CachedString845()
        {
            return CachedStrings[845] ?? DecodeString(845, 20568, 4);
        }

        public static string CachedString846()
        {
            return CachedStrings[846] ?? DecodeString(846, 20572, 11);
        }

        public static string CachedString847()
        {
            return CachedStrings[847] ?? DecodeString(847, 20583, 9);
        }

        public static string CachedString848()
        {
            return CachedStrings[848] ?? DecodeString(848, 20592, 18);
        }

        public static string CachedString849()
        {
            return CachedStrings[849] ?? DecodeString(849, 20610, 6);
        }

        public static string CachedString850()
        {
            return CachedStrings[850] ?? DecodeString(850, 20616, 15);
        }

        public static string CachedString851()
        {
            return CachedStrings[851] ?? DecodeString(851, 20631, 20);
        }

        public static string CachedString852()
        {
            return CachedStrings[852] ?? DecodeString(852, 20651, 17);
        }

        public static string CachedString853()
        {
            return CachedStrings[853] ?? DecodeString(853, 20668, 44);
        }

        public static string CachedString854()
        {
            // 20712 = 20668 + 44 from CachedString853. The third argument of 92 advances the chain
            // to 20804 for CachedString855.
            return CachedStrings[854] ?? DecodeString(854, 20712, 92);
        }

        public static string CachedString855()
        {
            // 20804 + 64 = 20868, the second argument of CachedString856. This is the third of
            // three large third arguments in a row: 44, 92, 64.
            return CachedStrings[855] ?? DecodeString(855, 20804, 64);
        }

        public static string CachedString856()
        {
            return CachedStrings[856] ?? DecodeString(856, 20868, 9);
        }

        public static string CachedString857()
        {
            return CachedStrings[857] ?? DecodeString(857, 20877, 24);
        }

        public static string CachedString858()
        {
            return CachedStrings[858] ?? DecodeString(858, 20901, 26);
        }

        public static string CachedString859()
        {
            return CachedStrings[859] ?? DecodeString(859, 20927, 25);
        }

        public static string CachedString860()
        {
            // A third argument of 2 at 20952, which is 20927 + 25. CachedString861 continues at
            // 20954.
            return CachedStrings[860] ?? DecodeString(860, 20952, 2);
        }

        public static string CachedString861()
        {
            return CachedStrings[861] ?? DecodeString(861, 20954, 55);
        }

        public static string CachedString862()
        {
            return CachedStrings[862] ?? DecodeString(862, 21009, 26);
        }

        public static string CachedString863()
        {
            // 21035 = 21009 + 26 from CachedString862. Adding 66 gives 21101 for CachedString864.
            return CachedStrings[863] ?? DecodeString(863, 21035, 66);
        }

        public static string CachedString864()
        {
            return CachedStrings[864] ?? DecodeString(864, 21101, 34);
        }

        public static string CachedString865()
        {
            return CachedStrings[865] ?? DecodeString(865, 21135, 57);
        }

        public static string CachedString866()
        {
            return CachedStrings[866] ?? DecodeString(866, 21192, 22);
        }

        public static string CachedString867()
        {
            return CachedStrings[867] ?? DecodeString(867, 21214, 8);
        }

        public static string CachedString868()
        {
            return CachedStrings[868] ?? DecodeString(868, 21222, 19);
        }

        public static string CachedString869()
        {
            // Index 869 passes a third argument of 87. 21241 + 87 = 21328, the second argument of
            // CachedString870.
            return CachedStrings[869] ?? DecodeString(869, 21241, 87);
        }

        public static string CachedString870()
        {
            return CachedStrings[870] ?? DecodeString(870, 21328, 19);
        }

        public static string CachedString871()
        {
            return CachedStrings[871] ?? DecodeString(871, 21347, 22);
        }

        public static string CachedString872()
        {
            return CachedStrings[872] ?? DecodeString(872, 21369, 12);
        }

        public static string CachedString873()
        {
            return CachedStrings[873] ?? DecodeString(873, 21381, 40);
        }

        public static string CachedString874()
        {
            return CachedStrings[874] ?? DecodeString(874, 21421, 8);
        }

        public static string CachedString875()
        {
            return CachedStrings[875] ?? DecodeString(875, 21429, 9);
        }

        public static string CachedString876()
        {
            return CachedStrings[876] ?? DecodeString(876, 21438, 18);
        }

        public static string CachedString877()
        {
            return CachedStrings[877] ?? DecodeString(877, 21456, 6);
        }

        public static string CachedString878()
        {
            // 21462 = 21456 + 6 from CachedString877. A third argument of 41 moves CachedString879
            // to 21503.
            return CachedStrings[878] ?? DecodeString(878, 21462, 41);
        }

        public static string CachedString879()
        {
            return CachedStrings[879] ?? DecodeString(879, 21503, 5);
        }

        public static string CachedString880()
        {
            return CachedStrings[880] ?? DecodeString(880, 21508, 35);
        }

        public static string CachedString881()
        {
            // 21543 = 21508 + 35 from CachedString880. Adding 46 gives 21589, where
            // CachedString882 passes a third argument of 3.
            return CachedStrings[881] ?? DecodeString(881, 21543, 46);
        }

        public static string CachedString882()
        {
            return CachedStrings[882] ?? DecodeString(882, 21589, 3);
        }

        public static string CachedString883()
        {
            return CachedStrings[883] ?? DecodeString(883, 21592, 8);
        }

        public static string CachedString884()
        {
            return CachedStrings[884] ?? DecodeString(884, 21600, 11);
        }

        public static string CachedString885()
        {
            return CachedStrings[885] ?? DecodeString(885, 21611, 8);
        }

        public static string CachedString886()
        {
            return CachedStrings[886] ?? DecodeString(886, 21619, 9);
        }

        public static string CachedString887()
        {
            return CachedStrings[887] ?? DecodeString(887, 21628, 9);
        }

        public static string CachedString888()
        {
            return CachedStrings[888] ?? DecodeString(888, 21637, 5);
        }

        public static string CachedString889()
        {
            return CachedStrings[889] ?? DecodeString(889, 21642, 12);
        }

        public static string CachedString890()
        {
            return CachedStrings[890] ?? DecodeString(890, 21654, 20);
        }

        public static string CachedString891()
        {
            return CachedStrings[891] ?? DecodeString(891, 21674, 16);
        }

        public static string CachedString892()
        {
            return CachedStrings[892] ?? DecodeString(892, 21690, 17);
        }

        public static string CachedString893()
        {
            return CachedStrings[893] ?? DecodeString(893, 21707, 10);
        }

        public static string CachedString894()
        {
            return CachedStrings[894] ?? DecodeString(894, 21717, 19);
        }

        public static string CachedString895()
        {
            return CachedStrings[895] ?? DecodeString(895, 21736, 11);
        }

        public static string CachedString896()
        {
            return CachedStrings[896] ?? DecodeString(896, 21747, 15);
        }

        public static string CachedString897()
        {
            return CachedStrings[897] ?? DecodeString(897, 21762, 15);
        }

        public static string CachedString898()
        {
            return CachedStrings[898] ?? DecodeString(898, 21777, 14);
        }

        public static string CachedString899()
        {
            return CachedStrings[899] ?? DecodeString(899, 21791, 9);
        }

        public static string CachedString900()
        {
            // 21800 = 21791 + 9 from CachedString899. Indices 900 and 901 both pass 10, so
            // CachedString902 starts at 21820.
            return CachedStrings[900] ?? DecodeString(900, 21800, 10);
        }

        public static string CachedString901()
        {
            return CachedStrings[901] ?? DecodeString(901, 21810, 10);
        }

        public static string CachedString902()
        {
            return CachedStrings[902] ?? DecodeString(902, 21820, 9);
        }

        public static string CachedString903()
        {
            return CachedStrings[903] ?? DecodeString(903, 21829, 9);
        }

        public static string CachedString904()
        {
            return CachedStrings[904] ?? DecodeString(904, 21838, 12);
        }

        public static string CachedString905()
        {
            return CachedStrings[905] ?? DecodeString(905, 21850, 13);
        }

        public static string CachedString906()
        {
            return CachedStrings[906] ?? DecodeString(906, 21863, 10);
        }

        public static string CachedString907()
        {
            return CachedStrings[907] ?? DecodeString(907, 21873, 10);
        }

        public static string CachedString908()
        {
            return CachedStrings[908] ?? DecodeString(908, 21883, 13);
        }

        public static string CachedString909()
        {
            return CachedStrings[909] ?? DecodeString(909, 21896, 14);
        }

        public static string CachedString910()
        {
            // 21910 = 21896 + 14 from CachedString909. A third argument of 17 leads to 21927 for
            // CachedString911.
            return CachedStrings[910] ?? DecodeString(910, 21910, 17);
        }

        public static string CachedString911()
        {
            return CachedStrings[911] ?? DecodeString(911, 21927, 14);
        }

        public static string CachedString912()
        {
            return CachedStrings[912] ?? DecodeString(912, 21941, 15);
        }

        public static string CachedString913()
        {
            return CachedStrings[913] ?? DecodeString(913, 21956, 10);
        }

        public static string CachedString914()
        {
            return CachedStrings[914] ?? DecodeString(914, 21966, 16);
        }

        public static string CachedString915()
        {
            return CachedStrings[915] ?? DecodeString(915, 21982, 6);
        }

        public static string CachedString916()
        {
            return CachedStrings[916] ?? DecodeString(916, 21988, 9);
        }

        public static string CachedString917()
        {
            return CachedStrings[917] ?? DecodeString(917, 21997, 16);
        }

        public static string CachedString918()
        {
            return CachedStrings[918] ?? DecodeString(918, 22013, 8);
        }

        public static string CachedString919()
        {
            // Index 919 passes a third argument of 4 at 22021, which is 22013 + 8. CachedString920
            // therefore starts at 22025.
            return CachedStrings[919] ?? DecodeString(919, 22021, 4);
        }

        public static string CachedString920()
        {
            return CachedStrings[920] ?? DecodeString(920, 22025, 11);
        }

        public static string CachedString921()
        {
            return CachedStrings[921] ?? DecodeString(921, 22036, 14);
        }

        public static string CachedString922()
        {
            // Indices 922 through 933, twelve accessors in a row, all pass a third argument of 4.
            // Their second arguments step by 4 from 22050 to 22094, since 22050 + 4 × 11 = 22094.
            return CachedStrings[922] ?? DecodeString(922, 22050, 4);
        }

        public static string CachedString923()
        {
            return CachedStrings[923] ?? DecodeString(923, 22054, 4);
        }

        public static string CachedString924()
        {
            return CachedStrings[924] ?? DecodeString(924, 22058, 4);
        }

        public static string CachedString925()
        {
            return CachedStrings[925] ?? DecodeString(925, 22062, 4);
        }

        public static string CachedString926()
        {
            return CachedStrings[926] ?? DecodeString(926, 22066, 4);
        }

        public static string CachedString927()
        {
            return CachedStrings[927] ?? DecodeString(927, 22070, 4);
        }

        public static string CachedString928()
        {
            return CachedStrings[928] ?? DecodeString(928, 22074, 4);
        }

        public static string CachedString929()
        {
            // Still inside the run of 4s: 22078 = 22074 + 4. This is the eighth of the twelve.
            return CachedStrings[929] ?? DecodeString(929, 22078, 4);
        }

        public static string CachedString930()
        {
            return CachedStrings[930] ?? DecodeString(930, 22082, 4);
        }

        public static string CachedString931()
        {
            return CachedStrings[931] ?? DecodeString(931, 22086, 4);
        }

        public static string CachedString932()
        {
            return CachedStrings[932] ?? DecodeString(932, 22090, 4);
        }

        public static string CachedString933()
        {
            // The last accessor in the run of 4s. 22094 + 4 = 22098, where CachedString934 breaks
            // the run with a third argument of 21.
            return CachedStrings[933] ?? DecodeString(933, 22094, 4);
        }

        public static string CachedString934()
        {
            // 22098 + 21 = 22119, the second argument of CachedString935. That accessor passes a
            // third argument of 4, bringing the chain to 22123.
            return CachedStrings[934] ?? DecodeString(934, 22098, 21);
        }

        public static string CachedString935()
        {
            return CachedStrings[935] ?? DecodeString(935, 22119, 4);
        }

        /// <summary>
        /// Index 936 is the highest index these accessors serve. Its second argument, 22123,
        /// follows 22119 + 4, and adding its third argument of 43 ends the chain at 22166.
        /// </summary>
        public static string CachedString936()
        {
            // As in every accessor above, a non-null CachedStrings[936] is returned without
            // calling DecodeString. A null slot is handed to DecodeString with index 936.
            return CachedStrings[936] ?? DecodeString(936, 22123, 43);
        }
    }
}
