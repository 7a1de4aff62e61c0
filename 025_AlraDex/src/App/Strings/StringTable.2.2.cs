/*
 * Serves stored strings by number, 374 through 747, for the partial StringTable class. Each
 * GetStringN first reads slot N of the shared Cache and returns it if it is not null. Only when
 * the slot is null does it call DecodeString with N, a start position and a size. The starts are
 * packed back to back: each one equals the previous method's start plus its size, running from
 * 10789 up to 25916 with a final size of 8. No method in this part writes to Cache or takes a
 * lock, so whether a slot is filled after a decode depends on other members of the class.
 */
namespace App.Strings
{
 internal partial class StringTable : global::System.Object
{
 /// <summary>
 /// GetString374 is the first accessor in this part. It pairs Cache slot 374 with the span that
 /// starts at 10789 and has size 176, so the span ends at 10965, which is the start used by
 /// GetString375.
 /// </summary>
 public static global::System.String GetString374()
 {
  // The ?? operator reads Cache[374] only once. If that slot holds any non-null string, it is
  // returned as is and DecodeString is never called, so only a null slot leads to a decode.
  return Cache[374] ?? DecodeString(374, 10789, 176);
 }

 public static global::System.String GetString375()
 {
  // Worked trace: 10789 plus 176 from GetString374 gives this start of 10965. Changing any size in
  // this part would therefore mean shifting every later start for the spans to stay adjacent.
  return Cache[375] ?? DecodeString(375, 10965, 29);
 }

 /// <summary>
 /// These accessors are public static members of an internal class. Code anywhere in the same
 /// assembly can call them without an instance, but callers outside the assembly cannot reach them
 /// unless internal access is granted.
 /// </summary>
 public static global::System.String GetString376()
 {
  // No lock surrounds the null check and the call. Two threads that both find Cache[376] null may
  // therefore each call DecodeString with 376, 10994 and 16, and this method keeps no other state
  // that could coordinate them.
  return Cache[376] ?? DecodeString(376, 10994, 16);
 }

 public static global::System.String GetString377()
 {
  // 11010 equals 10994 plus the size 16 passed by GetString376. This span of 65 ends at 11075,
  // where GetString378 starts with the same size of 65.
  return Cache[377] ?? DecodeString(377, 11010, 65);
 }

 public static global::System.String GetString378()
 {
  return Cache[378] ?? DecodeString(378, 11075, 65);
 }

 public static global::System.String GetString379()
 {
  return Cache[379] ?? DecodeString(379, 11140, 27);
 }

 public static global::System.String GetString380()
 {
  // The span here runs from 11167 to 11278, with size 111. GetString381 then starts at 11278 with
  // size 4, so long and short spans sit next to each other with no padding between them.
  return Cache[380] ?? DecodeString(380, 11167, 111);
 }

 public static global::System.String GetString381()
 {
  return Cache[381] ?? DecodeString(381, 11278, 4);
 }

 public static global::System.String GetString382()
 {
  return Cache[382] ?? DecodeString(382, 11282, 19);
 }

 public static global::System.String GetString383()
 {
  return Cache[383] ?? DecodeString(383, 11301, 41);
 }

 public static global::System.String GetString384()
 {
  return Cache[384] ?? DecodeString(384, 11342, 54);
 }

 public static global::System.String GetString385()
 {
  return Cache[385] ?? DecodeString(385, 11396, 67);
 }

 public static global::System.String GetString386()
 {
  return Cache[386] ?? DecodeString(386, 11463, 29);
 }

 public static global::System.String GetString387()
 {
  // A size of 2 gives the span 11492 to 11494. Sizes in this part range from 1 up to 398 and none
  // of them is zero, so no call from here asks DecodeString for an empty span.
  return Cache[387] ?? DecodeString(387, 11492, 2);
 }

 public static global::System.String GetString388()
 {
  return Cache[388] ?? DecodeString(388, 11494, 19);
 }

 public static global::System.String GetString389()
 {
  return Cache[389] ?? DecodeString(389, 11513, 40);
 }

 public static global::System.String GetString390()
 {
  return Cache[390] ?? DecodeString(390, 11553, 38);
 }

 public static global::System.String GetString391()
 {
  // Index 391 is used both as the Cache slot and as DecodeString's first argument. Keeping these
  // two equal in every accessor is what ties a slot to its span; a mismatch would serve one slot
  // from another entry's span.
  return Cache[391] ?? DecodeString(391, 11591, 76);
 }

 public static global::System.String GetString392()
 {
  return Cache[392] ?? DecodeString(392, 11667, 68);
 }

 public static global::System.String GetString393()
 {
  return Cache[393] ?? DecodeString(393, 11735, 38);
 }

 public static global::System.String GetString394()
 {
  // With start 11773 and size 145, this span ends at 11918, which is the start given by
  // GetString395. It is among the longer spans in the first thirty accessors of this part.
  return Cache[394] ?? DecodeString(394, 11773, 145);
 }

 public static global::System.String GetString395()
 {
  return Cache[395] ?? DecodeString(395, 11918, 78);
 }

 public static global::System.String GetString396()
 {
  return Cache[396] ?? DecodeString(396, 11996, 20);
 }

 public static global::System.String GetString397()
 {
  return Cache[397] ?? DecodeString(397, 12016, 54);
 }

 public static global::System.String GetString398()
 {
  return Cache[398] ?? DecodeString(398, 12070, 58);
 }

 public static global::System.String GetString399()
 {
  return Cache[399] ?? DecodeString(399, 12128, 43);
 }

 public static global::System.String GetString400()
 {
  // GetString400 covers 12171 to 12264, with size 93. The method number, the slot and the first
  // argument all read 400, matching the pattern of the accessors around it.
  return Cache[400] ?? DecodeString(400, 12171, 93);
 }

 public static global::System.String GetString401()
 {
  return Cache[401] ?? DecodeString(401, 12264, 67);
 }

 public static global::System.String GetString402()
 {
  return Cache[402] ?? DecodeString(402, 12331, 56);
 }

 public static global::System.String GetString403()
 {
  return Cache[403] ?? DecodeString(403, 12387, 74);
 }

 public static global::System.String GetString404()
 {
  // Start 12461 plus size 154 gives 12615. That is exactly the start that GetString405 below hands
  // to DecodeString.
  return Cache[404] ?? DecodeString(404, 12461, 154);
 }

 public static global::System.String GetString405()
 {
  return Cache[405] ?? DecodeString(405, 12615, 86);
 }

