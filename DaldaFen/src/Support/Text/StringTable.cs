/*
 * Returns a fixed set of strings, one parameterless static getter per index from 374 to 747. Each
 * getter returns the entry already held in the shared CachedStrings array, or calls DecodeString
 * when that slot is null. Every call passes three integers: the index, which also picks the
 * CachedStrings slot, then a second and a third argument. Each getter's second argument equals the
 * previous getter's second plus third, so across the file the pairs cover 10136 to 19035 with no
 * gap or overlap. CachedStrings is the only shared state, no getter writes it, and no call order
 * is needed.
 */
namespace Support.Text {
  internal partial class StringTable {
    /// <summary>
    /// On a null slot 374 this calls DecodeString with 10136 and 21. 10136 + 21 = 10157 is exactly
    /// the second argument of GetString375, and every later getter links to the one before it in
    /// the same way, down to GetString747.
    /// </summary>
    public static string GetString374() {
      // The ?? operator evaluates DecodeString only when CachedStrings[374] is null. Any non-null
      // entry, whatever its content, is returned as it stands, and nothing on this line stores the
      // decoded result back into the slot.
      return CachedStrings[374] ?? DecodeString(374, 10136, 21);
    }
    /// <summary>
    /// The index appears three times: in the method name, in the array subscript and as the first
    /// DecodeString argument. All three must match, or the cache check and the decode would refer
    /// to different entries.
    /// </summary>
    public static string GetString375() {
      // A null CachedStrings array throws NullReferenceException here, and an array with fewer
      // than 748 slots throws IndexOutOfRangeException on the highest getters. Either way the
      // exception comes before DecodeString is called, because the subscript is evaluated first.
      return CachedStrings[375] ?? DecodeString(375, 10157, 63);
    }
    public static string GetString376() {
      return CachedStrings[376] ?? DecodeString(376, 10220, 39);
    }
    /// <summary>
    /// A third argument of 2 moves the next getter's second argument only from 10259 to 10261. It
    /// sits between the single-step entries, such as 431, and the many larger ones.
    /// </summary>
    public static string GetString377() {
      return CachedStrings[377] ?? DecodeString(377, 10259, 2);
    }
    public static string GetString378() {
      return CachedStrings[378] ?? DecodeString(378, 10261, 11);
    }
    public static string GetString379() {
      return CachedStrings[379] ?? DecodeString(379, 10272, 4);
    }
    public static string GetString380() {
      return CachedStrings[380] ?? DecodeString(380, 10276, 20);
    }
    /// <summary>
    /// Third argument 44 takes this getter's range from 10296 to 10340, which is exactly where
    /// GetString382 begins. Changing 44 here would misalign every entry after it unless all later
    /// second arguments moved by the same amount.
    /// </summary>
    public static string GetString381() {
      return CachedStrings[381] ?? DecodeString(381, 10296, 44);
    }
    public static string GetString382() {
      return CachedStrings[382] ?? DecodeString(382, 10340, 35);
    }
    public static string GetString383() {
      return CachedStrings[383] ?? DecodeString(383, 10375, 24);
    }
    public static string GetString384() {
      return CachedStrings[384] ?? DecodeString(384, 10399, 22);
    }
    public static string GetString385() {
      return CachedStrings[385] ?? DecodeString(385, 10421, 17);
    }
    public static string GetString386() {
      return CachedStrings[386] ?? DecodeString(386, 10438, 4);
    }
    public static string GetString387() {
      return CachedStrings[387] ?? DecodeString(387, 10442, 14);
    }
    /// <summary>
    /// Indices 386, 388 and 389 each advance by 4 (10438, 10456 and 10460). Equal third arguments
    /// mean equal steps in the span, but the code shows nothing about whether the resulting strings
    /// are alike.
    /// </summary>
    public static string GetString388() {
      return CachedStrings[388] ?? DecodeString(388, 10456, 4);
    }
    public static string GetString389() {
      return CachedStrings[389] ?? DecodeString(389, 10460, 4);
    }
    public static string GetString390() {
      return CachedStrings[390] ?? DecodeString(390, 10464, 6);
    }
    public static string GetString391() {
      return CachedStrings[391] ?? DecodeString(391, 10470, 6);
    }
    public static string GetString392() {
      return CachedStrings[392] ?? DecodeString(392, 10476, 3);
    }
    public static string GetString393() {
      return CachedStrings[393] ?? DecodeString(393, 10479, 5);
    }
    public static string GetString394() {
      return CachedStrings[394] ?? DecodeString(394, 10484, 4);
    }
    public static string GetString395() {
      return CachedStrings[395] ?? DecodeString(395, 10488, 3);
    }
    public static string GetString396() {
      return CachedStrings[396] ?? DecodeString(396, 10491, 16);
    }
    public static string GetString397() {
      return CachedStrings[397] ?? DecodeString(397, 10507, 22);
    }
    public static string GetString398() {
      return CachedStrings[398] ?? DecodeString(398, 10529, 39);
    }
    public static string GetString399() {
      return CachedStrings[399] ?? DecodeString(399, 10568, 3);
    }
    public static string GetString400() {
      return CachedStrings[400] ?? DecodeString(400, 10571, 21);
    }
    public static string GetString401() {
      return CachedStrings[401] ?? DecodeString(401, 10592, 11);
    }
    public static string GetString402() {
      return CachedStrings[402] ?? DecodeString(402, 10603, 4);
    }
    /// <summary>
    /// Third argument 48 advances the next getter's second argument from 10607 to 10655. The step
    /// size has no effect on the lookup path: a larger third argument changes only what
    /// DecodeString is given, not how the cache is checked.
    /// </summary>
    public static string GetString403() {
      return CachedStrings[403] ?? DecodeString(403, 10607, 48);
    }
    public static string GetString404() {
      return CachedStrings[404] ?? DecodeString(404, 10655, 9);
    }
    public static string GetString405() {
      return CachedStrings[405] ?? DecodeString(405, 10664, 11);
    }
    /// <summary>
    /// 10675 + 36 = 10711 is where GetString407 starts. This is the first third argument of 36, the
    /// value that later repeats in long runs.
    /// </summary>
    public static string GetString406() {
      return CachedStrings[406] ?? DecodeString(406, 10675, 36);
    }
    public static string GetString407() {
      return CachedStrings[407] ?? DecodeString(407, 10711, 2);
    }
    public static string GetString408() {
      return CachedStrings[408] ?? DecodeString(408, 10713, 18);
    }
    public static string GetString409() {
      return CachedStrings[409] ?? DecodeString(409, 10731, 5);
    }
    public static string GetString410() {
      return CachedStrings[410] ?? DecodeString(410, 10736, 11);
    }
    public static string GetString411() {
      return CachedStrings[411] ?? DecodeString(411, 10747, 8);
    }
    public static string GetString412() {
      return CachedStrings[412] ?? DecodeString(412, 10755, 13);
    }
    public static string GetString413() {
      return CachedStrings[413] ?? DecodeString(413, 10768, 7);
    }
    public static string GetString414() {
      return CachedStrings[414] ?? DecodeString(414, 10775, 13);
    }
    public static string GetString415() {
      return CachedStrings[415] ?? DecodeString(415, 10788, 5);
    }
    public static string GetString416() {
      return CachedStrings[416] ?? DecodeString(416, 10793, 6);
    }
    public static string GetString417() {
      return CachedStrings[417] ?? DecodeString(417, 10799, 15);
    }
    public static string GetString418() {
      return CachedStrings[418] ?? DecodeString(418, 10814, 6);
    }
    public static string GetString419() {
      return CachedStrings[419] ?? DecodeString(419, 10820, 15);
    }
    public static string GetString420() {
      return CachedStrings[420] ?? DecodeString(420, 10835, 7);
    }
    public static string GetString421() {
      return CachedStrings[421] ?? DecodeString(421, 10842, 7);
    }
    public static string GetString422() {
      return CachedStrings[422] ?? DecodeString(422, 10849, 9);
    }
    public static string GetString423() {
      return CachedStrings[423] ?? DecodeString(423, 10858, 17);
    }
    public static string GetString424() {
      return CachedStrings[424] ?? DecodeString(424, 10875, 13);
    }
    public static string GetString425() {
      return CachedStrings[425] ?? DecodeString(425, 10888, 14);
    }
    public static string GetString426() {
      return CachedStrings[426] ?? DecodeString(426, 10902, 10);
    }
    public static string GetString427() {
      return CachedStrings[427] ?? DecodeString(427, 10912, 8);
    }
    public static string GetString428() {
      return CachedStrings[428] ?? DecodeString(428, 10920, 8);
    }
    public static string GetString429() {
      return CachedStrings[429] ?? DecodeString(429, 10928, 16);
    }
    public static string GetString430() {
      return CachedStrings[430] ?? DecodeString(430, 10944, 9);
    }
    /// <summary>
    /// A third argument of 1 is the smallest step in the file, moving the next second argument from
    /// 10953 to 10954. Indices 575, 582 and 583 use the same value, and no getter passes 0.
    /// </summary>
    public static string GetString431() {
      return CachedStrings[431] ?? DecodeString(431, 10953, 1);
    }
    public static string GetString432() {
      return CachedStrings[432] ?? DecodeString(432, 10954, 8);
    }
    public static string GetString433() {
      return CachedStrings[433] ?? DecodeString(433, 10962, 10);
    }
    public static string GetString434() {
      return CachedStrings[434] ?? DecodeString(434, 10972, 6);
    }
    public static string GetString435() {
      return CachedStrings[435] ?? DecodeString(435, 10978, 6);
    }
    public static string GetString436() {
      return CachedStrings[436] ?? DecodeString(436, 10984, 3);
    }
    public static string GetString437() {
      return CachedStrings[437] ?? DecodeString(437, 10987, 5);
    }
    public static string GetString438() {
      return CachedStrings[438] ?? DecodeString(438, 10992, 29);
    }
    public static string GetString439() {
      return CachedStrings[439] ?? DecodeString(439, 11021, 2);
    }
    public static string GetString440() {
      return CachedStrings[440] ?? DecodeString(440, 11023, 31);
    }
    public static string GetString441() {
      return CachedStrings[441] ?? DecodeString(441, 11054, 4);
    }
    public static string GetString442() {
      return CachedStrings[442] ?? DecodeString(442, 11058, 28);
    }
    public static string GetString443() {
      return CachedStrings[443] ?? DecodeString(443, 11086, 20);
    }
    public static string GetString444() {
      return CachedStrings[444] ?? DecodeString(444, 11106, 42);
    }
    public static string GetString445() {
      return CachedStrings[445] ?? DecodeString(445, 11148, 14);
    }
    public static string GetString446() {
      return CachedStrings[446] ?? DecodeString(446, 11162, 12);
    }
    public static string GetString447() {
      return CachedStrings[447] ?? DecodeString(447, 11174, 19);
    }
    public static string GetString448() {
      return CachedStrings[448] ?? DecodeString(448, 11193, 20);
    }
    public static string GetString449() {
      return CachedStrings[449] ?? DecodeString(449, 11213, 17);
    }
    public static string GetString450() {
      return CachedStrings[450] ?? DecodeString(450, 11230, 24);
    }
    public static string GetString451() {
      return CachedStrings[451] ?? DecodeString(451, 11254, 15);
    }
    public static string GetString452() {
      return CachedStrings[452] ?? DecodeString(452, 11269, 9);
    }
    public static string GetString453() {
      return CachedStrings[453] ?? DecodeString(453, 11278, 19);
    }
    public static string GetString454() {
      return CachedStrings[454] ?? DecodeString(454, 11297, 4);
    }
    public static string GetString455() {
      return CachedStrings[455] ?? DecodeString(455, 11301, 30);
    }
    /// <summary>
    /// Indices 456 and 457 both take a step of 2 (11331 to 11333, then 11333 to 11335), so
    /// GetString458 starts at 11335.
    /// </summary>
    public static string GetString456() {
      return CachedStrings[456] ?? DecodeString(456, 11331, 2);
    }
    public static string GetString457() {
      return CachedStrings[457] ?? DecodeString(457, 11333, 2);
    }
    public static string GetString458() {
      return CachedStrings[458] ?? DecodeString(458, 11335, 21);
    }
    public static string GetString459() {
      return CachedStrings[459] ?? DecodeString(459, 11356, 11);
    }
    public static string GetString460() {
      return CachedStrings[460] ?? DecodeString(460, 11367, 12);
    }
    public static string GetString461() {
      return CachedStrings[461] ?? DecodeString(461, 11379, 18);
    }
    public static string GetString462() {
      return CachedStrings[462] ?? DecodeString(462, 11397, 20);
    }
    public static string GetString463() {
      return CachedStrings[463] ?? DecodeString(463, 11417, 25);
    }
    /// <summary>
    /// A step of 70 at 11442 puts GetString465 at 11512, and 465's own 99 then reaches 11611. These
    /// are the two largest steps in the first part of the file.
    /// </summary>
    public static string GetString464() {
      return CachedStrings[464] ?? DecodeString(464, 11442, 70);
    }
    public static string GetString465() {
      return CachedStrings[465] ?? DecodeString(465, 11512, 99);
    }
    public static string GetString466() {
      return CachedStrings[466] ?? DecodeString(466, 11611, 31);
    }
    public static string GetString467() {
      return CachedStrings[467] ?? DecodeString(467, 11642, 43);
    }
    public static string GetString468() {
      return CachedStrings[468] ?? DecodeString(468, 11685, 2);
    }
    public static string GetString469() {
      return CachedStrings[469] ?? DecodeString(469, 11687, 8);
    }
    public static string GetString470() {
      return CachedStrings[470] ?? DecodeString(470, 11695, 9);
    }
    public static string GetString471() {
      return CachedStrings[471] ?? DecodeString(471, 11704, 40);
    }
    public static string GetString472() {
      return CachedStrings[472] ?? DecodeString(472, 11744, 27);
    }
    public static string GetString473() {
      return CachedStrings[473] ?? DecodeString(473, 11771, 27);
    }
    public static string GetString474() {
      return CachedStrings[474] ?? DecodeString(474, 11798, 36);
    }
    public static string GetString475() {
      return CachedStrings[475] ?? DecodeString(475, 11834, 36);
    }
    public static string GetString476() {
      return CachedStrings[476] ?? DecodeString(476, 11870, 36);
    }
    /// <summary>
    /// Third argument 54 breaks the run of 36s between 474 and 480: 11906 + 54 = 11960, and 478
    /// then adds 44 to reach 12004. Irregular steps like these keep any getter from computing its
    /// second argument as a multiple of its index.
    /// </summary>
    public static string GetString477() {
      return CachedStrings[477] ?? DecodeString(477, 11906, 54);
    }
    public static string GetString478() {
      return CachedStrings[478] ?? DecodeString(478, 11960, 44);
    }
    public static string GetString479() {
      return CachedStrings[479] ?? DecodeString(479, 12004, 36);
    }
    public static string GetString480() {
      return CachedStrings[480] ?? DecodeString(480, 12040, 36);
    }
    public static string GetString481() {
      return CachedStrings[481] ?? DecodeString(481, 12076, 59);
    }
    /// <summary>
    /// From here through GetString504 every third argument is 36, except 45 at index 487. For
    /// example, 12135, 12171 and 12207 rise by 36 each time, until 505 starts at 12972.
    /// </summary>
    public static string GetString482() {
      return CachedStrings[482] ?? DecodeString(482, 12135, 36);
    }
    public static string GetString483() {
      return CachedStrings[483] ?? DecodeString(483, 12171, 36);
    }
    public static string GetString484() {
      return CachedStrings[484] ?? DecodeString(484, 12207, 36);
    }
    public static string GetString485() {
      return CachedStrings[485] ?? DecodeString(485, 12243, 36);
    }
    public static string GetString486() {
      return CachedStrings[486] ?? DecodeString(486, 12279, 36);
    }
    /// <summary>
    /// The 45 at index 487 shifts every later start by 9 compared with a steady run of 36s: 12315 +
    /// 45 = 12360 rather than 12351. Indices 488 and on follow from 12360.
    /// </summary>
    public static string GetString487() {
      return CachedStrings[487] ?? DecodeString(487, 12315, 45);
    }
    public static string GetString488() {
      return CachedStrings[488] ?? DecodeString(488, 12360, 36);
    }
    public static string GetString489() {
      return CachedStrings[489] ?? DecodeString(489, 12396, 36);
    }
    public static string GetString490() {
      return CachedStrings[490] ?? DecodeString(490, 12432, 36);
    }
    public static string GetString491() {
      return CachedStrings[491] ?? DecodeString(491, 12468, 36);
    }
    public static string GetString492() {
      return CachedStrings[492] ?? DecodeString(492, 12504, 36);
    }
    public static string GetString493() {
      return CachedStrings[493] ?? DecodeString(493, 12540, 36);
    }
    public static string GetString494() {
      return CachedStrings[494] ?? DecodeString(494, 12576, 36);
    }
    public static string GetString495() {
      return CachedStrings[495] ?? DecodeString(495, 12612, 36);
    }
    public static string GetString496() {
      return CachedStrings[496] ?? DecodeString(496, 12648, 36);
    }
    public static string GetString497() {
      return CachedStrings[497] ?? DecodeString(497, 12684, 36);
    }
    public static string GetString498() {
      return CachedStrings[498] ?? DecodeString(498, 12720, 36);
    }
    public static string GetString499() {
      return CachedStrings[499] ?? DecodeString(499, 12756, 36);
    }
    public static string GetString500() {
      return CachedStrings[500] ?? DecodeString(500, 12792, 36);
    }
    public static string GetString501() {
      return CachedStrings[501] ?? DecodeString(501, 12828, 36);
    }
    public static string GetString502() {
      return CachedStrings[502] ?? DecodeString(502, 12864, 36);
    }
    public static string GetString503() {
      return CachedStrings[503] ?? DecodeString(503, 12900, 36);
    }
    public static string GetString504() {
      return CachedStrings[504] ?? DecodeString(504, 12936, 36);
    }
    /// <summary>
    /// Index 505 has a third argument of 68 and 506 has 60 (12972 to 13040 to 13100), between two
    /// runs of 36. The second run goes from 507 through 525.
    /// </summary>
    public static string GetString505() {
      return CachedStrings[505] ?? DecodeString(505, 12972, 68);
    }
    public static string GetString506() {
      return CachedStrings[506] ?? DecodeString(506, 13040, 60);
    }
    public static string GetString507() {
      return CachedStrings[507] ?? DecodeString(507, 13100, 36);
    }
    public static string GetString508() {
      return CachedStrings[508] ?? DecodeString(508, 13136, 36);
    }
    public static string GetString509() {
      return CachedStrings[509] ?? DecodeString(509, 13172, 36);
    }
    public static string GetString510() {
      return CachedStrings[510] ?? DecodeString(510, 13208, 36);
    }
    public static string GetString511() {
      return CachedStrings[511] ?? DecodeString(511, 13244, 36);
    }
    public static string GetString512() {
      return CachedStrings[512] ?? DecodeString(512, 13280, 36);
    }
    public static string GetString513() {
      return CachedStrings[513] ?? DecodeString(513, 13316, 36);
    }
    public static string GetString514() {
      return CachedStrings[514] ?? DecodeString(514, 13352, 36);
    }
    public static string GetString515() {
      return CachedStrings[515] ?? DecodeString(515, 13388, 36);
    }
    public static string GetString516() {
      return CachedStrings[516] ?? DecodeString(516, 13424, 36);
    }
    public static string GetString517() {
      return CachedStrings[517] ?? DecodeString(517, 13460, 36);
    }
    public static string GetString518() {
      return CachedStrings[518] ?? DecodeString(518, 13496, 36);
    }
    public static string GetString519() {
      return CachedStrings[519] ?? DecodeString(519, 13532, 36);
    }
    public static string GetString520() {
      return CachedStrings[520] ?? DecodeString(520, 13568, 36);
    }
    public static string GetString521() {
      return CachedStrings[521] ?? DecodeString(521, 13604, 36);
    }
    public static string GetString522() {
      return CachedStrings[522] ?? DecodeString(522, 13640, 36);
    }
    public static string GetString523() {
      return CachedStrings[523] ?? DecodeString(523, 13676, 36);
    }
    public static string GetString524() {
      return CachedStrings[524] ?? DecodeString(524, 13712, 36);
    }
    /// <summary>
    /// The last 36 in the second run ends at 13748 + 36 = 13784, where GetString526 begins with a
    /// step of 49.
    /// </summary>
    public static string GetString525() {
      return CachedStrings[525] ?? DecodeString(525, 13748, 36);
    }
    public static string GetString526() {
      return CachedStrings[526] ?? DecodeString(526, 13784, 49);
    }
    public static string GetString527() {
      return CachedStrings[527] ?? DecodeString(527, 13833, 22);
    }
    public static string GetString528() {
      return CachedStrings[528] ?? DecodeString(528, 13855, 19);
    }
    public static string GetString529() {
      return CachedStrings[529] ?? DecodeString(529, 13874, 7);
    }
    public static string GetString530() {
      return CachedStrings[530] ?? DecodeString(530, 13881, 7);
    }
    public static string GetString531() {
      return CachedStrings[531] ?? DecodeString(531, 13888, 6);
    }
    public static string GetString532() {
      return CachedStrings[532] ?? DecodeString(532, 13894, 9);
    }
    public static string GetString533() {
      return CachedStrings[533] ?? DecodeString(533, 13903, 22);
    }
    public static string GetString534() {
      return CachedStrings[534] ?? DecodeString(534, 13925, 11);
    }
    public static string GetString535() {
      return CachedStrings[535] ?? DecodeString(535, 13936, 14);
    }
    public static string GetString536() {
      return CachedStrings[536] ?? DecodeString(536, 13950, 11);
    }
    public static string GetString537() {
      return CachedStrings[537] ?? DecodeString(537, 13961, 14);
    }
    public static string GetString538() {
      return CachedStrings[538] ?? DecodeString(538, 13975, 20);
    }
    public static string GetString539() {
      return CachedStrings[539] ?? DecodeString(539, 13995, 17);
    }
    public static string GetString540() {
      return CachedStrings[540] ?? DecodeString(540, 14012, 19);
    }
    public static string GetString541() {
      return CachedStrings[541] ?? DecodeString(541, 14031, 20);
    }
    public static string GetString542() {
      return CachedStrings[542] ?? DecodeString(542, 14051, 9);
    }
    public static string GetString543() {
      return CachedStrings[543] ?? DecodeString(543, 14060, 5);
    }
    public static string GetString544() {
      return CachedStrings[544] ?? DecodeString(544, 14065, 13);
    }
    public static string GetString545() {
      return CachedStrings[545] ?? DecodeString(545, 14078, 14);
    }
    public static string GetString546() {
      return CachedStrings[546] ?? DecodeString(546, 14092, 13);
    }
    public static string GetString547() {
      return CachedStrings[547] ?? DecodeString(547, 14105, 20);
    }
    public static string GetString548() {
      return CachedStrings[548] ?? DecodeString(548, 14125, 10);
    }
    public static string GetString549() {
      return CachedStrings[549] ?? DecodeString(549, 14135, 13);
    }
    public static string GetString550() {
      return CachedStrings[550] ?? DecodeString(550, 14148, 10);
    }
    public static string GetString551() {
      return CachedStrings[551] ?? DecodeString(551, 14158, 11);
    }
    public static string GetString552() {
      return CachedStrings[552] ?? DecodeString(552, 14169, 8);
    }
    public static string GetString553() {
      return CachedStrings[553] ?? DecodeString(553, 14177, 9);
    }
    public static string GetString554() {
      return CachedStrings[554] ?? DecodeString(554, 14186, 16);
    }
    public static string GetString555() {
      return CachedStrings[555] ?? DecodeString(555, 14202, 15);
    }
    public static string GetString556() {
      return CachedStrings[556] ?? DecodeString(556, 14217, 13);
    }
    /// <summary>
    /// Indices 557 through 564 form a run of eight steps of 2, from 14230 to 14246. The run ends
    /// where GetString565 starts, and each entry is still looked up by its own slot.
    /// </summary>
    public static string GetString557() {
      return CachedStrings[557] ?? DecodeString(557, 14230, 2);
    }
    public static string GetString558() {
      return CachedStrings[558] ?? DecodeString(558, 14232, 2);
    }
    public static string GetString559() {
      return CachedStrings[559] ?? DecodeString(559, 14234, 2);
    }
    public static string GetString560() {
      return CachedStrings[560] ?? DecodeString(560, 14236, 2);
    }
    public static string GetString561() {
      return CachedStrings[561] ?? DecodeString(561, 14238, 2);
    }
    public static string GetString562() {
      return CachedStrings[562] ?? DecodeString(562, 14240, 2);
    }
    public static string GetString563() {
      return CachedStrings[563] ?? DecodeString(563, 14242, 2);
    }
    public static string GetString564() {
      return CachedStrings[564] ?? DecodeString(564, 14244, 2);
    }
    /// <summary>
    /// After the run of 2s, 14246 + 14 = 14260 is where GetString566 begins, so the chain of starts
    /// has no break across the change in step size.
    /// </summary>
    public static string GetString565() {
      return CachedStrings[565] ?? DecodeString(565, 14246, 14);
    }
    public static string GetString566() {
      return CachedStrings[566] ?? DecodeString(566, 14260, 25);
    }
    public static string GetString567() {
      return CachedStrings[567] ?? DecodeString(567, 14285, 20);
    }
    public static string GetString568() {
      return CachedStrings[568] ?? DecodeString(568, 14305, 7);
    }
    public static string GetString569() {
      return CachedStrings[569] ?? DecodeString(569, 14312, 6);
    }
    public static string GetString570() {
      return CachedStrings[570] ?? DecodeString(570, 14318, 22);
    }
    public static string GetString571() {
      return CachedStrings[571] ?? DecodeString(571, 14340, 26);
    }
    public static string GetString572() {
      return CachedStrings[572] ?? DecodeString(572, 14366, 18);
    }
    public static string GetString573() {
      return CachedStrings[573] ?? DecodeString(573, 14384, 12);
    }
    public static string GetString574() {
      return CachedStrings[574] ?? DecodeString(574, 14396, 8);
    }
    /// <summary>
    /// Index 575 takes a single-unit step, 14404 to 14405. It is looked up and decoded exactly like
    /// the longer entries around it.
    /// </summary>
    public static string GetString575() {
      return CachedStrings[575] ?? DecodeString(575, 14404, 1);
    }
    public static string GetString576() {
      return CachedStrings[576] ?? DecodeString(576, 14405, 22);
    }
    public static string GetString577() {
      return CachedStrings[577] ?? DecodeString(577, 14427, 16);
    }
    public static string GetString578() {
      return CachedStrings[578] ?? DecodeString(578, 14443, 17);
    }
    public static string GetString579() {
      return CachedStrings[579] ?? DecodeString(579, 14460, 25);
    }
    public static string GetString580() {
      return CachedStrings[580] ?? DecodeString(580, 14485, 17);
    }
    public static string GetString581() {
      return CachedStrings[581] ?? DecodeString(581, 14502, 23);
    }
    /// <summary>
    /// Indices 582 and 583 are consecutive single steps, 14525 to 14526 and 14526 to 14527. Each
    /// still has its own CachedStrings slot and its own DecodeString call.
    /// </summary>
    public static string GetString582() {
      return CachedStrings[582] ?? DecodeString(582, 14525, 1);
    }
    public static string GetString583() {
      return CachedStrings[583] ?? DecodeString(583, 14526, 1);
    }
    public static string GetString584() {
      return CachedStrings[584] ?? DecodeString(584, 14527, 26);
    }
    public static string GetString585() {
      return CachedStrings[585] ?? DecodeString(585, 14553, 60);
    }
    public static string GetString586() {
      return CachedStrings[586] ?? DecodeString(586, 14613, 26);
    }
    public static string GetString587() {
      return CachedStrings[587] ?? DecodeString(587, 14639, 29);
    }
    public static string GetString588() {
      return CachedStrings[588] ?? DecodeString(588, 14668, 26);
    }
    public static string GetString589() {
      return CachedStrings[589] ?? DecodeString(589, 14694, 5);
    }
    public static string GetString590() {
      return CachedStrings[590] ?? DecodeString(590, 14699, 19);
    }
    public static string GetString591() {
      return CachedStrings[591] ?? DecodeString(591, 14718, 31);
    }
    public static string GetString592() {
      return CachedStrings[592] ?? DecodeString(592, 14749, 29);
    }
    /// <summary>
    /// Indices 593 and 594 step by 56 and 57, taking the start from 14778 to 14891. Large
    /// neighbouring steps like these are simply added in order.
    /// </summary>
    public static string GetString593() {
      return CachedStrings[593] ?? DecodeString(593, 14778, 56);
    }
    public static string GetString594() {
      return CachedStrings[594] ?? DecodeString(594, 14834, 57);
    }
    public static string GetString595() {
      return CachedStrings[595] ?? DecodeString(595, 14891, 46);
    }
    public static string GetString596() {
      return CachedStrings[596] ?? DecodeString(596, 14937, 49);
    }
    public static string GetString597() {
      return CachedStrings[597] ?? DecodeString(597, 14986, 28);
    }
    public static string GetString598() {
      return CachedStrings[598] ?? DecodeString(598, 15014, 64);
    }
    public static string GetString599() {
      return CachedStrings[599] ?? DecodeString(599, 15078, 57);
    }
    public static string GetString600() {
      return CachedStrings[600] ?? DecodeString(600, 15135, 57);
    }
    public static string GetString601() {
      return CachedStrings[601] ?? DecodeString(601, 15192, 26);
    }
    public static string GetString602() {
      return CachedStrings[602] ?? DecodeString(602, 15218, 27);
    }
    public static string GetString603() {
      return CachedStrings[603] ?? DecodeString(603, 15245, 25);
    }
    public static string GetString604() {
      return CachedStrings[604] ?? DecodeString(604, 15270, 4);
    }
    public static string GetString605() {
      return CachedStrings[605] ?? DecodeString(605, 15274, 4);
    }
    public static string GetString606() {
      return CachedStrings[606] ?? DecodeString(606, 15278, 48);
    }
    /// <summary>
    /// Third argument 134 takes 15326 to 15460, the second largest step in the file. Indices 608
    /// and 609 follow with steps of 3 each, reaching 15466.
    /// </summary>
    public static string GetString607() {
      return CachedStrings[607] ?? DecodeString(607, 15326, 134);
    }
    public static string GetString608() {
      return CachedStrings[608] ?? DecodeString(608, 15460, 3);
    }
    public static string GetString609() {
      return CachedStrings[609] ?? DecodeString(609, 15463, 3);
    }
    /// <summary>
    /// A step of 87 takes 15466 to 15553, and 613, 614 and 615 later add 85, 76 and 65 (15576 to
    /// 15802).
    /// </summary>
    public static string GetString610() {
      return CachedStrings[610] ?? DecodeString(610, 15466, 87);
    }
    public static string GetString611() {
      return CachedStrings[611] ?? DecodeString(611, 15553, 8);
    }
    public static string GetString612() {
      return CachedStrings[612] ?? DecodeString(612, 15561, 15);
    }
    public static string GetString613() {
      return CachedStrings[613] ?? DecodeString(613, 15576, 85);
    }
    public static string GetString614() {
      return CachedStrings[614] ?? DecodeString(614, 15661, 76);
    }
    public static string GetString615() {
      return CachedStrings[615] ?? DecodeString(615, 15737, 65);
    }
    public static string GetString616() {
      return CachedStrings[616] ?? DecodeString(616, 15802, 33);
    }
    public static string GetString617() {
      return CachedStrings[617] ?? DecodeString(617, 15835, 6);
    }
    public static string GetString618() {
      return CachedStrings[618] ?? DecodeString(618, 15841, 13);
    }
    public static string GetString619() {
      return CachedStrings[619] ?? DecodeString(619, 15854, 15);
    }
    public static string GetString620() {
      return CachedStrings[620] ?? DecodeString(620, 15869, 35);
    }
    public static string GetString621() {
      return CachedStrings[621] ?? DecodeString(621, 15904, 9);
    }
    public static string GetString622() {
      return CachedStrings[622] ?? DecodeString(622, 15913, 6);
    }
    public static string GetString623() {
      return CachedStrings[623] ?? DecodeString(623, 15919, 11);
    }
    public static string GetString624() {
      return CachedStrings[624] ?? DecodeString(624, 15930, 10);
    }
    public static string GetString625() {
      return CachedStrings[625] ?? DecodeString(625, 15940, 15);
    }
    public static string GetString626() {
      return CachedStrings[626] ?? DecodeString(626, 15955, 31);
    }
    public static string GetString627() {
      return CachedStrings[627] ?? DecodeString(627, 15986, 12);
    }
    public static string GetString628() {
      return CachedStrings[628] ?? DecodeString(628, 15998, 2);
    }
    public static string GetString629() {
      return CachedStrings[629] ?? DecodeString(629, 16000, 21);
    }
    public static string GetString630() {
      return CachedStrings[630] ?? DecodeString(630, 16021, 53);
    }
    public static string GetString631() {
      return CachedStrings[631] ?? DecodeString(631, 16074, 22);
    }
    public static string GetString632() {
      return CachedStrings[632] ?? DecodeString(632, 16096, 10);
    }
    public static string GetString633() {
      return CachedStrings[633] ?? DecodeString(633, 16106, 20);
    }
    public static string GetString634() {
      return CachedStrings[634] ?? DecodeString(634, 16126, 3);
    }
    /// <summary>
    /// Indices 635 and 636 both step by 36 (16129 to 16165 to 16201), the same value as the long
    /// runs earlier, before 637's step of 32.
    /// </summary>
    public static string GetString635() {
      return CachedStrings[635] ?? DecodeString(635, 16129, 36);
    }
    public static string GetString636() {
      return CachedStrings[636] ?? DecodeString(636, 16165, 36);
    }
    public static string GetString637() {
      return CachedStrings[637] ?? DecodeString(637, 16201, 32);
    }
    public static string GetString638() {
      return CachedStrings[638] ?? DecodeString(638, 16233, 22);
    }
    public static string GetString639() {
      return CachedStrings[639] ?? DecodeString(639, 16255, 7);
    }
    public static string GetString640() {
      return CachedStrings[640] ?? DecodeString(640, 16262, 7);
    }
    public static string GetString641() {
      return CachedStrings[641] ?? DecodeString(641, 16269, 16);
    }
    public static string GetString642() {
      return CachedStrings[642] ?? DecodeString(642, 16285, 14);
    }
    public static string GetString643() {
      return CachedStrings[643] ?? DecodeString(643, 16299, 8);
    }
    public static string GetString644() {
      return CachedStrings[644] ?? DecodeString(644, 16307, 9);
    }
    public static string GetString645() {
      return CachedStrings[645] ?? DecodeString(645, 16316, 15);
    }
    public static string GetString646() {
      return CachedStrings[646] ?? DecodeString(646, 16331, 27);
    }
    public static string GetString647() {
      return CachedStrings[647] ?? DecodeString(647, 16358, 31);
    }
    public static string GetString648() {
      return CachedStrings[648] ?? DecodeString(648, 16389, 14);
    }
    public static string GetString649() {
      return CachedStrings[649] ?? DecodeString(649, 16403, 11);
    }
    public static string GetString650() {
      return CachedStrings[650] ?? DecodeString(650, 16414, 16);
    }
    public static string GetString651() {
      return CachedStrings[651] ?? DecodeString(651, 16430, 15);
    }
    public static string GetString652() {
      return CachedStrings[652] ?? DecodeString(652, 16445, 20);
    }
    public static string GetString653() {
      return CachedStrings[653] ?? DecodeString(653, 16465, 17);
    }
    public static string GetString654() {
      return CachedStrings[654] ?? DecodeString(654, 16482, 18);
    }
    public static string GetString655() {
      return CachedStrings[655] ?? DecodeString(655, 16500, 16);
    }
    public static string GetString656() {
      return CachedStrings[656] ?? DecodeString(656, 16516, 17);
    }
    public static string GetString657() {
      return CachedStrings[657] ?? DecodeString(657, 16533, 18);
    }
    public static string GetString658() {
      return CachedStrings[658] ?? DecodeString(658, 16551, 20);
    }
    public static string GetString659() {
      return CachedStrings[659] ?? DecodeString(659, 16571, 36);
    }
    /// <summary>
    /// Indices 660 through 674 come in matched pairs or runs with equal steps: 6, 6, 6 then 11, 11
    /// then 17, 17 then 15, 15 then 14, 14 then 18 four times. For example, 16607 + 6 + 6 + 6 =
    /// 16625, where GetString663 begins.
    /// </summary>
    public static string GetString660() {
      return CachedStrings[660] ?? DecodeString(660, 16607, 6);
    }
    public static string GetString661() {
      return CachedStrings[661] ?? DecodeString(661, 16613, 6);
    }
    public static string GetString662() {
      return CachedStrings[662] ?? DecodeString(662, 16619, 6);
    }
    public static string GetString663() {
      return CachedStrings[663] ?? DecodeString(663, 16625, 11);
    }
    public static string GetString664() {
      return CachedStrings[664] ?? DecodeString(664, 16636, 11);
    }
    public static string GetString665() {
      return CachedStrings[665] ?? DecodeString(665, 16647, 17);
    }
    public static string GetString666() {
      return CachedStrings[666] ?? DecodeString(666, 16664, 17);
    }
    public static string GetString667() {
      return CachedStrings[667] ?? DecodeString(667, 16681, 15);
    }
    public static string GetString668() {
      return CachedStrings[668] ?? DecodeString(668, 16696, 15);
    }
    public static string GetString669() {
      return CachedStrings[669] ?? DecodeString(669, 16711, 14);
    }
    public static string GetString670() {
      return CachedStrings[670] ?? DecodeString(670, 16725, 14);
    }
    public static string GetString671() {
      return CachedStrings[671] ?? DecodeString(671, 16739, 18);
    }
    /// <summary>
    /// The four steps of 18 for indices 671 to 674 run 16739, 16757, 16775, 16793 and end at 16811,
    /// where GetString675 starts.
    /// </summary>
    public static string GetString672() {
      return CachedStrings[672] ?? DecodeString(672, 16757, 18);
    }
    public static string GetString673() {
      return CachedStrings[673] ?? DecodeString(673, 16775, 18);
    }
    public static string GetString674() {
      return CachedStrings[674] ?? DecodeString(674, 16793, 18);
    }
    public static string GetString675() {
      return CachedStrings[675] ?? DecodeString(675, 16811, 13);
    }
    public static string GetString676() {
      return CachedStrings[676] ?? DecodeString(676, 16824, 22);
    }
    public static string GetString677() {
      return CachedStrings[677] ?? DecodeString(677, 16846, 20);
    }
    public static string GetString678() {
      return CachedStrings[678] ?? DecodeString(678, 16866, 20);
    }
    public static string GetString679() {
      return CachedStrings[679] ?? DecodeString(679, 16886, 19);
    }
    public static string GetString680() {
      return CachedStrings[680] ?? DecodeString(680, 16905, 5);
    }
    public static string GetString681() {
      return CachedStrings[681] ?? DecodeString(681, 16910, 5);
    }
    public static string GetString682() {
      return CachedStrings[682] ?? DecodeString(682, 16915, 10);
    }
    public static string GetString683() {
      return CachedStrings[683] ?? DecodeString(683, 16925, 38);
    }
    /// <summary>
    /// Third argument 283 is the largest in the file: 16963 + 283 = 17246, where GetString685
    /// begins. The lookup is the same as for short entries; only the third value passed to
    /// DecodeString differs.
    /// </summary>
    public static string GetString684() {
      return CachedStrings[684] ?? DecodeString(684, 16963, 283);
    }
    public static string GetString685() {
      return CachedStrings[685] ?? DecodeString(685, 17246, 32);
    }
    public static string GetString686() {
      return CachedStrings[686] ?? DecodeString(686, 17278, 30);
    }
    public static string GetString687() {
      return CachedStrings[687] ?? DecodeString(687, 17308, 33);
    }
    public static string GetString688() {
      return CachedStrings[688] ?? DecodeString(688, 17341, 71);
    }
    public static string GetString689() {
      return CachedStrings[689] ?? DecodeString(689, 17412, 26);
    }
    public static string GetString690() {
      return CachedStrings[690] ?? DecodeString(690, 17438, 34);
    }
    public static string GetString691() {
      return CachedStrings[691] ?? DecodeString(691, 17472, 41);
    }
    public static string GetString692() {
      return CachedStrings[692] ?? DecodeString(692, 17513, 21);
    }
    public static string GetString693() {
      return CachedStrings[693] ?? DecodeString(693, 17534, 9);
    }
    /// <summary>
    /// A step of 70 takes 17543 to 17613, and 696 adds 49 to reach 17696, where the 12-step index
    /// 697 begins.
    /// </summary>
    public static string GetString694() {
      return CachedStrings[694] ?? DecodeString(694, 17543, 70);
    }
    public static string GetString695() {
      return CachedStrings[695] ?? DecodeString(695, 17613, 34);
    }
    public static string GetString696() {
      return CachedStrings[696] ?? DecodeString(696, 17647, 49);
    }
    public static string GetString697() {
      return CachedStrings[697] ?? DecodeString(697, 17696, 12);
    }
    public static string GetString698() {
      return CachedStrings[698] ?? DecodeString(698, 17708, 4);
    }
    public static string GetString699() {
      return CachedStrings[699] ?? DecodeString(699, 17712, 45);
    }
    public static string GetString700() {
      return CachedStrings[700] ?? DecodeString(700, 17757, 31);
    }
    public static string GetString701() {
      return CachedStrings[701] ?? DecodeString(701, 17788, 28);
    }
    public static string GetString702() {
      return CachedStrings[702] ?? DecodeString(702, 17816, 50);
    }
    public static string GetString703() {
      return CachedStrings[703] ?? DecodeString(703, 17866, 24);
    }
    public static string GetString704() {
      return CachedStrings[704] ?? DecodeString(704, 17890, 27);
    }
    public static string GetString705() {
      return CachedStrings[705] ?? DecodeString(705, 17917, 40);
    }
    public static string GetString706() {
      return CachedStrings[706] ?? DecodeString(706, 17957, 4);
    }
    /// <summary>
    /// Third argument 73 takes 17961 to 18034. Index 709 then steps by only 2 (18044 to 18046),
    /// which shows that neighbouring step sizes follow no pattern the code could compute.
    /// </summary>
    public static string GetString707() {
      return CachedStrings[707] ?? DecodeString(707, 17961, 73);
    }
    public static string GetString708() {
      return CachedStrings[708] ?? DecodeString(708, 18034, 10);
    }
    public static string GetString709() {
      return CachedStrings[709] ?? DecodeString(709, 18044, 2);
    }
    public static string GetString710() {
      return CachedStrings[710] ?? DecodeString(710, 18046, 4);
    }
    /// <summary>
    /// Index 711 steps by 72 (18050 to 18122), then 712 to 717 add 54, 38, 47, 39, 49 and 49 in
    /// turn, reaching 18398.
    /// </summary>
    public static string GetString711() {
      return CachedStrings[711] ?? DecodeString(711, 18050, 72);
    }
    public static string GetString712() {
      return CachedStrings[712] ?? DecodeString(712, 18122, 54);
    }
    public static string GetString713() {
      return CachedStrings[713] ?? DecodeString(713, 18176, 38);
    }
    public static string GetString714() {
      return CachedStrings[714] ?? DecodeString(714, 18214, 47);
    }
    public static string GetString715() {
      return CachedStrings[715] ?? DecodeString(715, 18261, 39);
    }
    public static string GetString716() {
      return CachedStrings[716] ?? DecodeString(716, 18300, 49);
    }
    public static string GetString717() {
      return CachedStrings[717] ?? DecodeString(717, 18349, 49);
    }
    public static string GetString718() {
      return CachedStrings[718] ?? DecodeString(718, 18398, 4);
    }
    public static string GetString719() {
      return CachedStrings[719] ?? DecodeString(719, 18402, 34);
    }
    public static string GetString720() {
      return CachedStrings[720] ?? DecodeString(720, 18436, 23);
    }
    public static string GetString721() {
      return CachedStrings[721] ?? DecodeString(721, 18459, 42);
    }
    public static string GetString722() {
      return CachedStrings[722] ?? DecodeString(722, 18501, 39);
    }
    public static string GetString723() {
      return CachedStrings[723] ?? DecodeString(723, 18540, 35);
    }
    public static string GetString724() {
      return CachedStrings[724] ?? DecodeString(724, 18575, 20);
    }
    /// <summary>
    /// Indices 725 through 733 form a run of nine steps of 4, from 18595 to 18631. Index 735
    /// repeats the same step at 18675 after 734's step of 44.
    /// </summary>
    public static string GetString725() {
      return CachedStrings[725] ?? DecodeString(725, 18595, 4);
    }
    public static string GetString726() {
      return CachedStrings[726] ?? DecodeString(726, 18599, 4);
    }
    public static string GetString727() {
      return CachedStrings[727] ?? DecodeString(727, 18603, 4);
    }
    public static string GetString728() {
      return CachedStrings[728] ?? DecodeString(728, 18607, 4);
    }
    public static string GetString729() {
      return CachedStrings[729] ?? DecodeString(729, 18611, 4);
    }
    public static string GetString730() {
      return CachedStrings[730] ?? DecodeString(730, 18615, 4);
    }
    public static string GetString731() {
      return CachedStrings[731] ?? DecodeString(731, 18619, 4);
    }
    public static string GetString732() {
      return CachedStrings[732] ?? DecodeString(732, 18623, 4);
    }
    public static string GetString733() {
      return CachedStrings[733] ?? DecodeString(733, 18627, 4);
    }
    /// <summary>
    /// Between the 4-step entries, 734 steps by 44: 18631 + 44 = 18675, the start for GetString735.
    /// </summary>
    public static string GetString734() {
      return CachedStrings[734] ?? DecodeString(734, 18631, 44);
    }
    public static string GetString735() {
      return CachedStrings[735] ?? DecodeString(735, 18675, 4);
    }
    public static string GetString736() {
      return CachedStrings[736] ?? DecodeString(736, 18679, 34);
    }
    public static string GetString737() {
      return CachedStrings[737] ?? DecodeString(737, 18713, 35);
    }
    public static string GetString738() {
      return CachedStrings[738] ?? DecodeString(738, 18748, 32);
    }
    public static string GetString739() {
      return CachedStrings[739] ?? DecodeString(739, 18780, 18);
    }
    public static string GetString740() {
      return CachedStrings[740] ?? DecodeString(740, 18798, 27);
    }
    public static string GetString741() {
      return CachedStrings[741] ?? DecodeString(741, 18825, 21);
    }
    public static string GetString742() {
      return CachedStrings[742] ?? DecodeString(742, 18846, 23);
    }
    public static string GetString743() {
      return CachedStrings[743] ?? DecodeString(743, 18869, 21);
    }
    public static string GetString744() {
      return CachedStrings[744] ?? DecodeString(744, 18890, 5);
    }
    public static string GetString745() {
      return CachedStrings[745] ?? DecodeString(745, 18895, 20);
    }
    /// <summary>
    /// Index 746 steps by 69, from 18915 to 18984, the exact start of the last getter.
    /// </summary>
    public static string GetString746() {
      return CachedStrings[746] ?? DecodeString(746, 18915, 69);
    }
    /// <summary>
    /// The highest index here. Its step of 51 ends the span at 18984 + 51 = 19035, and on a null
    /// slot it makes the same kind of DecodeString call as every getter above.
    /// </summary>
    public static string GetString747() {
      return CachedStrings[747] ?? DecodeString(747, 18984, 51);
    }
  }
}
