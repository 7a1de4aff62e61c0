namespace Strings
{
  internal partial class StringTable
  {
    /// <summary>
    /// Each accessor returns the text held in Cache at its own index and calls DecodeString only
    /// when that slot is null. The first argument is that same Cache index, the second the start of
    /// the text's span, the third the span's size.
    /// </summary>
    public static string GetString374() {
        // The spans sit back to back: 374 starts at 14991 with size 6, so it ends at 14997,
        // exactly where GetString375 begins. Changing any size means moving every later start by
        // the same amount.
        return StringTable.Cache[374] ?? StringTable.DecodeString(374, 14991, 6);
    }

    /// <summary>
    /// The first argument and the Cache index must stay equal; every accessor here pairs them. If
    /// they drifted apart, this method would read one slot and pass another index to DecodeString.
    /// </summary>
    public static string GetString375() {
        return StringTable.Cache[375] ?? StringTable.DecodeString(375, 14997, 6);
    }

    public static string GetString376() {
        return StringTable.Cache[376] ?? StringTable.DecodeString(376, 15003, 6);
    }

    /// <summary>
    /// Size 5 here after three spans of 6: 15003 + 6 = 15009 starts this one, and 15009 + 5 = 15014
    /// starts GetString378.
    /// </summary>
    public static string GetString377() {
        return StringTable.Cache[377] ?? StringTable.DecodeString(377, 15009, 5);
    }

    public static string GetString378() {
        return StringTable.Cache[378] ?? StringTable.DecodeString(378, 15014, 8);
    }

    /// <summary>
    /// The read of Cache and the call to DecodeString are not atomic, and no lock is held here. Two
    /// callers that both find the slot null will both call DecodeString.
    /// </summary>
    public static string GetString379() {
        return StringTable.Cache[379] ?? StringTable.DecodeString(379, 15022, 4);
    }

    public static string GetString380() {
        return StringTable.Cache[380] ?? StringTable.DecodeString(380, 15026, 5);
    }

    public static string GetString381() {
        return StringTable.Cache[381] ?? StringTable.DecodeString(381, 15031, 9);
    }

    public static string GetString382() {
        return StringTable.Cache[382] ?? StringTable.DecodeString(382, 15040, 9);
    }

    /// <summary>
    /// Size 3 is the shortest span so far: 15049 + 3 = 15052 begins GetString384.
    /// </summary>
    public static string GetString383() {
        return StringTable.Cache[383] ?? StringTable.DecodeString(383, 15049, 3);
    }

    /// <summary>
    /// Four spans of size 4 follow one another: 15052, 15056, 15060 and 15064, each four past the
    /// last, ending at 15068.
    /// </summary>
    public static string GetString384() {
        return StringTable.Cache[384] ?? StringTable.DecodeString(384, 15052, 4);
    }

    public static string GetString385() {
        return StringTable.Cache[385] ?? StringTable.DecodeString(385, 15056, 4);
    }

    public static string GetString386() {
        return StringTable.Cache[386] ?? StringTable.DecodeString(386, 15060, 4);
    }

    public static string GetString387() {
        return StringTable.Cache[387] ?? StringTable.DecodeString(387, 15064, 4);
    }

    public static string GetString388() {
        return StringTable.Cache[388] ?? StringTable.DecodeString(388, 15068, 4);
    }

    public static string GetString389() {
        return StringTable.Cache[389] ?? StringTable.DecodeString(389, 15072, 6);
    }

    public static string GetString390() {
        return StringTable.Cache[390] ?? StringTable.DecodeString(390, 15078, 8);
    }

    public static string GetString391() {
        return StringTable.Cache[391] ?? StringTable.DecodeString(391, 15086, 5);
    }

    public static string GetString392() {
        return StringTable.Cache[392] ?? StringTable.DecodeString(392, 15091, 5);
    }

    public static string GetString393() {
        return StringTable.Cache[393] ?? StringTable.DecodeString(393, 15096, 5);
    }

    public static string GetString394() {
        return StringTable.Cache[394] ?? StringTable.DecodeString(394, 15101, 5);
    }

    public static string GetString395() {
        return StringTable.Cache[395] ?? StringTable.DecodeString(395, 15106, 7);
    }

    public static string GetString396() {
        return StringTable.Cache[396] ?? StringTable.DecodeString(396, 15113, 7);
    }

    /// <summary>
    /// The first long span: 15120 + 30 = 15150, where GetString398 begins.
    /// </summary>
    public static string GetString397() {
        return StringTable.Cache[397] ?? StringTable.DecodeString(397, 15120, 30);
    }

    public static string GetString398() {
        return StringTable.Cache[398] ?? StringTable.DecodeString(398, 15150, 17);
    }

    public static string GetString399() {
        return StringTable.Cache[399] ?? StringTable.DecodeString(399, 15167, 23);
    }

    public static string GetString400() {
        return StringTable.Cache[400] ?? StringTable.DecodeString(400, 15190, 33);
    }

    public static string GetString401() {
        return StringTable.Cache[401] ?? StringTable.DecodeString(401, 15223, 28);
    }

    public static string GetString402() {
        return StringTable.Cache[402] ?? StringTable.DecodeString(402, 15251, 55);
    }

    /// <summary>
    /// A 136-unit span: 15306 + 136 = 15442, the start of GetString404.
    /// </summary>
    public static string GetString403() {
        return StringTable.Cache[403] ?? StringTable.DecodeString(403, 15306, 136);
    }

    public static string GetString404() {
        return StringTable.Cache[404] ?? StringTable.DecodeString(404, 15442, 40);
    }

    public static string GetString405() {
        return StringTable.Cache[405] ?? StringTable.DecodeString(405, 15482, 6);
    }

    public static string GetString406() {
        return StringTable.Cache[406] ?? StringTable.DecodeString(406, 15488, 45);
    }

    public static string GetString407() {
        return StringTable.Cache[407] ?? StringTable.DecodeString(407, 15533, 8);
    }

    public static string GetString408() {
        return StringTable.Cache[408] ?? StringTable.DecodeString(408, 15541, 15);
    }

    public static string GetString409() {
        return StringTable.Cache[409] ?? StringTable.DecodeString(409, 15556, 22);
    }

    /// <summary>
    /// 15578 + 314 = 15892 opens GetString411. Large spans decode only on the first call whose slot
    /// is null; later calls return the cached value.
    /// </summary>
    public static string GetString410() {
        return StringTable.Cache[410] ?? StringTable.DecodeString(410, 15578, 314);
    }

    /// <summary>
    /// 15892 + 407 = 16299, the start of GetString412.
    /// </summary>
    public static string GetString411() {
        return StringTable.Cache[411] ?? StringTable.DecodeString(411, 15892, 407);
    }

    /// <summary>
    /// The largest span in this group: 16299 + 475 = 16774, where GetString413 starts.
    /// </summary>
    public static string GetString412() {
        return StringTable.Cache[412] ?? StringTable.DecodeString(412, 16299, 475);
    }

    public static string GetString413() {
        return StringTable.Cache[413] ?? StringTable.DecodeString(413, 16774, 365);
    }

    /// <summary>
    /// 17139 + 297 = 17436 begins GetString415.
    /// </summary>
    public static string GetString414() {
        return StringTable.Cache[414] ?? StringTable.DecodeString(414, 17139, 297);
    }

    public static string GetString415() {
        return StringTable.Cache[415] ?? StringTable.DecodeString(415, 17436, 12);
    }

    public static string GetString416() {
        return StringTable.Cache[416] ?? StringTable.DecodeString(416, 17448, 13);
    }

    public static string GetString417() {
        return StringTable.Cache[417] ?? StringTable.DecodeString(417, 17461, 55);
    }

    public static string GetString418() {
        return StringTable.Cache[418] ?? StringTable.DecodeString(418, 17516, 4);
    }

    /// <summary>
    /// 17520 + 180 = 17700 starts GetString420.
    /// </summary>
    public static string GetString419() {
        return StringTable.Cache[419] ?? StringTable.DecodeString(419, 17520, 180);
    }

    public static string GetString420() {
        return StringTable.Cache[420] ?? StringTable.DecodeString(420, 17700, 22);
    }

    /// <summary>
    /// Two consecutive spans of size 22: 17700 to 17722 and 17722 to 17744.
    /// </summary>
    public static string GetString421() {
        return StringTable.Cache[421] ?? StringTable.DecodeString(421, 17722, 22);
    }

    public static string GetString422() {
        return StringTable.Cache[422] ?? StringTable.DecodeString(422, 17744, 23);
    }

    public static string GetString423() {
        return StringTable.Cache[423] ?? StringTable.DecodeString(423, 17767, 66);
    }

    public static string GetString424() {
        return StringTable.Cache[424] ?? StringTable.DecodeString(424, 17833, 10);
    }

    public static string GetString425() {
        return StringTable.Cache[425] ?? StringTable.DecodeString(425, 17843, 27);
    }

    public static string GetString426() {
        return StringTable.Cache[426] ?? StringTable.DecodeString(426, 17870, 47);
    }

    public static string GetString427() {
        return StringTable.Cache[427] ?? StringTable.DecodeString(427, 17917, 48);
    }

    public static string GetString428() {
        return StringTable.Cache[428] ?? StringTable.DecodeString(428, 17965, 12);
    }

    public static string GetString429() {
        return StringTable.Cache[429] ?? StringTable.DecodeString(429, 17977, 15);
    }

    public static string GetString430() {
        return StringTable.Cache[430] ?? StringTable.DecodeString(430, 17992, 16);
    }

    public static string GetString431() {
        return StringTable.Cache[431] ?? StringTable.DecodeString(431, 18008, 12);
    }

    public static string GetString432() {
        return StringTable.Cache[432] ?? StringTable.DecodeString(432, 18020, 14);
    }

    public static string GetString433() {
        return StringTable.Cache[433] ?? StringTable.DecodeString(433, 18034, 12);
    }

    public static string GetString434() {
        return StringTable.Cache[434] ?? StringTable.DecodeString(434, 18046, 12);
    }

    public static string GetString435() {
        return StringTable.Cache[435] ?? StringTable.DecodeString(435, 18058, 29);
    }

    public static string GetString436() {
        return StringTable.Cache[436] ?? StringTable.DecodeString(436, 18087, 38);
    }

    public static string GetString437() {
        return StringTable.Cache[437] ?? StringTable.DecodeString(437, 18125, 6);
    }

    public static string GetString438() {
        return StringTable.Cache[438] ?? StringTable.DecodeString(438, 18131, 72);
    }

    /// <summary>
    /// Three consecutive spans of size 43 start at 18203, 18246 and 18289. Each begins 43 past the
    /// previous one and the run ends at 18332.
    /// </summary>
    public static string GetString439() {
        return StringTable.Cache[439] ?? StringTable.DecodeString(439, 18203, 43);
    }

    public static string GetString440() {
        return StringTable.Cache[440] ?? StringTable.DecodeString(440, 18246, 43);
    }

    public static string GetString441() {
        return StringTable.Cache[441] ?? StringTable.DecodeString(441, 18289, 43);
    }

    public static string GetString442() {
        return StringTable.Cache[442] ?? StringTable.DecodeString(442, 18332, 31);
    }

    public static string GetString443() {
        return StringTable.Cache[443] ?? StringTable.DecodeString(443, 18363, 84);
    }

    public static string GetString444() {
        return StringTable.Cache[444] ?? StringTable.DecodeString(444, 18447, 30);
    }

    public static string GetString445() {
        return StringTable.Cache[445] ?? StringTable.DecodeString(445, 18477, 82);
    }

    public static string GetString446() {
        return StringTable.Cache[446] ?? StringTable.DecodeString(446, 18559, 28);
    }

    public static string GetString447() {
        return StringTable.Cache[447] ?? StringTable.DecodeString(447, 18587, 42);
    }

    public static string GetString448() {
        return StringTable.Cache[448] ?? StringTable.DecodeString(448, 18629, 14);
    }

    public static string GetString449() {
        return StringTable.Cache[449] ?? StringTable.DecodeString(449, 18643, 13);
    }

    public static string GetString450() {
        return StringTable.Cache[450] ?? StringTable.DecodeString(450, 18656, 14);
    }

    public static string GetString451() {
        return StringTable.Cache[451] ?? StringTable.DecodeString(451, 18670, 16);
    }

    public static string GetString452() {
        return StringTable.Cache[452] ?? StringTable.DecodeString(452, 18686, 10);
    }

    public static string GetString453() {
        return StringTable.Cache[453] ?? StringTable.DecodeString(453, 18696, 11);
    }

    /// <summary>
    /// 18707 + 213 = 18920, then 18920 + 197 = 19117 for the next span.
    /// </summary>
    public static string GetString454() {
        return StringTable.Cache[454] ?? StringTable.DecodeString(454, 18707, 213);
    }

    public static string GetString455() {
        return StringTable.Cache[455] ?? StringTable.DecodeString(455, 18920, 197);
    }

    public static string GetString456() {
        return StringTable.Cache[456] ?? StringTable.DecodeString(456, 19117, 31);
    }

    public static string GetString457() {
        return StringTable.Cache[457] ?? StringTable.DecodeString(457, 19148, 39);
    }

    public static string GetString458() {
        return StringTable.Cache[458] ?? StringTable.DecodeString(458, 19187, 60);
    }

    public static string GetString459() {
        return StringTable.Cache[459] ?? StringTable.DecodeString(459, 19247, 26);
    }

    public static string GetString460() {
        return StringTable.Cache[460] ?? StringTable.DecodeString(460, 19273, 26);
    }

    /// <summary>
    /// 19299 + 147 = 19446 starts GetString462.
    /// </summary>
    public static string GetString461() {
        return StringTable.Cache[461] ?? StringTable.DecodeString(461, 19299, 147);
    }

    public static string GetString462() {
        return StringTable.Cache[462] ?? StringTable.DecodeString(462, 19446, 15);
    }

    public static string GetString463() {
        return StringTable.Cache[463] ?? StringTable.DecodeString(463, 19461, 33);
    }

    public static string GetString464() {
        return StringTable.Cache[464] ?? StringTable.DecodeString(464, 19494, 10);
    }

    public static string GetString465() {
        return StringTable.Cache[465] ?? StringTable.DecodeString(465, 19504, 18);
    }

    public static string GetString466() {
        return StringTable.Cache[466] ?? StringTable.DecodeString(466, 19522, 12);
    }

    public static string GetString467() {
        return StringTable.Cache[467] ?? StringTable.DecodeString(467, 19534, 18);
    }

    public static string GetString468() {
        return StringTable.Cache[468] ?? StringTable.DecodeString(468, 19552, 17);
    }

    public static string GetString469() {
        return StringTable.Cache[469] ?? StringTable.DecodeString(469, 19569, 19);
    }

    public static string GetString470() {
        return StringTable.Cache[470] ?? StringTable.DecodeString(470, 19588, 18);
    }

    public static string GetString471() {
        return StringTable.Cache[471] ?? StringTable.DecodeString(471, 19606, 13);
    }

    public static string GetString472() {
        return StringTable.Cache[472] ?? StringTable.DecodeString(472, 19619, 36);
    }

    public static string GetString473() {
        return StringTable.Cache[473] ?? StringTable.DecodeString(473, 19655, 62);
    }

    /// <summary>
    /// A size-2 span: 19717 + 2 = 19719 begins GetString475.
    /// </summary>
    public static string GetString474() {
        return StringTable.Cache[474] ?? StringTable.DecodeString(474, 19717, 2);
    }

    public static string GetString475() {
        return StringTable.Cache[475] ?? StringTable.DecodeString(475, 19719, 27);
    }

    /// <summary>
    /// 19746 + 307 = 20053 begins GetString477.
    /// </summary>
    public static string GetString476() {
        return StringTable.Cache[476] ?? StringTable.DecodeString(476, 19746, 307);
    }

    public static string GetString477() {
        return StringTable.Cache[477] ?? StringTable.DecodeString(477, 20053, 97);
    }

    public static string GetString478() {
        return StringTable.Cache[478] ?? StringTable.DecodeString(478, 20150, 277);
    }

    public static string GetString479() {
        return StringTable.Cache[479] ?? StringTable.DecodeString(479, 20427, 134);
    }

    /// <summary>
    /// 20561 + 293 = 20854, where GetString481 starts.
    /// </summary>
    public static string GetString480() {
        return StringTable.Cache[480] ?? StringTable.DecodeString(480, 20561, 293);
    }

    public static string GetString481() {
        return StringTable.Cache[481] ?? StringTable.DecodeString(481, 20854, 157);
    }

    public static string GetString482() {
        return StringTable.Cache[482] ?? StringTable.DecodeString(482, 21011, 14);
    }

    public static string GetString483() {
        return StringTable.Cache[483] ?? StringTable.DecodeString(483, 21025, 14);
    }

    public static string GetString484() {
        return StringTable.Cache[484] ?? StringTable.DecodeString(484, 21039, 18);
    }

    public static string GetString485() {
        return StringTable.Cache[485] ?? StringTable.DecodeString(485, 21057, 14);
    }

    public static string GetString486() {
        return StringTable.Cache[486] ?? StringTable.DecodeString(486, 21071, 15);
    }

    public static string GetString487() {
        return StringTable.Cache[487] ?? StringTable.DecodeString(487, 21086, 57);
    }

    /// <summary>
    /// 21143 + 195 = 21338 begins GetString489.
    /// </summary>
    public static string GetString488() {
        return StringTable.Cache[488] ?? StringTable.DecodeString(488, 21143, 195);
    }

    public static string GetString489() {
        return StringTable.Cache[489] ?? StringTable.DecodeString(489, 21338, 43);
    }

    public static string GetString490() {
        return StringTable.Cache[490] ?? StringTable.DecodeString(490, 21381, 114);
    }

    public static string GetString491() {
        return StringTable.Cache[491] ?? StringTable.DecodeString(491, 21495, 15);
    }

    public static string GetString492() {
        return StringTable.Cache[492] ?? StringTable.DecodeString(492, 21510, 11);
    }

    public static string GetString493() {
        return StringTable.Cache[493] ?? StringTable.DecodeString(493, 21521, 13);
    }

    public static string GetString494() {
        return StringTable.Cache[494] ?? StringTable.DecodeString(494, 21534, 48);
    }

    public static string GetString495() {
        return StringTable.Cache[495] ?? StringTable.DecodeString(495, 21582, 27);
    }

    public static string GetString496() {
        return StringTable.Cache[496] ?? StringTable.DecodeString(496, 21609, 128);
    }

    public static string GetString497() {
        return StringTable.Cache[497] ?? StringTable.DecodeString(497, 21737, 23);
    }

    public static string GetString498() {
        return StringTable.Cache[498] ?? StringTable.DecodeString(498, 21760, 59);
    }

    /// <summary>
    /// 21819 + 303 = 22122 starts GetString500.
    /// </summary>
    public static string GetString499() {
        return StringTable.Cache[499] ?? StringTable.DecodeString(499, 21819, 303);
    }

    public static string GetString500() {
        return StringTable.Cache[500] ?? StringTable.DecodeString(500, 22122, 10);
    }

    public static string GetString501() {
        return StringTable.Cache[501] ?? StringTable.DecodeString(501, 22132, 13);
    }

    public static string GetString502() {
        return StringTable.Cache[502] ?? StringTable.DecodeString(502, 22145, 10);
    }

    public static string GetString503() {
        return StringTable.Cache[503] ?? StringTable.DecodeString(503, 22155, 10);
    }

    public static string GetString504() {
        return StringTable.Cache[504] ?? StringTable.DecodeString(504, 22165, 9);
    }

    public static string GetString505() {
        return StringTable.Cache[505] ?? StringTable.DecodeString(505, 22174, 7);
    }

    public static string GetString506() {
        return StringTable.Cache[506] ?? StringTable.DecodeString(506, 22181, 7);
    }

    public static string GetString507() {
        return StringTable.Cache[507] ?? StringTable.DecodeString(507, 22188, 10);
    }

    public static string GetString508() {
        return StringTable.Cache[508] ?? StringTable.DecodeString(508, 22198, 9);
    }

    public static string GetString509() {
        return StringTable.Cache[509] ?? StringTable.DecodeString(509, 22207, 9);
    }

    public static string GetString510() {
        return StringTable.Cache[510] ?? StringTable.DecodeString(510, 22216, 16);
    }

    public static string GetString511() {
        return StringTable.Cache[511] ?? StringTable.DecodeString(511, 22232, 56);
    }

    public static string GetString512() {
        return StringTable.Cache[512] ?? StringTable.DecodeString(512, 22288, 84);
    }

    public static string GetString513() {
        return StringTable.Cache[513] ?? StringTable.DecodeString(513, 22372, 168);
    }

    public static string GetString514() {
        return StringTable.Cache[514] ?? StringTable.DecodeString(514, 22540, 38);
    }

    /// <summary>
    /// 22578 + 282 = 22860 begins GetString516.
    /// </summary>
    public static string GetString515() {
        return StringTable.Cache[515] ?? StringTable.DecodeString(515, 22578, 282);
    }

    public static string GetString516() {
        return StringTable.Cache[516] ?? StringTable.DecodeString(516, 22860, 76);
    }

    public static string GetString517() {
        return StringTable.Cache[517] ?? StringTable.DecodeString(517, 22936, 65);
    }

    public static string GetString518() {
        return StringTable.Cache[518] ?? StringTable.DecodeString(518, 23001, 75);
    }

    public static string GetString519() {
        return StringTable.Cache[519] ?? StringTable.DecodeString(519, 23076, 52);
    }

    public static string GetString520() {
        return StringTable.Cache[520] ?? StringTable.DecodeString(520, 23128, 30);
    }

    public static string GetString521() {
        return StringTable.Cache[521] ?? StringTable.DecodeString(521, 23158, 109);
    }

    public static string GetString522() {
        return StringTable.Cache[522] ?? StringTable.DecodeString(522, 23267, 35);
    }

    public static string GetString523() {
        return StringTable.Cache[523] ?? StringTable.DecodeString(523, 23302, 89);
    }

    /// <summary>
    /// From here on Cache and DecodeString appear unqualified. Inside StringTable they resolve to
    /// the same static members that StringTable.Cache and StringTable.DecodeString name above.
    /// </summary>
    public static string GetString524() {
        return Cache[524] ?? StringTable.DecodeString(524, 23391, 111);
    }

    public static string GetString525() {
        return Cache[525] ?? DecodeString(525, 23502, 62);
    }

    /// <summary>
    /// 23564 + 367 = 23931 starts GetString527.
    /// </summary>
    public static string GetString526() {
        return Cache[526] ?? DecodeString(526, 23564, 367);
    }

    public static string GetString527() {
        return Cache[527] ?? DecodeString(527, 23931, 47);
    }

    public static string GetString528() {
        return Cache[528] ?? DecodeString(528, 23978, 117);
    }

    /// <summary>
    /// A size-1 span: 24095 + 1 = 24096 is the start of GetString530.
    /// </summary>
    public static string GetString529() {
        return Cache[529] ?? DecodeString(529, 24095, 1);
    }

    public static string GetString530() {
        return Cache[530] ?? DecodeString(530, 24096, 21);
    }

    public static string GetString531() {
        return Cache[531] ?? DecodeString(531, 24117, 5);
    }

    /// <summary>
    /// Size 2: 24122 + 2 = 24124 begins GetString533.
    /// </summary>
    public static string GetString532() {
        return Cache[532] ?? DecodeString(532, 24122, 2);
    }

    public static string GetString533() {
        return Cache[533] ?? DecodeString(533, 24124, 12);
    }

    public static string GetString534() {
        return Cache[534] ?? DecodeString(534, 24136, 7);
    }

    public static string GetString535() {
        return Cache[535] ?? DecodeString(535, 24143, 5);
    }

    public static string GetString536() {
        return Cache[536] ?? DecodeString(536, 24148, 127);
    }

    public static string GetString537() {
        return Cache[537] ?? DecodeString(537, 24275, 19);
    }

    public static string GetString538() {
        return Cache[538] ?? DecodeString(538, 24294, 70);
    }

    public static string GetString539() {
        return Cache[539] ?? DecodeString(539, 24364, 55);
    }

    public static string GetString540() {
        return Cache[540] ?? DecodeString(540, 24419, 63);
    }

    public static string GetString541() {
        return Cache[541] ?? DecodeString(541, 24482, 32);
    }

    public static string GetString542() {
        return Cache[542] ?? DecodeString(542, 24514, 30);
    }

    public static string GetString543() {
        return Cache[543] ?? DecodeString(543, 24544, 4);
    }

    public static string GetString544() {
        return Cache[544] ?? DecodeString(544, 24548, 5);
    }

    public static string GetString545() {
        return Cache[545] ?? DecodeString(545, 24553, 9);
    }

    public static string GetString546() {
        return Cache[546] ?? DecodeString(546, 24562, 10);
    }

    public static string GetString547() {
        return Cache[547] ?? DecodeString(547, 24572, 11);
    }

    public static string GetString548() {
        return Cache[548] ?? DecodeString(548, 24583, 10);
    }

    public static string GetString549() {
        return Cache[549] ?? DecodeString(549, 24593, 80);
    }

    public static string GetString550() {
        return Cache[550] ?? DecodeString(550, 24673, 129);
    }

    public static string GetString551() {
        return Cache[551] ?? DecodeString(551, 24802, 42);
    }

    public static string GetString552() {
        return Cache[552] ?? DecodeString(552, 24844, 141);
    }

    public static string GetString553() {
        return Cache[553] ?? DecodeString(553, 24985, 28);
    }

    /// <summary>
    /// 25013 + 161 = 25174 starts GetString555.
    /// </summary>
    public static string GetString554() {
        return Cache[554] ?? DecodeString(554, 25013, 161);
    }

    public static string GetString555() {
        return Cache[555] ?? DecodeString(555, 25174, 36);
    }

    public static string GetString556() {
        return Cache[556] ?? DecodeString(556, 25210, 52);
    }

    public static string GetString557() {
        return Cache[557] ?? DecodeString(557, 25262, 33);
    }

    public static string GetString558() {
        return Cache[558] ?? DecodeString(558, 25295, 60);
    }

    public static string GetString559() {
        return Cache[559] ?? DecodeString(559, 25355, 50);
    }

    public static string GetString560() {
        return Cache[560] ?? DecodeString(560, 25405, 5);
    }

    public static string GetString561() {
        return Cache[561] ?? DecodeString(561, 25410, 26);
    }

    public static string GetString562() {
        return Cache[562] ?? DecodeString(562, 25436, 14);
    }

    /// <summary>
    /// Size 3: 25450 + 3 = 25453 begins GetString564.
    /// </summary>
    public static string GetString563() {
        return Cache[563] ?? DecodeString(563, 25450, 3);
    }

    public static string GetString564() {
        return Cache[564] ?? DecodeString(564, 25453, 11);
    }

    public static string GetString565() {
        return Cache[565] ?? DecodeString(565, 25464, 16);
    }

    public static string GetString566() {
        return Cache[566] ?? DecodeString(566, 25480, 28);
    }

    public static string GetString567() {
        return Cache[567] ?? DecodeString(567, 25508, 14);
    }

    public static string GetString568() {
        return Cache[568] ?? DecodeString(568, 25522, 11);
    }

    public static string GetString569() {
        return Cache[569] ?? DecodeString(569, 25533, 26);
    }

    public static string GetString570() {
        return Cache[570] ?? DecodeString(570, 25559, 44);
    }

    public static string GetString571() {
        return Cache[571] ?? DecodeString(571, 25603, 114);
    }

    public static string GetString572() {
        return Cache[572] ?? DecodeString(572, 25717, 12);
    }

    public static string GetString573() {
        return Cache[573] ?? DecodeString(573, 25729, 14);
    }

    public static string GetString574() {
        return Cache[574] ?? DecodeString(574, 25743, 22);
    }

    public static string GetString575() {
        return Cache[575] ?? DecodeString(575, 25765, 18);
    }

    public static string GetString576() {
        return Cache[576] ?? DecodeString(576, 25783, 12);
    }

    public static string GetString577() {
        return Cache[577] ?? DecodeString(577, 25795, 10);
    }

    public static string GetString578() {
        return Cache[578] ?? DecodeString(578, 25805, 14);
    }

    public static string GetString579() {
        return Cache[579] ?? DecodeString(579, 25819, 14);
    }

    public static string GetString580() {
        return Cache[580] ?? DecodeString(580, 25833, 12);
    }

    /// <summary>
    /// Size 1 again: 25845 + 1 = 25846 begins GetString582.
    /// </summary>
    public static string GetString581() {
        return Cache[581] ?? DecodeString(581, 25845, 1);
    }

    public static string GetString582() {
        return Cache[582] ?? DecodeString(582, 25846, 16);
    }

    public static string GetString583() {
        return Cache[583] ?? DecodeString(583, 25862, 3);
    }

    public static string GetString584() {
        return Cache[584] ?? DecodeString(584, 25865, 8);
    }

    public static string GetString585() {
        return Cache[585] ?? DecodeString(585, 25873, 16);
    }

    public static string GetString586() {
        return Cache[586] ?? DecodeString(586, 25889, 5);
    }

    public static string GetString587() {
        return Cache[587] ?? DecodeString(587, 25894, 14);
    }

    /// <summary>
    /// Four spans of size 2 run in a row from 25908: 25908, 25910, 25912 and 25914. The single-unit
    /// span of GetString592 follows at 25916.
    /// </summary>
    public static string GetString588() {
        return Cache[588] ?? DecodeString(588, 25908, 2);
    }

    public static string GetString589() {
        return Cache[589] ?? DecodeString(589, 25910, 2);
    }

    public static string GetString590() {
        return Cache[590] ?? DecodeString(590, 25912, 2);
    }

    public static string GetString591() {
        return Cache[591] ?? DecodeString(591, 25914, 2);
    }

    public static string GetString592() {
        return Cache[592] ?? DecodeString(592, 25916, 1);
    }

    /// <summary>
    /// 25917 + 101 = 26018 begins GetString594.
    /// </summary>
    public static string GetString593() {
        return Cache[593] ?? DecodeString(593, 25917, 101);
    }

    public static string GetString594() {
        return Cache[594] ?? DecodeString(594, 26018, 65);
    }

    public static string GetString595() {
        return Cache[595] ?? DecodeString(595, 26083, 35);
    }

    public static string GetString596() {
        return Cache[596] ?? DecodeString(596, 26118, 43);
    }

    public static string GetString597() {
        return Cache[597] ?? DecodeString(597, 26161, 75);
    }

    public static string GetString598() {
        return Cache[598] ?? DecodeString(598, 26236, 111);
    }

    public static string GetString599() {
        return Cache[599] ?? DecodeString(599, 26347, 69);
    }

    public static string GetString600() {
        return Cache[600] ?? DecodeString(600, 26416, 103);
    }

    public static string GetString601() {
        return Cache[601] ?? DecodeString(601, 26519, 92);
    }

    public static string GetString602() {
        return Cache[602] ?? DecodeString(602, 26611, 58);
    }

    /// <summary>
    /// 26669 + 261 = 26930 starts GetString604.
    /// </summary>
    public static string GetString603() {
        return Cache[603] ?? DecodeString(603, 26669, 261);
    }

    public static string GetString604() {
        return Cache[604] ?? DecodeString(604, 26930, 36);
    }

    public static string GetString605() {
        return Cache[605] ?? DecodeString(605, 26966, 19);
    }

    /// <summary>
    /// Short spans cluster here: 26985 (2), 26987 (4), 26991 (1), 26992 (1) and 26993 (2). Together
    /// they cover 26985 to 26995.
    /// </summary>
    public static string GetString606() {
        return Cache[606] ?? DecodeString(606, 26985, 2);
    }

    public static string GetString607() {
        return Cache[607] ?? DecodeString(607, 26987, 4);
    }

    public static string GetString608() {
        return Cache[608] ?? DecodeString(608, 26991, 1);
    }

    public static string GetString609() {
        return Cache[609] ?? DecodeString(609, 26992, 1);
    }

    public static string GetString610() {
        return Cache[610] ?? DecodeString(610, 26993, 2);
    }

    public static string GetString611() {
        return Cache[611] ?? DecodeString(611, 26995, 10);
    }

    public static string GetString612() {
        return Cache[612] ?? DecodeString(612, 27005, 6);
    }

    public static string GetString613() {
        return Cache[613] ?? DecodeString(613, 27011, 12);
    }

    public static string GetString614() {
        return Cache[614] ?? DecodeString(614, 27023, 16);
    }

    public static string GetString615() {
        return Cache[615] ?? DecodeString(615, 27039, 10);
    }

    public static string GetString616() {
        return Cache[616] ?? DecodeString(616, 27049, 8);
    }

    public static string GetString617() {
        return Cache[617] ?? DecodeString(617, 27057, 12);
    }

    public static string GetString618() {
        return Cache[618] ?? DecodeString(618, 27069, 22);
    }

    public static string GetString619() {
        return Cache[619] ?? DecodeString(619, 27091, 12);
    }

    public static string GetString620() {
        return Cache[620] ?? DecodeString(620, 27103, 22);
    }

    public static string GetString621() {
        return Cache[621] ?? DecodeString(621, 27125, 30);
    }

    public static string GetString622() {
        return Cache[622] ?? DecodeString(622, 27155, 6);
    }

    public static string GetString623() {
        return Cache[623] ?? DecodeString(623, 27161, 41);
    }

    public static string GetString624() {
        return Cache[624] ?? DecodeString(624, 27202, 111);
    }

    public static string GetString625() {
        return Cache[625] ?? DecodeString(625, 27313, 72);
    }

    public static string GetString626() {
        return Cache[626] ?? DecodeString(626, 27385, 57);
    }

    public static string GetString627() {
        return Cache[627] ?? DecodeString(627, 27442, 65);
    }

    public static string GetString628() {
        return Cache[628] ?? DecodeString(628, 27507, 128);
    }

    public static string GetString629() {
        return Cache[629] ?? DecodeString(629, 27635, 117);
    }

    public static string GetString630() {
        return Cache[630] ?? DecodeString(630, 27752, 50);
    }

    public static string GetString631() {
        return Cache[631] ?? DecodeString(631, 27802, 47);
    }

    public static string GetString632() {
        return Cache[632] ?? DecodeString(632, 27849, 4);
    }

    public static string GetString633() {
        return Cache[633] ?? DecodeString(633, 27853, 3);
    }

    /// <summary>
    /// 27856 + 1 = 27857 begins GetString635.
    /// </summary>
    public static string GetString634() {
        return Cache[634] ?? DecodeString(634, 27856, 1);
    }

    public static string GetString635() {
        return Cache[635] ?? DecodeString(635, 27857, 3);
    }

    public static string GetString636() {
        return Cache[636] ?? DecodeString(636, 27860, 20);
    }

    public static string GetString637() {
        return Cache[637] ?? DecodeString(637, 27880, 26);
    }

    public static string GetString638() {
        return Cache[638] ?? DecodeString(638, 27906, 7);
    }

    public static string GetString639() {
        return Cache[639] ?? DecodeString(639, 27913, 4);
    }

    public static string GetString640() {
        return Cache[640] ?? DecodeString(640, 27917, 8);
    }

    public static string GetString641() {
        return Cache[641] ?? DecodeString(641, 27925, 5);
    }

    public static string GetString642() {
        return Cache[642] ?? DecodeString(642, 27930, 20);
    }

    public static string GetString643() {
        return Cache[643] ?? DecodeString(643, 27950, 31);
    }

    /// <summary>
    /// A single-unit span at 27981; GetString645 starts at 27982.
    /// </summary>
    public static string GetString644() {
        return Cache[644] ?? DecodeString(644, 27981, 1);
    }

    public static string GetString645() {
        return Cache[645] ?? DecodeString(645, 27982, 9);
    }

    public static string GetString646() {
        return Cache[646] ?? DecodeString(646, 27991, 3);
    }

    public static string GetString647() {
        return Cache[647] ?? DecodeString(647, 27994, 12);
    }

    /// <summary>
    /// 28006 + 131 = 28137 starts GetString649.
    /// </summary>
    public static string GetString648() {
        return Cache[648] ?? DecodeString(648, 28006, 131);
    }

    public static string GetString649() {
        return Cache[649] ?? DecodeString(649, 28137, 27);
    }

    /// <summary>
    /// Two spans of size 19 follow each other: 28164 to 28183 and 28183 to 28202.
    /// </summary>
    public static string GetString650() {
        return Cache[650] ?? DecodeString(650, 28164, 19);
    }

    public static string GetString651() {
        return Cache[651] ?? DecodeString(651, 28183, 19);
    }

    public static string GetString652() {
        return Cache[652] ?? DecodeString(652, 28202, 39);
    }

    public static string GetString653() {
        return Cache[653] ?? DecodeString(653, 28241, 61);
    }

    public static string GetString654() {
        return Cache[654] ?? DecodeString(654, 28302, 103);
    }

    public static string GetString655() {
        return Cache[655] ?? DecodeString(655, 28405, 13);
    }

    public static string GetString656() {
        return Cache[656] ?? DecodeString(656, 28418, 8);
    }

    public static string GetString657() {
        return Cache[657] ?? DecodeString(657, 28426, 10);
    }

    public static string GetString658() {
        return Cache[658] ?? DecodeString(658, 28436, 20);
    }

    public static string GetString659() {
        return Cache[659] ?? DecodeString(659, 28456, 10);
    }

    public static string GetString660() {
        return Cache[660] ?? DecodeString(660, 28466, 10);
    }

    public static string GetString661() {
        return Cache[661] ?? DecodeString(661, 28476, 21);
    }

    public static string GetString662() {
        return Cache[662] ?? DecodeString(662, 28497, 4);
    }

    public static string GetString663() {
        return Cache[663] ?? DecodeString(663, 28501, 10);
    }

    public static string GetString664() {
        return Cache[664] ?? DecodeString(664, 28511, 10);
    }

    public static string GetString665() {
        return Cache[665] ?? DecodeString(665, 28521, 20);
    }

    public static string GetString666() {
        return Cache[666] ?? DecodeString(666, 28541, 10);
    }

    public static string GetString667() {
        return Cache[667] ?? DecodeString(667, 28551, 12);
    }

    /// <summary>
    /// 28563 + 1 = 28564. The two size-2 spans after it then end at 28568.
    /// </summary>
    public static string GetString668() {
        return Cache[668] ?? DecodeString(668, 28563, 1);
    }

    public static string GetString669() {
        return Cache[669] ?? DecodeString(669, 28564, 2);
    }

    public static string GetString670() {
        return Cache[670] ?? DecodeString(670, 28566, 2);
    }

    public static string GetString671() {
        return Cache[671] ?? DecodeString(671, 28568, 14);
    }

    public static string GetString672() {
        return Cache[672] ?? DecodeString(672, 28582, 11);
    }

    public static string GetString673() {
        return Cache[673] ?? DecodeString(673, 28593, 46);
    }

    public static string GetString674() {
        return Cache[674] ?? DecodeString(674, 28639, 6);
    }

    public static string GetString675() {
        return Cache[675] ?? DecodeString(675, 28645, 15);
    }

    public static string GetString676() {
        return Cache[676] ?? DecodeString(676, 28660, 6);
    }

    public static string GetString677() {
        return Cache[677] ?? DecodeString(677, 28666, 7);
    }

    public static string GetString678() {
        return Cache[678] ?? DecodeString(678, 28673, 12);
    }

    public static string GetString679() {
        return Cache[679] ?? DecodeString(679, 28685, 12);
    }

    public static string GetString680() {
        return Cache[680] ?? DecodeString(680, 28697, 16);
    }

    public static string GetString681() {
        return Cache[681] ?? DecodeString(681, 28713, 26);
    }

    public static string GetString682() {
        return Cache[682] ?? DecodeString(682, 28739, 20);
    }

    public static string GetString683() {
        return Cache[683] ?? DecodeString(683, 28759, 16);
    }

    /// <summary>
    /// Two spans of size 31: 28775 to 28806 and 28806 to 28837.
    /// </summary>
    public static string GetString684() {
        return Cache[684] ?? DecodeString(684, 28775, 31);
    }

    public static string GetString685() {
        return Cache[685] ?? DecodeString(685, 28806, 31);
    }

    public static string GetString686() {
        return Cache[686] ?? DecodeString(686, 28837, 18);
    }

    public static string GetString687() {
        return Cache[687] ?? DecodeString(687, 28855, 13);
    }

    public static string GetString688() {
        return Cache[688] ?? DecodeString(688, 28868, 10);
    }

    public static string GetString689() {
        return Cache[689] ?? DecodeString(689, 28878, 20);
    }

    public static string GetString690() {
        return Cache[690] ?? DecodeString(690, 28898, 10);
    }

    /// <summary>
    /// Six long spans run in a row here, from 28908 to 29580. Their sizes are 97, 103, 112, 118,
    /// 119 and 123, and 28908 plus those sizes gives 29580.
    /// </summary>
    public static string GetString691() {
        return Cache[691] ?? DecodeString(691, 28908, 97);
    }

    public static string GetString692() {
        return Cache[692] ?? DecodeString(692, 29005, 103);
    }

    public static string GetString693() {
        return Cache[693] ?? DecodeString(693, 29108, 112);
    }

    public static string GetString694() {
        return Cache[694] ?? DecodeString(694, 29220, 118);
    }

    public static string GetString695() {
        return Cache[695] ?? DecodeString(695, 29338, 119);
    }

    public static string GetString696() {
        return Cache[696] ?? DecodeString(696, 29457, 123);
    }

    public static string GetString697() {
        return Cache[697] ?? DecodeString(697, 29580, 46);
    }

    public static string GetString698() {
        return Cache[698] ?? DecodeString(698, 29626, 68);
    }

    public static string GetString699() {
        return Cache[699] ?? DecodeString(699, 29694, 27);
    }

    public static string GetString700() {
        return Cache[700] ?? DecodeString(700, 29721, 54);
    }

    public static string GetString701() {
        return Cache[701] ?? DecodeString(701, 29775, 44);
    }

    public static string GetString702() {
        return Cache[702] ?? DecodeString(702, 29819, 52);
    }

    public static string GetString703() {
        return Cache[703] ?? DecodeString(703, 29871, 32);
    }

    /// <summary>
    /// 29903 + 7 = 29910 begins GetString705, and 29910 + 4 = 29914 begins GetString706.
    /// </summary>
    public static string GetString704() {
        return Cache[704] ?? DecodeString(704, 29903, 7);
    }

    public static string GetString705() {
        return Cache[705] ?? DecodeString(705, 29910, 4);
    }

    public static string GetString706() {
        return Cache[706] ?? DecodeString(706, 29914, 21);
    }

    public static string GetString707() {
        return Cache[707] ?? DecodeString(707, 29935, 38);
    }

    public static string GetString708() {
        return Cache[708] ?? DecodeString(708, 29973, 14);
    }

    public static string GetString709() {
        return Cache[709] ?? DecodeString(709, 29987, 51);
    }

    public static string GetString710() {
        return Cache[710] ?? DecodeString(710, 30038, 29);
    }

    public static string GetString711() {
        return Cache[711] ?? DecodeString(711, 30067, 25);
    }

    public static string GetString712() {
        return Cache[712] ?? DecodeString(712, 30092, 46);
    }

    public static string GetString713() {
        return Cache[713] ?? DecodeString(713, 30138, 26);
    }

    public static string GetString714() {
        return Cache[714] ?? DecodeString(714, 30164, 14);
    }

    public static string GetString715() {
        return Cache[715] ?? DecodeString(715, 30178, 21);
    }

    public static string GetString716() {
        return Cache[716] ?? DecodeString(716, 30199, 72);
    }

    public static string GetString717() {
        return Cache[717] ?? DecodeString(717, 30271, 80);
    }

    public static string GetString718() {
        return Cache[718] ?? DecodeString(718, 30351, 11);
    }

    public static string GetString719() {
        return Cache[719] ?? DecodeString(719, 30362, 48);
    }

    public static string GetString720() {
        return Cache[720] ?? DecodeString(720, 30410, 43);
    }

    public static string GetString721() {
        return Cache[721] ?? DecodeString(721, 30453, 62);
    }

    public static string GetString722() {
        return Cache[722] ?? DecodeString(722, 30515, 74);
    }

    public static string GetString723() {
        return Cache[723] ?? DecodeString(723, 30589, 31);
    }

    public static string GetString724() {
        return Cache[724] ?? DecodeString(724, 30620, 29);
    }

    public static string GetString725() {
        return Cache[725] ?? DecodeString(725, 30649, 49);
    }

    public static string GetString726() {
        return Cache[726] ?? DecodeString(726, 30698, 54);
    }

    public static string GetString727() {
        return Cache[727] ?? DecodeString(727, 30752, 35);
    }

    public static string GetString728() {
        return Cache[728] ?? DecodeString(728, 30787, 14);
    }

    public static string GetString729() {
        return Cache[729] ?? DecodeString(729, 30801, 7);
    }

    public static string GetString730() {
        return Cache[730] ?? DecodeString(730, 30808, 10);
    }

    public static string GetString731() {
        return Cache[731] ?? DecodeString(731, 30818, 8);
    }

    public static string GetString732() {
        return Cache[732] ?? DecodeString(732, 30826, 12);
    }

    /// <summary>
    /// 30838 + 4 = 30842 and 30842 + 5 = 30847 start the next two spans.
    /// </summary>
    public static string GetString733() {
        return Cache[733] ?? DecodeString(733, 30838, 4);
    }

    public static string GetString734() {
        return Cache[734] ?? DecodeString(734, 30842, 5);
    }

    public static string GetString735() {
        return Cache[735] ?? DecodeString(735, 30847, 8);
    }

    public static string GetString736() {
        return Cache[736] ?? DecodeString(736, 30855, 4);
    }

    public static string GetString737() {
        return Cache[737] ?? DecodeString(737, 30859, 21);
    }

    public static string GetString738() {
        return Cache[738] ?? DecodeString(738, 30880, 33);
    }

    public static string GetString739() {
        return Cache[739] ?? DecodeString(739, 30913, 15);
    }

    public static string GetString740() {
        return Cache[740] ?? DecodeString(740, 30928, 14);
    }

    public static string GetString741() {
        return Cache[741] ?? DecodeString(741, 30942, 21);
    }

    /// <summary>
    /// 30963 + 82 = 31045 begins GetString743.
    /// </summary>
    public static string GetString742() {
        return Cache[742] ?? DecodeString(742, 30963, 82);
    }

    public static string GetString743() {
        return Cache[743] ?? DecodeString(743, 31045, 37);
    }

    public static string GetString744() {
        return Cache[744] ?? DecodeString(744, 31082, 61);
    }

    public static string GetString745() {
        return Cache[745] ?? DecodeString(745, 31143, 60);
    }

    /// <summary>
    /// 31203 + 93 = 31296 begins GetString747.
    /// </summary>
    public static string GetString746() {
        return Cache[746] ?? DecodeString(746, 31203, 93);
    }

    /// <summary>
    /// The last span in this file runs from 31296 to 31338 (31296 + 42). Cache must accept every
    /// index up to 747.
    /// </summary>
    public static string GetString747() {
        return Cache[747] ?? DecodeString(747, 31296, 42);
    }
  }
}