 public static global::System.String GetString406()
 {
  // GetString406 and GetString410 both use size 2, at 12701 and 12918. An equal size shares
  // nothing between them, because each keeps its own slot and its own start.
  return Cache[406] ?? DecodeString(406, 12701, 2);
 }

 public static global::System.String GetString407()
 {
  return Cache[407] ?? DecodeString(407, 12703, 75);
 }

 public static global::System.String GetString408()
 {
  return Cache[408] ?? DecodeString(408, 12778, 103);
 }

 public static global::System.String GetString409()
 {
  return Cache[409] ?? DecodeString(409, 12881, 37);
 }

 public static global::System.String GetString410()
 {
  return Cache[410] ?? DecodeString(410, 12918, 2);
 }

 public static global::System.String GetString411()
 {
  // Size 1 is the smallest size in this part. Here the span is the single position 12920, and
  // GetString412 continues at 12921.
  return Cache[411] ?? DecodeString(411, 12920, 1);
 }

 public static global::System.String GetString412()
 {
  return Cache[412] ?? DecodeString(412, 12921, 30);
 }

 public static global::System.String GetString413()
 {
  return Cache[413] ?? DecodeString(413, 12951, 34);
 }

 public static global::System.String GetString414()
 {
  return Cache[414] ?? DecodeString(414, 12985, 52);
 }

 public static global::System.String GetString415()
 {
  return Cache[415] ?? DecodeString(415, 13037, 25);
 }

 public static global::System.String GetString416()
 {
  return Cache[416] ?? DecodeString(416, 13062, 87);
 }

 public static global::System.String GetString417()
 {
  return Cache[417] ?? DecodeString(417, 13149, 42);
 }

 public static global::System.String GetString418()
 {
  return Cache[418] ?? DecodeString(418, 13191, 13);
 }

 public static global::System.String GetString419()
 {
  // 13204 plus 100 gives 13304, where GetString420 begins with size 106. Together these two
  // adjacent spans cover 13204 to 13410.
  return Cache[419] ?? DecodeString(419, 13204, 100);
 }

 public static global::System.String GetString420()
 {
  return Cache[420] ?? DecodeString(420, 13304, 106);
 }

 public static global::System.String GetString421()
 {
  return Cache[421] ?? DecodeString(421, 13410, 55);
 }

 public static global::System.String GetString422()
 {
  return Cache[422] ?? DecodeString(422, 13465, 34);
 }

 public static global::System.String GetString423()
 {
  return Cache[423] ?? DecodeString(423, 13499, 27);
 }

 public static global::System.String GetString424()
 {
  return Cache[424] ?? DecodeString(424, 13526, 31);
 }

 public static global::System.String GetString425()
 {
  return Cache[425] ?? DecodeString(425, 13557, 54);
 }

 public static global::System.String GetString426()
 {
  return Cache[426] ?? DecodeString(426, 13611, 48);
 }

 public static global::System.String GetString427()
 {
  return Cache[427] ?? DecodeString(427, 13659, 59);
 }

 public static global::System.String GetString428()
 {
  return Cache[428] ?? DecodeString(428, 13718, 13);
 }

 public static global::System.String GetString429()
 {
  return Cache[429] ?? DecodeString(429, 13731, 35);
 }

 public static global::System.String GetString430()
 {
  return Cache[430] ?? DecodeString(430, 13766, 45);
 }

 public static global::System.String GetString431()
 {
  return Cache[431] ?? DecodeString(431, 13811, 4);
 }

 public static global::System.String GetString432()
 {
  // GetString432 spans 13815 to 14053, with size 238. GetString433 follows it directly with size
  // 302, so the pair takes 540 positions.
  return Cache[432] ?? DecodeString(432, 13815, 238);
 }

 public static global::System.String GetString433()
 {
  // 14053 plus 302 gives 14355. After this, accessors 434 through 447 use sizes of 16 or less.
  return Cache[433] ?? DecodeString(433, 14053, 302);
 }

 public static global::System.String GetString434()
 {
  return Cache[434] ?? DecodeString(434, 14355, 12);
 }

 public static global::System.String GetString435()
 {
  // GetString434 and GetString435 each use size 12, at 14355 and 14367. So 434 ends exactly where
  // 435 starts, and 435 ends at 14379.
  return Cache[435] ?? DecodeString(435, 14367, 12);
 }

 public static global::System.String GetString436()
 {
  return Cache[436] ?? DecodeString(436, 14379, 8);
 }

 public static global::System.String GetString437()
 {
  return Cache[437] ?? DecodeString(437, 14387, 12);
 }

 public static global::System.String GetString438()
 {
  return Cache[438] ?? DecodeString(438, 14399, 15);
 }

 public static global::System.String GetString439()
 {
  return Cache[439] ?? DecodeString(439, 14414, 16);
 }

 public static global::System.String GetString440()
 {
  return Cache[440] ?? DecodeString(440, 14430, 10);
 }

 public static global::System.String GetString441()
 {
  return Cache[441] ?? DecodeString(441, 14440, 11);
 }

 public static global::System.String GetString442()
 {
  return Cache[442] ?? DecodeString(442, 14451, 6);
 }

 public static global::System.String GetString443()
 {
  return Cache[443] ?? DecodeString(443, 14457, 10);
 }

 public static global::System.String GetString444()
 {
  return Cache[444] ?? DecodeString(444, 14467, 9);
 }

 public static global::System.String GetString445()
 {
  return Cache[445] ?? DecodeString(445, 14476, 6);
 }

 public static global::System.String GetString446()
 {
  // Another size-1 span: position 14482 on its own. GetString447 follows it at 14483 with size 4.
  return Cache[446] ?? DecodeString(446, 14482, 1);
 }

 public static global::System.String GetString447()
 {
  return Cache[447] ?? DecodeString(447, 14483, 4);
 }

 public static global::System.String GetString448()
 {
  return Cache[448] ?? DecodeString(448, 14487, 47);
 }

 public static global::System.String GetString449()
 {
  return Cache[449] ?? DecodeString(449, 14534, 43);
 }

 public static global::System.String GetString450()
 {
  // Size 3 here gives the span 14577 to 14580, and GetString451 picks up at 14580 with size 16.
  return Cache[450] ?? DecodeString(450, 14577, 3);
 }

 public static global::System.String GetString451()
 {
  return Cache[451] ?? DecodeString(451, 14580, 16);
 }

