/*
 * Returns strings by fixed slot number: each accessor reads its slot in StringCache and, only when
 * that slot holds null, calls DecodeString with three values: the slot number, a start position
 * and a length. The 252 accessors shown cover slots 374 through 625. They are laid out back to
 * back, so each start position equals the previous accessor's start plus its length. Together they
 * cover positions 15067 up to but not including 25536, with no gaps or overlaps. Nothing here
 * locks, so two threads making a first call to the same accessor at the same time can each reach
 * DecodeString.
 */
namespace Lookup
{
  internal partial class StringTable
  {

/// <summary>
/// The method number, the StringCache index and DecodeString's first argument are all 374, and
/// every accessor below keeps that three-way match. The operator ?? tests only for null, so any
/// non-null value already in slot 374 is returned without calling DecodeString, even an empty
/// string. Otherwise the call covers 29 positions from 15067, that is 15067 through 15095. Whether
/// DecodeString writes its result back into StringCache is decided inside DecodeString, not here.
/// </summary>
public static string GetString374() {return StringCache[374] ?? DecodeString(374, 15067, 29); }
/// <summary>
/// The chain shows here: the previous range ends at 15067 + 29 = 15096, and this one starts exactly
/// there. Its 2 positions cover 15096 and 15097, and the next accessor starts at 15098. Changing
/// any length in this sequence means shifting the start of every later accessor by the same amount,
/// or the ranges will overlap or leave gaps.
/// </summary>
public static string GetString375() {return StringCache[375] ?? DecodeString(375, 15096, 2); }
public static string GetString376() {return StringCache[376] ?? DecodeString(376, 15098, 12); }
/// <summary>
/// At 62 positions this is one of the longer ranges in the early part: 15110 + 62 = 15172, which is
/// where slot 378 starts.
/// </summary>
public static string GetString377() {return StringCache[377] ?? DecodeString(377, 15110, 62); }
public static string GetString378() {return StringCache[378] ?? DecodeString(378, 15172, 34); }
public static string GetString379() {return StringCache[379] ?? DecodeString(379, 15206, 10); }
public static string GetString380() {return StringCache[380] ?? DecodeString(380, 15216, 36); }
public static string GetString381() {return StringCache[381] ?? DecodeString(381, 15252, 14); }
/// <summary>
/// 15266 + 173 = 15439, so slot 383 begins at 15439. Large and small lengths chain the same way;
/// only the sum matters for the next start.
/// </summary>
public static string GetString382() {return StringCache[382] ?? DecodeString(382, 15266, 173); }
public static string GetString383() {return StringCache[383] ?? DecodeString(383, 15439, 38); }
public static string GetString384() {return StringCache[384] ?? DecodeString(384, 15477, 24); }
public static string GetString385() {return StringCache[385] ?? DecodeString(385, 15501, 63); }
public static string GetString386() {return StringCache[386] ?? DecodeString(386, 15564, 43); }
public static string GetString387() {return StringCache[387] ?? DecodeString(387, 15607, 28); }
public static string GetString388() {return StringCache[388] ?? DecodeString(388, 15635, 20); }
public static string GetString389() {return StringCache[389] ?? DecodeString(389, 15655, 24); }
public static string GetString390() {return StringCache[390] ?? DecodeString(390, 15679, 2); }
public static string GetString391() {return StringCache[391] ?? DecodeString(391, 15681, 61); }
public static string GetString392() {return StringCache[392] ?? DecodeString(392, 15742, 59); }
/// <summary>
/// A 122-position range from 15801 ends just before 15923, the start of the single-position slot
/// that follows.
/// </summary>
public static string GetString393() {return StringCache[393] ?? DecodeString(393, 15801, 122); }
/// <summary>
/// A length of 1 covers only position 15923; slot 395 starts at 15924. Such short ranges still need
/// their own slot and cache entry like any other.
/// </summary>
public static string GetString394() {return StringCache[394] ?? DecodeString(394, 15923, 1); }
public static string GetString395() {return StringCache[395] ?? DecodeString(395, 15924, 20); }
/// <summary>
/// 15944 + 149 = 16093, the start of slot 397, keeping the run unbroken across a long entry.
/// </summary>
public static string GetString396() {return StringCache[396] ?? DecodeString(396, 15944, 149); }
public static string GetString397() {return StringCache[397] ?? DecodeString(397, 16093, 34); }
public static string GetString398() {return StringCache[398] ?? DecodeString(398, 16127, 7); }
public static string GetString399() {return StringCache[399] ?? DecodeString(399, 16134, 59); }
public static string GetString400() {return StringCache[400] ?? DecodeString(400, 16193, 37); }
public static string GetString401() {return StringCache[401] ?? DecodeString(401, 16230, 39); }
public static string GetString402() {return StringCache[402] ?? DecodeString(402, 16269, 96); }
public static string GetString403() {return StringCache[403] ?? DecodeString(403, 16365, 72); }
public static string GetString404() {return StringCache[404] ?? DecodeString(404, 16437, 40); }
public static string GetString405() {return StringCache[405] ?? DecodeString(405, 16477, 38); }
public static string GetString406() {return StringCache[406] ?? DecodeString(406, 16515, 30); }
public static string GetString407() {return StringCache[407] ?? DecodeString(407, 16545, 18); }
public static string GetString408() {return StringCache[408] ?? DecodeString(408, 16563, 5); }
public static string GetString409() {return StringCache[409] ?? DecodeString(409, 16568, 19); }
/// <summary>
/// Slots 410 and 411 have lengths 3 and 2: 16587 + 3 = 16590 and 16590 + 2 = 16592, the start of
/// slot 412.
/// </summary>
public static string GetString410() {return StringCache[410] ?? DecodeString(410, 16587, 3); }
public static string GetString411() {return StringCache[411] ?? DecodeString(411, 16590, 2); }
public static string GetString412() {return StringCache[412] ?? DecodeString(412, 16592, 33); }
public static string GetString413() {return StringCache[413] ?? DecodeString(413, 16625, 34); }
public static string GetString414() {return StringCache[414] ?? DecodeString(414, 16659, 29); }
public static string GetString415() {return StringCache[415] ?? DecodeString(415, 16688, 29); }
public static string GetString416() {return StringCache[416] ?? DecodeString(416, 16717, 48); }
public static string GetString417() {return StringCache[417] ?? DecodeString(417, 16765, 25); }
public static string GetString418() {return StringCache[418] ?? DecodeString(418, 16790, 6); }
public static string GetString419() {return StringCache[419] ?? DecodeString(419, 16796, 24); }
public static string GetString420() {return StringCache[420] ?? DecodeString(420, 16820, 52); }
public static string GetString421() {return StringCache[421] ?? DecodeString(421, 16872, 67); }
public static string GetString422() {return StringCache[422] ?? DecodeString(422, 16939, 30); }
public static string GetString423() {return StringCache[423] ?? DecodeString(423, 16969, 55); }
public static string GetString424() {return StringCache[424] ?? DecodeString(424, 17024, 29); }
public static string GetString425() {return StringCache[425] ?? DecodeString(425, 17053, 51); }
public static string GetString426() {return StringCache[426] ?? DecodeString(426, 17104, 52); }
public static string GetString427() {return StringCache[427] ?? DecodeString(427, 17156, 22); }
public static string GetString428() {return StringCache[428] ?? DecodeString(428, 17178, 31); }
public static string GetString429() {return StringCache[429] ?? DecodeString(429, 17209, 48); }
public static string GetString430() {return StringCache[430] ?? DecodeString(430, 17257, 54); }
public static string GetString431() {return StringCache[431] ?? DecodeString(431, 17311, 39); }
public static string GetString432() {return StringCache[432] ?? DecodeString(432, 17350, 74); }
public static string GetString433() {return StringCache[433] ?? DecodeString(433, 17424, 37); }
public static string GetString434() {return StringCache[434] ?? DecodeString(434, 17461, 72); }
public static string GetString435() {return StringCache[435] ?? DecodeString(435, 17533, 14); }
public static string GetString436() {return StringCache[436] ?? DecodeString(436, 17547, 6); }
public static string GetString437() {return StringCache[437] ?? DecodeString(437, 17553, 10); }
public static string GetString438() {return StringCache[438] ?? DecodeString(438, 17563, 16); }
public static string GetString439() {return StringCache[439] ?? DecodeString(439, 17579, 82); }
public static string GetString440() {return StringCache[440] ?? DecodeString(440, 17661, 4); }
public static string GetString441() {return StringCache[441] ?? DecodeString(441, 17665, 50); }
public static string GetString442() {return StringCache[442] ?? DecodeString(442, 17715, 21); }
public static string GetString443() {return StringCache[443] ?? DecodeString(443, 17736, 5); }
public static string GetString444() {return StringCache[444] ?? DecodeString(444, 17741, 109); }
public static string GetString445() {return StringCache[445] ?? DecodeString(445, 17850, 36); }
public static string GetString446() {return StringCache[446] ?? DecodeString(446, 17886, 36); }
public static string GetString447() {return StringCache[447] ?? DecodeString(447, 17922, 11); }
public static string GetString448() {return StringCache[448] ?? DecodeString(448, 17933, 48); }
public static string GetString449() {return StringCache[449] ?? DecodeString(449, 17981, 97); }
public static string GetString450() {return StringCache[450] ?? DecodeString(450, 18078, 38); }
/// <summary>
/// 18116 + 139 = 18255 feeds slot 452, which in turn ends at 18255 + 11 = 18266, the start of slot
/// 453.
/// </summary>
public static string GetString451() {return StringCache[451] ?? DecodeString(451, 18116, 139); }
public static string GetString452() {return StringCache[452] ?? DecodeString(452, 18255, 11); }
public static string GetString453() {return StringCache[453] ?? DecodeString(453, 18266, 3); }
/// <summary>
/// A 150-position range from 18269 ends at 18418; slot 455 picks up at 18419.
/// </summary>
public static string GetString454() {return StringCache[454] ?? DecodeString(454, 18269, 150); }
public static string GetString455() {return StringCache[455] ?? DecodeString(455, 18419, 79); }
public static string GetString456() {return StringCache[456] ?? DecodeString(456, 18498, 64); }
public static string GetString457() {return StringCache[457] ?? DecodeString(457, 18562, 11); }
public static string GetString458() {return StringCache[458] ?? DecodeString(458, 18573, 50); }
public static string GetString459() {return StringCache[459] ?? DecodeString(459, 18623, 14); }
public static string GetString460() {return StringCache[460] ?? DecodeString(460, 18637, 41); }
public static string GetString461() {return StringCache[461] ?? DecodeString(461, 18678, 6); }
public static string GetString462() {return StringCache[462] ?? DecodeString(462, 18684, 93); }
/// <summary>
/// Slots 463 through 466 form a cluster of very short ranges: 1, 2, 5 and 1 positions from 18777,
/// reaching 18786, the start of slot 467.
/// </summary>
public static string GetString463() {return StringCache[463] ?? DecodeString(463, 18777, 1); }
public static string GetString464() {return StringCache[464] ?? DecodeString(464, 18778, 2); }
public static string GetString465() {return StringCache[465] ?? DecodeString(465, 18780, 5); }
/// <summary>
/// Ends the short cluster at position 18785 alone. Because each range is this small, a one-off
/// error in any start here would shift every later slot's range by the same amount.
/// </summary>
public static string GetString466() {return StringCache[466] ?? DecodeString(466, 18785, 1); }
public static string GetString467() {return StringCache[467] ?? DecodeString(467, 18786, 16); }
public static string GetString468() {return StringCache[468] ?? DecodeString(468, 18802, 21); }
public static string GetString469() {return StringCache[469] ?? DecodeString(469, 18823, 32); }
public static string GetString470() {return StringCache[470] ?? DecodeString(470, 18855, 30); }
public static string GetString471() {return StringCache[471] ?? DecodeString(471, 18885, 37); }
public static string GetString472() {return StringCache[472] ?? DecodeString(472, 18922, 89); }
public static string GetString473() {return StringCache[473] ?? DecodeString(473, 19011, 50); }
public static string GetString474() {return StringCache[474] ?? DecodeString(474, 19061, 41); }
public static string GetString475() {return StringCache[475] ?? DecodeString(475, 19102, 78); }
/// <summary>
/// Another single position: 19180, with slot 477 starting at 19181.
/// </summary>
public static string GetString476() {return StringCache[476] ?? DecodeString(476, 19180, 1); }
public static string GetString477() {return StringCache[477] ?? DecodeString(477, 19181, 33); }
public static string GetString478() {return StringCache[478] ?? DecodeString(478, 19214, 3); }
public static string GetString479() {return StringCache[479] ?? DecodeString(479, 19217, 14); }
public static string GetString480() {return StringCache[480] ?? DecodeString(480, 19231, 10); }
public static string GetString481() {return StringCache[481] ?? DecodeString(481, 19241, 24); }
public static string GetString482() {return StringCache[482] ?? DecodeString(482, 19265, 29); }
public static string GetString483() {return StringCache[483] ?? DecodeString(483, 19294, 49); }
public static string GetString484() {return StringCache[484] ?? DecodeString(484, 19343, 34); }
public static string GetString485() {return StringCache[485] ?? DecodeString(485, 19377, 51); }
public static string GetString486() {return StringCache[486] ?? DecodeString(486, 19428, 35); }
public static string GetString487() {return StringCache[487] ?? DecodeString(487, 19463, 51); }
public static string GetString488() {return StringCache[488] ?? DecodeString(488, 19514, 23); }
public static string GetString489() {return StringCache[489] ?? DecodeString(489, 19537, 23); }
public static string GetString490() {return StringCache[490] ?? DecodeString(490, 19560, 29); }
public static string GetString491() {return StringCache[491] ?? DecodeString(491, 19589, 14); }
public static string GetString492() {return StringCache[492] ?? DecodeString(492, 19603, 72); }
/// <summary>
/// 19675 + 129 = 19804, the start of slot 494.
/// </summary>
public static string GetString493() {return StringCache[493] ?? DecodeString(493, 19675, 129); }
public static string GetString494() {return StringCache[494] ?? DecodeString(494, 19804, 30); }
public static string GetString495() {return StringCache[495] ?? DecodeString(495, 19834, 19); }
public static string GetString496() {return StringCache[496] ?? DecodeString(496, 19853, 71); }
public static string GetString497() {return StringCache[497] ?? DecodeString(497, 19924, 39); }
public static string GetString498() {return StringCache[498] ?? DecodeString(498, 19963, 39); }
public static string GetString499() {return StringCache[499] ?? DecodeString(499, 20002, 51); }
public static string GetString500() {return StringCache[500] ?? DecodeString(500, 20053, 60); }
public static string GetString501() {return StringCache[501] ?? DecodeString(501, 20113, 58); }
public static string GetString502() {return StringCache[502] ?? DecodeString(502, 20171, 37); }
public static string GetString503() {return StringCache[503] ?? DecodeString(503, 20208, 45); }
public static string GetString504() {return StringCache[504] ?? DecodeString(504, 20253, 60); }
public static string GetString505() {return StringCache[505] ?? DecodeString(505, 20313, 78); }
/// <summary>
/// 20391 + 151 = 20542. Slot 507 continues from there.
/// </summary>
public static string GetString506() {return StringCache[506] ?? DecodeString(506, 20391, 151); }
public static string GetString507() {return StringCache[507] ?? DecodeString(507, 20542, 39); }
public static string GetString508() {return StringCache[508] ?? DecodeString(508, 20581, 97); }
public static string GetString509() {return StringCache[509] ?? DecodeString(509, 20678, 41); }
/// <summary>
/// Covers position 20719 only; slot 511 starts at 20720.
/// </summary>
public static string GetString510() {return StringCache[510] ?? DecodeString(510, 20719, 1); }
public static string GetString511() {return StringCache[511] ?? DecodeString(511, 20720, 44); }
public static string GetString512() {return StringCache[512] ?? DecodeString(512, 20764, 79); }
public static string GetString513() {return StringCache[513] ?? DecodeString(513, 20843, 63); }
/// <summary>
/// 20906 + 111 = 21017, the start of slot 515.
/// </summary>
public static string GetString514() {return StringCache[514] ?? DecodeString(514, 20906, 111); }
public static string GetString515() {return StringCache[515] ?? DecodeString(515, 21017, 55); }
public static string GetString516() {return StringCache[516] ?? DecodeString(516, 21072, 43); }
public static string GetString517() {return StringCache[517] ?? DecodeString(517, 21115, 8); }
public static string GetString518() {return StringCache[518] ?? DecodeString(518, 21123, 60); }
public static string GetString519() {return StringCache[519] ?? DecodeString(519, 21183, 13); }
public static string GetString520() {return StringCache[520] ?? DecodeString(520, 21196, 3); }
public static string GetString521() {return StringCache[521] ?? DecodeString(521, 21199, 7); }
public static string GetString522() {return StringCache[522] ?? DecodeString(522, 21206, 38); }
public static string GetString523() {return StringCache[523] ?? DecodeString(523, 21244, 45); }
public static string GetString524() {return StringCache[524] ?? DecodeString(524, 21289, 14); }
/// <summary>
/// 21303 + 102 = 21405, the start of slot 526.
/// </summary>
public static string GetString525() {return StringCache[525] ?? DecodeString(525, 21303, 102); }
public static string GetString526() {return StringCache[526] ?? DecodeString(526, 21405, 55); }
public static string GetString527() {return StringCache[527] ?? DecodeString(527, 21460, 53); }
public static string GetString528() {return StringCache[528] ?? DecodeString(528, 21513, 56); }
public static string GetString529() {return StringCache[529] ?? DecodeString(529, 21569, 78); }
public static string GetString530() {return StringCache[530] ?? DecodeString(530, 21647, 38); }
public static string GetString531() {return StringCache[531] ?? DecodeString(531, 21685, 37); }
public static string GetString532() {return StringCache[532] ?? DecodeString(532, 21722, 7); }
public static string GetString533() {return StringCache[533] ?? DecodeString(533, 21729, 32); }
public static string GetString534() {return StringCache[534] ?? DecodeString(534, 21761, 30); }
public static string GetString535() {return StringCache[535] ?? DecodeString(535, 21791, 70); }
public static string GetString536() {return StringCache[536] ?? DecodeString(536, 21861, 9); }
public static string GetString537() {return StringCache[537] ?? DecodeString(537, 21870, 56); }
public static string GetString538() {return StringCache[538] ?? DecodeString(538, 21926, 53); }
public static string GetString539() {return StringCache[539] ?? DecodeString(539, 21979, 86); }
public static string GetString540() {return StringCache[540] ?? DecodeString(540, 22065, 56); }
public static string GetString541() {return StringCache[541] ?? DecodeString(541, 22121, 32); }
public static string GetString542() {return StringCache[542] ?? DecodeString(542, 22153, 12); }
public static string GetString543() {return StringCache[543] ?? DecodeString(543, 22165, 8); }
public static string GetString544() {return StringCache[544] ?? DecodeString(544, 22173, 3); }
public static string GetString545() {return StringCache[545] ?? DecodeString(545, 22176, 19); }
public static string GetString546() {return StringCache[546] ?? DecodeString(546, 22195, 2); }
public static string GetString547() {return StringCache[547] ?? DecodeString(547, 22197, 38); }
/// <summary>
/// 22235 + 122 = 22357, the start of slot 549.
/// </summary>
public static string GetString548() {return StringCache[548] ?? DecodeString(548, 22235, 122); }
public static string GetString549() {return StringCache[549] ?? DecodeString(549, 22357, 38); }
public static string GetString550() {return StringCache[550] ?? DecodeString(550, 22395, 62); }
public static string GetString551() {return StringCache[551] ?? DecodeString(551, 22457, 39); }
/// <summary>
/// 22496 + 123 = 22619, which is where the long slot 553 range begins.
/// </summary>
public static string GetString552() {return StringCache[552] ?? DecodeString(552, 22496, 123); }
/// <summary>
/// Covers 257 positions, 22619 through 22875, and is longer than any other range here except slot
/// 577. Slot 554 starts at 22876.
/// </summary>
public static string GetString553() {return StringCache[553] ?? DecodeString(553, 22619, 257); }
public static string GetString554() {return StringCache[554] ?? DecodeString(554, 22876, 35); }
public static string GetString555() {return StringCache[555] ?? DecodeString(555, 22911, 2); }
/// <summary>
/// Slot 555 covers 22911 and 22912, and this slot covers 22913 alone; slot 557 starts at 22914.
/// </summary>
public static string GetString556() {return StringCache[556] ?? DecodeString(556, 22913, 1); }
public static string GetString557() {return StringCache[557] ?? DecodeString(557, 22914, 68); }
public static string GetString558() {return StringCache[558] ?? DecodeString(558, 22982, 74); }
public static string GetString559() {return StringCache[559] ?? DecodeString(559, 23056, 45); }
public static string GetString560() {return StringCache[560] ?? DecodeString(560, 23101, 8); }
public static string GetString561() {return StringCache[561] ?? DecodeString(561, 23109, 6); }
public static string GetString562() {return StringCache[562] ?? DecodeString(562, 23115, 31); }
public static string GetString563() {return StringCache[563] ?? DecodeString(563, 23146, 73); }
public static string GetString564() {return StringCache[564] ?? DecodeString(564, 23219, 70); }
public static string GetString565() {return StringCache[565] ?? DecodeString(565, 23289, 21); }
public static string GetString566() {return StringCache[566] ?? DecodeString(566, 23310, 55); }
public static string GetString567() {return StringCache[567] ?? DecodeString(567, 23365, 48); }
public static string GetString568() {return StringCache[568] ?? DecodeString(568, 23413, 8); }
public static string GetString569() {return StringCache[569] ?? DecodeString(569, 23421, 72); }
public static string GetString570() {return StringCache[570] ?? DecodeString(570, 23493, 31); }
public static string GetString571() {return StringCache[571] ?? DecodeString(571, 23524, 26); }
/// <summary>
/// Slots 572 and 573 each take one position, 23550 and then 23551. Slot 574 starts at 23552.
/// </summary>
public static string GetString572() {return StringCache[572] ?? DecodeString(572, 23550, 1); }
public static string GetString573() {return StringCache[573] ?? DecodeString(573, 23551, 1); }
public static string GetString574() {return StringCache[574] ?? DecodeString(574, 23552, 11); }
public static string GetString575() {return StringCache[575] ?? DecodeString(575, 23563, 66); }
public static string GetString576() {return StringCache[576] ?? DecodeString(576, 23629, 48); }
/// <summary>
/// The longest range shown: 456 positions from 23677, ending at 24132. Slot 578 therefore starts at
/// 23677 + 456 = 24133. Its first call hands DecodeString more positions than any other accessor
/// here.
/// </summary>
public static string GetString577() {return StringCache[577] ?? DecodeString(577, 23677, 456); }
/// <summary>
/// Picks up at 24133, the first position after slot 577, and covers 17 positions up to 24149.
/// </summary>
public static string GetString578() {return StringCache[578] ?? DecodeString(578, 24133, 17); }
public static string GetString579() {return StringCache[579] ?? DecodeString(579, 24150, 8); }
public static string GetString580() {return StringCache[580] ?? DecodeString(580, 24158, 16); }
public static string GetString581() {return StringCache[581] ?? DecodeString(581, 24174, 6); }
public static string GetString582() {return StringCache[582] ?? DecodeString(582, 24180, 3); }
public static string GetString583() {return StringCache[583] ?? DecodeString(583, 24183, 13); }
public static string GetString584() {return StringCache[584] ?? DecodeString(584, 24196, 9); }
public static string GetString585() {return StringCache[585] ?? DecodeString(585, 24205, 11); }
public static string GetString586() {return StringCache[586] ?? DecodeString(586, 24216, 17); }
public static string GetString587() {return StringCache[587] ?? DecodeString(587, 24233, 19); }
public static string GetString588() {return StringCache[588] ?? DecodeString(588, 24252, 20); }
public static string GetString589() {return StringCache[589] ?? DecodeString(589, 24272, 18); }
public static string GetString590() {return StringCache[590] ?? DecodeString(590, 24290, 33); }
public static string GetString591() {return StringCache[591] ?? DecodeString(591, 24323, 32); }
public static string GetString592() {return StringCache[592] ?? DecodeString(592, 24355, 54); }
public static string GetString593() {return StringCache[593] ?? DecodeString(593, 24409, 2); }
public static string GetString594() {return StringCache[594] ?? DecodeString(594, 24411, 35); }
public static string GetString595() {return StringCache[595] ?? DecodeString(595, 24446, 39); }
public static string GetString596() {return StringCache[596] ?? DecodeString(596, 24485, 86); }
public static string GetString597() {return StringCache[597] ?? DecodeString(597, 24571, 47); }
public static string GetString598() {return StringCache[598] ?? DecodeString(598, 24618, 85); }
public static string GetString599() {return StringCache[599] ?? DecodeString(599, 24703, 37); }
public static string GetString600() {return StringCache[600] ?? DecodeString(600, 24740, 37); }
/// <summary>
/// 24777 + 117 = 24894, the start of slot 602.
/// </summary>
public static string GetString601() {return StringCache[601] ?? DecodeString(601, 24777, 117); }
public static string GetString602() {return StringCache[602] ?? DecodeString(602, 24894, 14); }
public static string GetString603() {return StringCache[603] ?? DecodeString(603, 24908, 9); }
public static string GetString604() {return StringCache[604] ?? DecodeString(604, 24917, 11); }
public static string GetString605() {return StringCache[605] ?? DecodeString(605, 24928, 11); }
public static string GetString606() {return StringCache[606] ?? DecodeString(606, 24939, 99); }
/// <summary>
/// 25038 + 142 = 25180, where the 4-position slot 608 begins.
/// </summary>
public static string GetString607() {return StringCache[607] ?? DecodeString(607, 25038, 142); }
public static string GetString608() {return StringCache[608] ?? DecodeString(608, 25180, 4); }
public static string GetString609() {return StringCache[609] ?? DecodeString(609, 25184, 31); }
public static string GetString610() {return StringCache[610] ?? DecodeString(610, 25215, 11); }
public static string GetString611() {return StringCache[611] ?? DecodeString(611, 25226, 21); }
public static string GetString612() {return StringCache[612] ?? DecodeString(612, 25247, 13); }
public static string GetString613() {return StringCache[613] ?? DecodeString(613, 25260, 15); }
/// <summary>
/// Slots 614 through 617 share a length of 7 and start at 25275, 25282, 25289 and 25296. Equal
/// lengths make the starts step by exactly 7.
/// </summary>
public static string GetString614() {return StringCache[614] ?? DecodeString(614, 25275, 7); }
public static string GetString615() {return StringCache[615] ?? DecodeString(615, 25282, 7); }
public static string GetString616() {return StringCache[616] ?? DecodeString(616, 25289, 7); }
/// <summary>
/// Ends the run of four 7-position ranges at 25302. Slot 618 starts at 25296 + 7 = 25303.
/// </summary>
public static string GetString617() {return StringCache[617] ?? DecodeString(617, 25296, 7); }
public static string GetString618() {return StringCache[618] ?? DecodeString(618, 25303, 16); }
public static string GetString619() {return StringCache[619] ?? DecodeString(619, 25319, 22); }
public static string GetString620() {return StringCache[620] ?? DecodeString(620, 25341, 16); }
public static string GetString621() {return StringCache[621] ?? DecodeString(621, 25357, 33); }
public static string GetString622() {return StringCache[622] ?? DecodeString(622, 25390, 58); }
public static string GetString623() {return StringCache[623] ?? DecodeString(623, 25448, 41); }
/// <summary>
/// 25489 + 46 = 25535 hands off to slot 625, the last accessor shown.
/// </summary>
public static string GetString624() {return StringCache[624] ?? DecodeString(624, 25489, 46); }
/// <summary>
/// The final range shown covers position 25535 only. The positions used by slots 374 through 625
/// therefore run from 15067 to 25535, a span of 25536 − 15067 = 10469 positions. An accessor added
/// after this one would start at 25536 and use slot 626 for both the index and the first argument.
/// </summary>
public static string GetString625() {return StringCache[625] ?? DecodeString(625, 25535, 1); }
  }
}