 public static global::System.String GetString452()
 {
  return Cache[452] ?? DecodeString(452, 14596, 15);
 }

 public static global::System.String GetString453()
 {
  return Cache[453] ?? DecodeString(453, 14611, 48);
 }

 public static global::System.String GetString454()
 {
  return Cache[454] ?? DecodeString(454, 14659, 28);
 }

 public static global::System.String GetString455()
 {
  return Cache[455] ?? DecodeString(455, 14687, 34);
 }

 public static global::System.String GetString456()
 {
  return Cache[456] ?? DecodeString(456, 14721, 2);
 }

 public static global::System.String GetString457()
 {
  return Cache[457] ?? DecodeString(457, 14723, 4);
 }

 public static global::System.String GetString458()
 {
  return Cache[458] ?? DecodeString(458, 14727, 41);
 }

 public static global::System.String GetString459()
 {
  return Cache[459] ?? DecodeString(459, 14768, 14);
 }

 public static global::System.String GetString460()
 {
  return Cache[460] ?? DecodeString(460, 14782, 20);
 }

 public static global::System.String GetString461()
 {
  return Cache[461] ?? DecodeString(461, 14802, 14);
 }

 public static global::System.String GetString462()
 {
  // GetString462 covers 14816 to 14996 with size 180. GetString463 continues from 14996 with size
  // 214, ending at 15210.
  return Cache[462] ?? DecodeString(462, 14816, 180);
 }

 public static global::System.String GetString463()
 {
  return Cache[463] ?? DecodeString(463, 14996, 214);
 }

 public static global::System.String GetString464()
 {
  return Cache[464] ?? DecodeString(464, 15210, 14);
 }

 public static global::System.String GetString465()
 {
  return Cache[465] ?? DecodeString(465, 15224, 65);
 }

 public static global::System.String GetString466()
 {
  return Cache[466] ?? DecodeString(466, 15289, 145);
 }

 public static global::System.String GetString467()
 {
  // Start 15434 with size 259 ends at 15693. GetString468 continues from there with size 181,
  // ending at 15874.
  return Cache[467] ?? DecodeString(467, 15434, 259);
 }

 public static global::System.String GetString468()
 {
  return Cache[468] ?? DecodeString(468, 15693, 181);
 }

 public static global::System.String GetString469()
 {
  return Cache[469] ?? DecodeString(469, 15874, 24);
 }

 public static global::System.String GetString470()
 {
  return Cache[470] ?? DecodeString(470, 15898, 6);
 }

 public static global::System.String GetString471()
 {
  return Cache[471] ?? DecodeString(471, 15904, 19);
 }

 public static global::System.String GetString472()
 {
  return Cache[472] ?? DecodeString(472, 15923, 111);
 }

 public static global::System.String GetString473()
 {
  return Cache[473] ?? DecodeString(473, 16034, 44);
 }

 public static global::System.String GetString474()
 {
  return Cache[474] ?? DecodeString(474, 16078, 58);
 }

 public static global::System.String GetString475()
 {
  return Cache[475] ?? DecodeString(475, 16136, 19);
 }

 public static global::System.String GetString476()
 {
  return Cache[476] ?? DecodeString(476, 16155, 53);
 }

 public static global::System.String GetString477()
 {
  // 16208 plus 190 gives 16398, which is the start GetString478 passes with size 52.
  return Cache[477] ?? DecodeString(477, 16208, 190);
 }

 public static global::System.String GetString478()
 {
  return Cache[478] ?? DecodeString(478, 16398, 52);
 }

 public static global::System.String GetString479()
 {
  return Cache[479] ?? DecodeString(479, 16450, 113);
 }

 public static global::System.String GetString480()
 {
  return Cache[480] ?? DecodeString(480, 16563, 25);
 }

 public static global::System.String GetString481()
 {
  return Cache[481] ?? DecodeString(481, 16588, 7);
 }

 public static global::System.String GetString482()
 {
  // Sizes alternate between 44 and 38 from 482 to 485, with starts at 16595, 16639, 16677 and
  // 16721. Even so, each start still equals the previous start plus its size.
  return Cache[482] ?? DecodeString(482, 16595, 44);
 }

 public static global::System.String GetString483()
 {
  return Cache[483] ?? DecodeString(483, 16639, 38);
 }

 public static global::System.String GetString484()
 {
  return Cache[484] ?? DecodeString(484, 16677, 44);
 }

 public static global::System.String GetString485()
 {
  return Cache[485] ?? DecodeString(485, 16721, 38);
 }

 public static global::System.String GetString486()
 {
  return Cache[486] ?? DecodeString(486, 16759, 14);
 }

 public static global::System.String GetString487()
 {
  // GetString487 has size 378, one of the two largest in this part. 16773 plus 378 gives 17151.
  return Cache[487] ?? DecodeString(487, 16773, 378);
 }

 public static global::System.String GetString488()
 {
  return Cache[488] ?? DecodeString(488, 17151, 44);
 }

 public static global::System.String GetString489()
 {
  return Cache[489] ?? DecodeString(489, 17195, 11);
 }

 public static global::System.String GetString490()
 {
  return Cache[490] ?? DecodeString(490, 17206, 12);
 }

 public static global::System.String GetString491()
 {
  return Cache[491] ?? DecodeString(491, 17218, 27);
 }

 public static global::System.String GetString492()
 {
  return Cache[492] ?? DecodeString(492, 17245, 69);
 }

 public static global::System.String GetString493()
 {
  return Cache[493] ?? DecodeString(493, 17314, 46);
 }

 public static global::System.String GetString494()
 {
  return Cache[494] ?? DecodeString(494, 17360, 75);
 }

 public static global::System.String GetString495()
 {
  return Cache[495] ?? DecodeString(495, 17435, 78);
 }

 public static global::System.String GetString496()
 {
  return Cache[496] ?? DecodeString(496, 17513, 81);
 }

 public static global::System.String GetString497()
 {
  return Cache[497] ?? DecodeString(497, 17594, 83);
 }

 public static global::System.String GetString498()
 {
  return Cache[498] ?? DecodeString(498, 17677, 23);
 }

 public static global::System.String GetString499()
 {
  return Cache[499] ?? DecodeString(499, 17700, 4);
 }

 public static global::System.String GetString500()
 {
  // Sizes 27, 33, 5 and 14 appear for 500 to 503, with starts 17704, 17731, 17764 and 17769. The
  // same sizes appear again for 506 to 509, with starts 17810, 17837, 17870 and 17875, yet each
  // still uses its own slot and its own start.
  return Cache[500] ?? DecodeString(500, 17704, 27);
 }

 public static global::System.String GetString501()
 {
  return Cache[501] ?? DecodeString(501, 17731, 33);
 }

 public static global::System.String GetString502()
 {
  return Cache[502] ?? DecodeString(502, 17764, 5);
 }

 public static global::System.String GetString503()
 {
  return Cache[503] ?? DecodeString(503, 17769, 14);
 }

 public static global::System.String GetString504()
 {
  return Cache[504] ?? DecodeString(504, 17783, 23);
 }

 public static global::System.String GetString505()
 {
  return Cache[505] ?? DecodeString(505, 17806, 4);
 }

 public static global::System.String GetString506()
 {
  // 17810 is 17806 plus the size 4 used by GetString505. From here the 27, 33, 5, 14 size sequence
  // repeats.
  return Cache[506] ?? DecodeString(506, 17810, 27);
 }

 public static global::System.String GetString507()
 {
  return Cache[507] ?? DecodeString(507, 17837, 33);
 }

 public static global::System.String GetString508()
 {
  return Cache[508] ?? DecodeString(508, 17870, 5);
 }

 public static global::System.String GetString509()
 {
  return Cache[509] ?? DecodeString(509, 17875, 14);
 }

 public static global::System.String GetString510()
 {
  return Cache[510] ?? DecodeString(510, 17889, 41);
 }

 public static global::System.String GetString511()
 {
  return Cache[511] ?? DecodeString(511, 17930, 12);
 }

 public static global::System.String GetString512()
 {
  return Cache[512] ?? DecodeString(512, 17942, 78);
 }

 public static global::System.String GetString513()
 {
  // Start 18020 with size 115 ends at 18135, the start for GetString514.
  return Cache[513] ?? DecodeString(513, 18020, 115);
 }

 public static global::System.String GetString514()
 {
  return Cache[514] ?? DecodeString(514, 18135, 31);
 }

 public static global::System.String GetString515()
 {
  return Cache[515] ?? DecodeString(515, 18166, 25);
 }

 public static global::System.String GetString516()
 {
  return Cache[516] ?? DecodeString(516, 18191, 56);
 }

 public static global::System.String GetString517()
 {
  return Cache[517] ?? DecodeString(517, 18247, 71);
 }

 public static global::System.String GetString518()
 {
  return Cache[518] ?? DecodeString(518, 18318, 103);
 }

 public static global::System.String GetString519()
 {
  return Cache[519] ?? DecodeString(519, 18421, 86);
 }

 public static global::System.String GetString520()
 {
  return Cache[520] ?? DecodeString(520, 18507, 48);
 }

 public static global::System.String GetString521()
 {
  return Cache[521] ?? DecodeString(521, 18555, 14);
 }

 public static global::System.String GetString522()
 {
  return Cache[522] ?? DecodeString(522, 18569, 106);
 }

 public static global::System.String GetString523()
 {
  return Cache[523] ?? DecodeString(523, 18675, 47);
 }

 public static global::System.String GetString524()
 {
  return Cache[524] ?? DecodeString(524, 18722, 51);
 }

 public static global::System.String GetString525()
 {
  // From 525 to 529 the sizes are 1, 1, 2, 2 and 1. Together they cover 18773 to 18780, which is
  // seven positions.
  return Cache[525] ?? DecodeString(525, 18773, 1);
 }

 public static global::System.String GetString526()
 {
  return Cache[526] ?? DecodeString(526, 18774, 1);
 }

 public static global::System.String GetString527()
 {
  return Cache[527] ?? DecodeString(527, 18775, 2);
 }

 public static global::System.String GetString528()
 {
  return Cache[528] ?? DecodeString(528, 18777, 2);
 }

 public static global::System.String GetString529()
 {
  return Cache[529] ?? DecodeString(529, 18779, 1);
 }

 public static global::System.String GetString530()
 {
  return Cache[530] ?? DecodeString(530, 18780, 13);
 }

 public static global::System.String GetString531()
 {
  return Cache[531] ?? DecodeString(531, 18793, 51);
 }

 public static global::System.String GetString532()
 {
  return Cache[532] ?? DecodeString(532, 18844, 57);
 }

 public static global::System.String GetString533()
 {
  return Cache[533] ?? DecodeString(533, 18901, 13);
 }

 public static global::System.String GetString534()
 {
  return Cache[534] ?? DecodeString(534, 18914, 35);
 }

 public static global::System.String GetString535()
 {
  return Cache[535] ?? DecodeString(535, 18949, 8);
 }

 public static global::System.String GetString536()
 {
  return Cache[536] ?? DecodeString(536, 18957, 20);
 }

 public static global::System.String GetString537()
 {
  return Cache[537] ?? DecodeString(537, 18977, 2);
 }

 public static global::System.String GetString538()
 {
  return Cache[538] ?? DecodeString(538, 18979, 4);
 }

 public static global::System.String GetString539()
 {
  return Cache[539] ?? DecodeString(539, 18983, 4);
 }

 public static global::System.String GetString540()
 {
  // Accessors 538 to 541 each take size 4, at 18979, 18983, 18987 and 18991. GetString542 then
  // takes size 3 from 18995.
  return Cache[540] ?? DecodeString(540, 18987, 4);
 }

 public static global::System.String GetString541()
 {
  return Cache[541] ?? DecodeString(541, 18991, 4);
 }

 public static global::System.String GetString542()
 {
  return Cache[542] ?? DecodeString(542, 18995, 3);
 }

 public static global::System.String GetString543()
 {
  return Cache[543] ?? DecodeString(543, 18998, 1);
 }

 public static global::System.String GetString544()
 {
  return Cache[544] ?? DecodeString(544, 18999, 4);
 }

 public static global::System.String GetString545()
 {
  return Cache[545] ?? DecodeString(545, 19003, 5);
 }

 public static global::System.String GetString546()
 {
  return Cache[546] ?? DecodeString(546, 19008, 39);
 }

 public static global::System.String GetString547()
 {
  return Cache[547] ?? DecodeString(547, 19047, 43);
 }

 public static global::System.String GetString548()
 {
  return Cache[548] ?? DecodeString(548, 19090, 50);
 }

 public static global::System.String GetString549()
 {
  return Cache[549] ?? DecodeString(549, 19140, 63);
 }

 public static global::System.String GetString550()
 {
  return Cache[550] ?? DecodeString(550, 19203, 41);
 }

 public static global::System.String GetString551()
 {
  return Cache[551] ?? DecodeString(551, 19244, 91);
 }

 public static global::System.String GetString552()
 {
  return Cache[552] ?? DecodeString(552, 19335, 50);
 }

 public static global::System.String GetString553()
 {
  return Cache[553] ?? DecodeString(553, 19385, 23);
 }

 public static global::System.String GetString554()
 {
  return Cache[554] ?? DecodeString(554, 19408, 70);
 }

 public static global::System.String GetString555()
 {
  // 19478 plus 120 gives 19598, the start for GetString556.
  return Cache[555] ?? DecodeString(555, 19478, 120);
 }

 public static global::System.String GetString556()
 {
  return Cache[556] ?? DecodeString(556, 19598, 79);
 }

 public static global::System.String GetString557()
 {
  return Cache[557] ?? DecodeString(557, 19677, 27);
 }

 public static global::System.String GetString558()
 {
  return Cache[558] ?? DecodeString(558, 19704, 103);
 }

 public static global::System.String GetString559()
 {
  return Cache[559] ?? DecodeString(559, 19807, 46);
 }

 public static global::System.String GetString560()
 {
  return Cache[560] ?? DecodeString(560, 19853, 49);
 }

 public static global::System.String GetString561()
 {
  return Cache[561] ?? DecodeString(561, 19902, 106);
 }

 public static global::System.String GetString562()
 {
  return Cache[562] ?? DecodeString(562, 20008, 99);
 }

 public static global::System.String GetString563()
 {
  return Cache[563] ?? DecodeString(563, 20107, 13);
 }

 public static global::System.String GetString564()
 {
  return Cache[564] ?? DecodeString(564, 20120, 11);
 }

 public static global::System.String GetString565()
 {
  return Cache[565] ?? DecodeString(565, 20131, 25);
 }

 public static global::System.String GetString566()
 {
  return Cache[566] ?? DecodeString(566, 20156, 33);
 }

 public static global::System.String GetString567()
 {
  return Cache[567] ?? DecodeString(567, 20189, 12);
 }

 public static global::System.String GetString568()
 {
  return Cache[568] ?? DecodeString(568, 20201, 79);
 }

 public static global::System.String GetString569()
 {
  return Cache[569] ?? DecodeString(569, 20280, 13);
 }

 public static global::System.String GetString570()
 {
  return Cache[570] ?? DecodeString(570, 20293, 114);
 }

 public static global::System.String GetString571()
 {
  return Cache[571] ?? DecodeString(571, 20407, 56);
 }

 public static global::System.String GetString572()
 {
  return Cache[572] ?? DecodeString(572, 20463, 36);
 }

 public static global::System.String GetString573()
 {
  return Cache[573] ?? DecodeString(573, 20499, 76);
 }

 public static global::System.String GetString574()
 {
  return Cache[574] ?? DecodeString(574, 20575, 72);
 }

 public static global::System.String GetString575()
 {
  // Size 398 is the largest in this part. The span runs from 20647 to 21045, and GetString576
  // follows it with a size of just 3.
  return Cache[575] ?? DecodeString(575, 20647, 398);
 }

 public static global::System.String GetString576()
 {
  return Cache[576] ?? DecodeString(576, 21045, 3);
 }

 public static global::System.String GetString577()
 {
  return Cache[577] ?? DecodeString(577, 21048, 108);
 }

 public static global::System.String GetString578()
 {
  return Cache[578] ?? DecodeString(578, 21156, 114);
 }

 public static global::System.String GetString579()
 {
  // Accessors 577, 578 and 579 use sizes 108, 114 and 122, with starts 21048, 21156 and 21270.
  // Together they reach 21392.
  return Cache[579] ?? DecodeString(579, 21270, 122);
 }

 public static global::System.String GetString580()
 {
  return Cache[580] ?? DecodeString(580, 21392, 20);
 }

 public static global::System.String GetString581()
 {
  return Cache[581] ?? DecodeString(581, 21412, 30);
 }

 public static global::System.String GetString582()
 {
  return Cache[582] ?? DecodeString(582, 21442, 110);
 }

 public static global::System.String GetString583()
 {
  return Cache[583] ?? DecodeString(583, 21552, 19);
 }

 public static global::System.String GetString584()
 {
  return Cache[584] ?? DecodeString(584, 21571, 13);
 }

 public static global::System.String GetString585()
 {
  return Cache[585] ?? DecodeString(585, 21584, 25);
 }

 public static global::System.String GetString586()
 {
  return Cache[586] ?? DecodeString(586, 21609, 20);
 }

 public static global::System.String GetString587()
 {
  return Cache[587] ?? DecodeString(587, 21629, 16);
 }

 public static global::System.String GetString588()
 {
  return Cache[588] ?? DecodeString(588, 21645, 17);
 }

 public static global::System.String GetString589()
 {
  return Cache[589] ?? DecodeString(589, 21662, 29);
 }

 public static global::System.String GetString590()
 {
  return Cache[590] ?? DecodeString(590, 21691, 19);
 }

 public static global::System.String GetString591()
 {
  return Cache[591] ?? DecodeString(591, 21710, 21);
 }

 public static global::System.String GetString592()
 {
  return Cache[592] ?? DecodeString(592, 21731, 32);
 }

 public static global::System.String GetString593()
 {
  return Cache[593] ?? DecodeString(593, 21763, 26);
 }

 public static global::System.String GetString594()
 {
  return Cache[594] ?? DecodeString(594, 21789, 20);
 }

 public static global::System.String GetString595()
 {
  return Cache[595] ?? DecodeString(595, 21809, 12);
 }

 public static global::System.String GetString596()
 {
  return Cache[596] ?? DecodeString(596, 21821, 17);
 }

 public static global::System.String GetString597()
 {
  return Cache[597] ?? DecodeString(597, 21838, 20);
 }

 public static global::System.String GetString598()
 {
  return Cache[598] ?? DecodeString(598, 21858, 25);
 }

 public static global::System.String GetString599()
 {
  return Cache[599] ?? DecodeString(599, 21883, 31);
 }

 public static global::System.String GetString600()
 {
  // GetString599 and GetString600 both use size 31, at 21883 and 21914. The second ends at 21945.
  return Cache[600] ?? DecodeString(600, 21914, 31);
 }

 public static global::System.String GetString601()
 {
  return Cache[601] ?? DecodeString(601, 21945, 27);
 }

 public static global::System.String GetString602()
 {
  return Cache[602] ?? DecodeString(602, 21972, 19);
 }

 public static global::System.String GetString603()
 {
  return Cache[603] ?? DecodeString(603, 21991, 22);
 }

 public static global::System.String GetString604()
 {
  return Cache[604] ?? DecodeString(604, 22013, 23);
 }

 public static global::System.String GetString605()
 {
  return Cache[605] ?? DecodeString(605, 22036, 22);
 }

 public static global::System.String GetString606()
 {
  return Cache[606] ?? DecodeString(606, 22058, 30);
 }

 public static global::System.String GetString607()
 {
  return Cache[607] ?? DecodeString(607, 22088, 41);
 }

 public static global::System.String GetString608()
 {
  return Cache[608] ?? DecodeString(608, 22129, 26);
 }

 public static global::System.String GetString609()
 {
  return Cache[609] ?? DecodeString(609, 22155, 9);
 }

 public static global::System.String GetString610()
 {
  return Cache[610] ?? DecodeString(610, 22164, 107);
 }

 public static global::System.String GetString611()
 {
  return Cache[611] ?? DecodeString(611, 22271, 31);
 }

 public static global::System.String GetString612()
 {
  return Cache[612] ?? DecodeString(612, 22302, 33);
 }

 public static global::System.String GetString613()
 {
  return Cache[613] ?? DecodeString(613, 22335, 88);
 }

 public static global::System.String GetString614()
 {
  // GetString613 and GetString614 both use size 88, running from 22335 through 22423 to 22511.
  return Cache[614] ?? DecodeString(614, 22423, 88);
 }

 public static global::System.String GetString615()
 {
  return Cache[615] ?? DecodeString(615, 22511, 17);
 }

 public static global::System.String GetString616()
 {
  return Cache[616] ?? DecodeString(616, 22528, 103);
 }

 public static global::System.String GetString617()
 {
  return Cache[617] ?? DecodeString(617, 22631, 84);
 }

 public static global::System.String GetString618()
 {
  return Cache[618] ?? DecodeString(618, 22715, 82);
 }

 public static global::System.String GetString619()
 {
  return Cache[619] ?? DecodeString(619, 22797, 34);
 }

 public static global::System.String GetString620()
 {
  return Cache[620] ?? DecodeString(620, 22831, 17);
 }

 public static global::System.String GetString621()
 {
  // A size-1 span at 22848. GetString622 then covers 22849 to 22974 with size 125.
  return Cache[621] ?? DecodeString(621, 22848, 1);
 }

 public static global::System.String GetString622()
 {
  return Cache[622] ?? DecodeString(622, 22849, 125);
 }

 public static global::System.String GetString623()
 {
  return Cache[623] ?? DecodeString(623, 22974, 55);
 }

 public static global::System.String GetString624()
 {
  return Cache[624] ?? DecodeString(624, 23029, 11);
 }

 public static global::System.String GetString625()
 {
  return Cache[625] ?? DecodeString(625, 23040, 12);
 }

 public static global::System.String GetString626()
 {
  return Cache[626] ?? DecodeString(626, 23052, 39);
 }

 public static global::System.String GetString627()
 {
  return Cache[627] ?? DecodeString(627, 23091, 35);
 }

 public static global::System.String GetString628()
 {
  return Cache[628] ?? DecodeString(628, 23126, 18);
 }

 public static global::System.String GetString629()
 {
  // GetString629 and GetString630 each use size 153, running from 23144 through 23297 to 23450.
  return Cache[629] ?? DecodeString(629, 23144, 153);
 }

 public static global::System.String GetString630()
 {
  return Cache[630] ?? DecodeString(630, 23297, 153);
 }

 public static global::System.String GetString631()
 {
  return Cache[631] ?? DecodeString(631, 23450, 6);
 }

 public static global::System.String GetString632()
 {
  return Cache[632] ?? DecodeString(632, 23456, 2);
 }

 public static global::System.String GetString633()
 {
  return Cache[633] ?? DecodeString(633, 23458, 5);
 }

 public static global::System.String GetString634()
 {
  return Cache[634] ?? DecodeString(634, 23463, 8);
 }

 public static global::System.String GetString635()
 {
  return Cache[635] ?? DecodeString(635, 23471, 23);
 }

 public static global::System.String GetString636()
 {
  return Cache[636] ?? DecodeString(636, 23494, 4);
 }

 public static global::System.String GetString637()
 {
  return Cache[637] ?? DecodeString(637, 23498, 6);
 }

 public static global::System.String GetString638()
 {
  return Cache[638] ?? DecodeString(638, 23504, 7);
 }

 public static global::System.String GetString639()
 {
  return Cache[639] ?? DecodeString(639, 23511, 7);
 }

 public static global::System.String GetString640()
 {
  return Cache[640] ?? DecodeString(640, 23518, 10);
 }

 public static global::System.String GetString641()
 {
  // GetString641 and GetString642 each take size 12, at 23528 and 23540. The next span starts at
  // 23552.
  return Cache[641] ?? DecodeString(641, 23528, 12);
 }

 public static global::System.String GetString642()
 {
  return Cache[642] ?? DecodeString(642, 23540, 12);
 }

 public static global::System.String GetString643()
 {
  return Cache[643] ?? DecodeString(643, 23552, 7);
 }

 public static global::System.String GetString644()
 {
  return Cache[644] ?? DecodeString(644, 23559, 7);
 }

 public static global::System.String GetString645()
 {
  return Cache[645] ?? DecodeString(645, 23566, 10);
 }

 public static global::System.String GetString646()
 {
  return Cache[646] ?? DecodeString(646, 23576, 10);
 }

 public static global::System.String GetString647()
 {
  return Cache[647] ?? DecodeString(647, 23586, 6);
 }

 public static global::System.String GetString648()
 {
  return Cache[648] ?? DecodeString(648, 23592, 6);
 }

 public static global::System.String GetString649()
 {
  // Accessors 647 to 650 each use size 6, starting from 23586. So 650 starts at 23586 plus 3 times
  // 6, which is 23604.
  return Cache[649] ?? DecodeString(649, 23598, 6);
 }

 public static global::System.String GetString650()
 {
  return Cache[650] ?? DecodeString(650, 23604, 6);
 }

 public static global::System.String GetString651()
 {
  return Cache[651] ?? DecodeString(651, 23610, 5);
 }

 public static global::System.String GetString652()
 {
  return Cache[652] ?? DecodeString(652, 23615, 5);
 }

 public static global::System.String GetString653()
 {
  return Cache[653] ?? DecodeString(653, 23620, 8);
 }

 public static global::System.String GetString654()
 {
  return Cache[654] ?? DecodeString(654, 23628, 14);
 }

 public static global::System.String GetString655()
 {
  return Cache[655] ?? DecodeString(655, 23642, 14);
 }

 public static global::System.String GetString656()
 {
  return Cache[656] ?? DecodeString(656, 23656, 16);
 }

 public static global::System.String GetString657()
 {
  return Cache[657] ?? DecodeString(657, 23672, 9);
 }

 public static global::System.String GetString658()
 {
  // Accessors 657 to 659 use size 9, at 23672, 23681 and 23690. Adding 27 brings GetString660 to
  // 23699.
  return Cache[658] ?? DecodeString(658, 23681, 9);
 }

 public static global::System.String GetString659()
 {
  return Cache[659] ?? DecodeString(659, 23690, 9);
 }

 public static global::System.String GetString660()
 {
  return Cache[660] ?? DecodeString(660, 23699, 13);
 }

 public static global::System.String GetString661()
 {
  return Cache[661] ?? DecodeString(661, 23712, 8);
 }

 public static global::System.String GetString662()
 {
  return Cache[662] ?? DecodeString(662, 23720, 14);
 }

 public static global::System.String GetString663()
 {
  return Cache[663] ?? DecodeString(663, 23734, 6);
 }

 public static global::System.String GetString664()
 {
  return Cache[664] ?? DecodeString(664, 23740, 17);
 }

 public static global::System.String GetString665()
 {
  // A size-1 span at 23757. GetString666 follows it at 23758 with size 19.
  return Cache[665] ?? DecodeString(665, 23757, 1);
 }

 public static global::System.String GetString666()
 {
  return Cache[666] ?? DecodeString(666, 23758, 19);
 }

 public static global::System.String GetString667()
 {
  return Cache[667] ?? DecodeString(667, 23777, 5);
 }

 public static global::System.String GetString668()
 {
  return Cache[668] ?? DecodeString(668, 23782, 35);
 }

 public static global::System.String GetString669()
 {
  return Cache[669] ?? DecodeString(669, 23817, 47);
 }

 public static global::System.String GetString670()
 {
  return Cache[670] ?? DecodeString(670, 23864, 31);
 }

 public static global::System.String GetString671()
 {
  return Cache[671] ?? DecodeString(671, 23895, 38);
 }

 public static global::System.String GetString672()
 {
  return Cache[672] ?? DecodeString(672, 23933, 53);
 }

 public static global::System.String GetString673()
 {
  return Cache[673] ?? DecodeString(673, 23986, 33);
 }

 public static global::System.String GetString674()
 {
  return Cache[674] ?? DecodeString(674, 24019, 16);
 }

 public static global::System.String GetString675()
 {
  // Size 3 gives the span 24035 to 24038, and GetString676 continues with size 24.
  return Cache[675] ?? DecodeString(675, 24035, 3);
 }

 public static global::System.String GetString676()
 {
  return Cache[676] ?? DecodeString(676, 24038, 24);
 }

 public static global::System.String GetString677()
 {
  return Cache[677] ?? DecodeString(677, 24062, 2);
 }

 public static global::System.String GetString678()
 {
  return Cache[678] ?? DecodeString(678, 24064, 5);
 }

 public static global::System.String GetString679()
 {
  return Cache[679] ?? DecodeString(679, 24069, 3);
 }

 public static global::System.String GetString680()
 {
  return Cache[680] ?? DecodeString(680, 24072, 3);
 }

 public static global::System.String GetString681()
 {
  return Cache[681] ?? DecodeString(681, 24075, 7);
 }

 public static global::System.String GetString682()
 {
  return Cache[682] ?? DecodeString(682, 24082, 45);
 }

 public static global::System.String GetString683()
 {
  return Cache[683] ?? DecodeString(683, 24127, 19);
 }

 public static global::System.String GetString684()
 {
  return Cache[684] ?? DecodeString(684, 24146, 12);
 }

 public static global::System.String GetString685()
 {
  return Cache[685] ?? DecodeString(685, 24158, 34);
 }

 public static global::System.String GetString686()
 {
  return Cache[686] ?? DecodeString(686, 24192, 35);
 }

 public static global::System.String GetString687()
 {
  return Cache[687] ?? DecodeString(687, 24227, 38);
 }

 public static global::System.String GetString688()
 {
  return Cache[688] ?? DecodeString(688, 24265, 14);
 }

 public static global::System.String GetString689()
 {
  return Cache[689] ?? DecodeString(689, 24279, 33);
 }

 public static global::System.String GetString690()
 {
  return Cache[690] ?? DecodeString(690, 24312, 65);
 }

 public static global::System.String GetString691()
 {
  // 24377 plus 61 gives 24438, where GetString692 takes size 4.
  return Cache[691] ?? DecodeString(691, 24377, 61);
 }

 public static global::System.String GetString692()
 {
  return Cache[692] ?? DecodeString(692, 24438, 4);
 }

 public static global::System.String GetString693()
 {
  return Cache[693] ?? DecodeString(693, 24442, 32);
 }

 public static global::System.String GetString694()
 {
  return Cache[694] ?? DecodeString(694, 24474, 5);
 }

 public static global::System.String GetString695()
 {
  return Cache[695] ?? DecodeString(695, 24479, 22);
 }

 public static global::System.String GetString696()
 {
  // GetString695 and GetString696 both use size 22, at 24479 and 24501. The second ends at 24523.
  return Cache[696] ?? DecodeString(696, 24501, 22);
 }

 public static global::System.String GetString697()
 {
  return Cache[697] ?? DecodeString(697, 24523, 19);
 }

 public static global::System.String GetString698()
 {
  return Cache[698] ?? DecodeString(698, 24542, 33);
 }

 public static global::System.String GetString699()
 {
  return Cache[699] ?? DecodeString(699, 24575, 20);
 }

 public static global::System.String GetString700()
 {
  return Cache[700] ?? DecodeString(700, 24595, 25);
 }

 public static global::System.String GetString701()
 {
  return Cache[701] ?? DecodeString(701, 24620, 60);
 }

 public static global::System.String GetString702()
 {
  return Cache[702] ?? DecodeString(702, 24680, 10);
 }

 public static global::System.String GetString703()
 {
  return Cache[703] ?? DecodeString(703, 24690, 25);
 }

 public static global::System.String GetString704()
 {
  return Cache[704] ?? DecodeString(704, 24715, 19);
 }

 public static global::System.String GetString705()
 {
  return Cache[705] ?? DecodeString(705, 24734, 14);
 }

 public static global::System.String GetString706()
 {
  return Cache[706] ?? DecodeString(706, 24748, 20);
 }

 public static global::System.String GetString707()
 {
  // A size-1 span at 24768. GetString708 follows it with size 57, ending at 24826.
  return Cache[707] ?? DecodeString(707, 24768, 1);
 }

 public static global::System.String GetString708()
 {
  return Cache[708] ?? DecodeString(708, 24769, 57);
 }

 public static global::System.String GetString709()
 {
  return Cache[709] ?? DecodeString(709, 24826, 30);
 }

 public static global::System.String GetString710()
 {
  return Cache[710] ?? DecodeString(710, 24856, 33);
 }

 public static global::System.String GetString711()
 {
  return Cache[711] ?? DecodeString(711, 24889, 13);
 }

 public static global::System.String GetString712()
 {
  return Cache[712] ?? DecodeString(712, 24902, 4);
 }

 public static global::System.String GetString713()
 {
  // Start 24906 with size 99 ends at 25005, which is the start for GetString714.
  return Cache[713] ?? DecodeString(713, 24906, 99);
 }

 public static global::System.String GetString714()
 {
  return Cache[714] ?? DecodeString(714, 25005, 28);
 }

 public static global::System.String GetString715()
 {
  return Cache[715] ?? DecodeString(715, 25033, 4);
 }

 public static global::System.String GetString716()
 {
  return Cache[716] ?? DecodeString(716, 25037, 12);
 }

 public static global::System.String GetString717()
 {
  // GetString716 and GetString717 each take size 12, at 25037 and 25049. GetString718 then starts
  // at 25061.
  return Cache[717] ?? DecodeString(717, 25049, 12);
 }

 public static global::System.String GetString718()
 {
  return Cache[718] ?? DecodeString(718, 25061, 17);
 }

 public static global::System.String GetString719()
 {
  return Cache[719] ?? DecodeString(719, 25078, 2);
 }

 public static global::System.String GetString720()
 {
  return Cache[720] ?? DecodeString(720, 25080, 57);
 }

 public static global::System.String GetString721()
 {
  return Cache[721] ?? DecodeString(721, 25137, 8);
 }

 public static global::System.String GetString722()
 {
  return Cache[722] ?? DecodeString(722, 25145, 39);
 }

 public static global::System.String GetString723()
 {
  return Cache[723] ?? DecodeString(723, 25184, 35);
 }

 public static global::System.String GetString724()
 {
  return Cache[724] ?? DecodeString(724, 25219, 8);
 }

 public static global::System.String GetString725()
 {
  return Cache[725] ?? DecodeString(725, 25227, 16);
 }

 public static global::System.String GetString726()
 {
  return Cache[726] ?? DecodeString(726, 25243, 2);
 }

 public static global::System.String GetString727()
 {
  // GetString726 and GetString727 use size 2 each, at 25243 and 25245. GetString728 then starts at
  // 25247.
  return Cache[727] ?? DecodeString(727, 25245, 2);
 }

 public static global::System.String GetString728()
 {
  return Cache[728] ?? DecodeString(728, 25247, 34);
 }

 public static global::System.String GetString729()
 {
  // GetString728 and GetString729 both use size 34, at 25247 and 25281. The second ends at 25315.
  return Cache[729] ?? DecodeString(729, 25281, 34);
 }

 public static global::System.String GetString730()
 {
  return Cache[730] ?? DecodeString(730, 25315, 39);
 }

 public static global::System.String GetString731()
 {
  return Cache[731] ?? DecodeString(731, 25354, 29);
 }

 public static global::System.String GetString732()
 {
  return Cache[732] ?? DecodeString(732, 25383, 40);
 }

 public static global::System.String GetString733()
 {
  return Cache[733] ?? DecodeString(733, 25423, 25);
 }

 public static global::System.String GetString734()
 {
  return Cache[734] ?? DecodeString(734, 25448, 69);
 }

 public static global::System.String GetString735()
 {
  // GetString734 and GetString735 both use size 69, at 25448 and 25517. The second ends at 25586.
  return Cache[735] ?? DecodeString(735, 25517, 69);
 }

 public static global::System.String GetString736()
 {
  return Cache[736] ?? DecodeString(736, 25586, 39);
 }

 public static global::System.String GetString737()
 {
  return Cache[737] ?? DecodeString(737, 25625, 36);
 }

 public static global::System.String GetString738()
 {
  return Cache[738] ?? DecodeString(738, 25661, 47);
 }

 public static global::System.String GetString739()
 {
  return Cache[739] ?? DecodeString(739, 25708, 55);
 }

 public static global::System.String GetString740()
 {
  return Cache[740] ?? DecodeString(740, 25763, 44);
 }

 public static global::System.String GetString741()
 {
  return Cache[741] ?? DecodeString(741, 25807, 25);
 }

 public static global::System.String GetString742()
 {
  return Cache[742] ?? DecodeString(742, 25832, 4);
 }

 public static global::System.String GetString743()
 {
  return Cache[743] ?? DecodeString(743, 25836, 36);
 }

 public static global::System.String GetString744()
 {
  // GetString742 and GetString744 each use size 4, at 25832 and 25872. The size 36 of GetString743
  // lies between them.
  return Cache[744] ?? DecodeString(744, 25872, 4);
 }

 public static global::System.String GetString745()
 {
  return Cache[745] ?? DecodeString(745, 25876, 37);
 }

 public static global::System.String GetString746()
 {
  return Cache[746] ?? DecodeString(746, 25913, 3);
 }

 /// <summary>
 /// GetString747 is the last accessor in this part. Its start of 25916 plus 8 gives 25924, so its
 /// 374 accessors together cover 25924 minus 10789, which is 15135 positions.
 /// </summary>
 public static global::System.String GetString747()
 {
  // This returns Cache[747] when it is not null and otherwise the result of DecodeString(747,
  // 25916, 8). Nothing in this method writes to the slot.
  return Cache[747] ?? DecodeString(747, 25916, 8);
 }
}
}
