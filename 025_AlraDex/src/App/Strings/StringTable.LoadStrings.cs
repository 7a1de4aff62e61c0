/*
 * Maps each accessor number from 386 to 770 to a string by returning the entry already held in
 * Cache at that number, or, only when that entry is null, the result of DecodeAndCache called with
 * the same number and two further integers. Cache and DecodeAndCache live in the rest of the
 * partial class StringTable, so this part keeps no state of its own and shares that table with
 * every other part. The second arguments form an unbroken chain: each equals the previous
 * accessor's second argument plus its third, so 11463 + 29 = 11492. The third arguments sum to
 * 15050, the distance from 11463 to the chain's end at 26513.
 */
namespace App.Strings 
{ 
    internal partial class StringTable
    { 
        /// <summary>
        /// Lowest accessor in this part, and the start of the chain of second arguments. Adding its
        /// third argument, 11463 + 29 = 11492, gives the second argument of LoadString387. Changing
        /// 29 here without shifting every later second argument by the same amount would break the
        /// chain that holds across all 385 accessors below.
        /// </summary>
        public static string LoadString386() 
        { 
            // The null-coalescing operator reads Cache[386] first and calls DecodeAndCache only
            // when that slot is null. A non-null slot is returned as it is, with no further work.
            // Nothing in this method writes to Cache, so whether a later call can skip the decode
            // step depends on what DecodeAndCache does with index 386.
            return Cache[386]??DecodeAndCache( 386, 11463, 29); 
        } 
        public static string LoadString387() 
        { 
            // A third argument of 2 is one of the short entries, yet the chain still advances by
            // exactly that amount: 11492 + 2 = 11494, which is the second argument of
            // LoadString388.
            return Cache[387]??DecodeAndCache( 387, 11492, 2); 
        } 
        public static string LoadString388() 
        { 
            return Cache[388]??DecodeAndCache( 388, 11494, 19); 
        } 
        public static string LoadString389() 
        { 
            // The number 389 appears twice, once as the Cache index and once as the first
            // argument, and both match the method's own suffix. If they ever differed, the null
            // check and the fallback decode would refer to different entries.
            return Cache[389]??DecodeAndCache( 389, 11513, 40); 
        } 
        public static string LoadString390() 
        { 
            return Cache[390]??DecodeAndCache( 390, 11553, 38); 
        } 
        public static string LoadString391() 
        { 
            return Cache[391]??DecodeAndCache( 391, 11591, 76); 
        } 
        public static string LoadString392() 
        { 
            return Cache[392]??DecodeAndCache( 392, 11667, 68); 
        } 
        public static string LoadString393() 
        { 
            return Cache[393]??DecodeAndCache( 393, 11735, 38); 
        } 
        /// <summary>
        /// Being static, this accessor and all its neighbours need no StringTable instance. The
        /// class is internal, so the public modifier only opens these methods to code inside the
        /// same assembly.
        /// </summary>
        public static string LoadString394() 
        { 
            // A third argument of 145 is the first one above 100 in this part. The chain moves
            // from 11773 to 11773 + 145 = 11918, the second argument of LoadString395.
            return Cache[394]??DecodeAndCache( 394, 11773, 145); 
        } 
        public static string LoadString395() 
        { 
            return Cache[395]??DecodeAndCache( 395, 11918, 78); 
        } 
        public static string LoadString396() 
        { 
            return Cache[396]??DecodeAndCache( 396, 11996, 20); 
        } 
        public static string LoadString397() 
        { 
            return Cache[397]??DecodeAndCache( 397, 12016, 54); 
        } 
        public static string LoadString398() 
        { 
            return Cache[398]??DecodeAndCache( 398, 12070, 58); 
        } 
        public static string LoadString399() 
        { 
            return Cache[399]??DecodeAndCache( 399, 12128, 43); 
        } 
        public static string LoadString400() 
        { 
            // 12171 + 93 = 12264, which is exactly the second argument of LoadString401. The third
            // argument alone sets how far the chain moves, whatever the accessor's number is.
            return Cache[400]??DecodeAndCache( 400, 12171, 93); 
        } 
        public static string LoadString401() 
        { 
            return Cache[401]??DecodeAndCache( 401, 12264, 67); 
        } 
        public static string LoadString402() 
        { 
            return Cache[402]??DecodeAndCache( 402, 12331, 56); 
        } 
        public static string LoadString403() 
        { 
            return Cache[403]??DecodeAndCache( 403, 12387, 74); 
        } 
        public static string LoadString404() 
        { 
            // A third argument of 154 moves the chain from 12461 to 12615, the largest single step
            // before LoadString432. Every accessor after this one depends on that sum being
            // carried forward unchanged.
            return Cache[404]??DecodeAndCache( 404, 12461, 154); 
        } 
        public static string LoadString405() 
        { 
            return Cache[405]??DecodeAndCache( 405, 12615, 86); 
        } 
        public static string LoadString406() 
        { 
            // LoadString406 and LoadString410 both have a third argument of 2, but their second
            // arguments, 12701 and 12918, differ. An equal third argument never means a shared
            // slot, because each accessor keeps its own Cache index.
            return Cache[406]??DecodeAndCache( 406, 12701, 2); 
        } 
        public static string LoadString407() 
        { 
            return Cache[407]??DecodeAndCache( 407, 12703, 75); 
        } 
        public static string LoadString408() 
        { 
            return Cache[408]??DecodeAndCache( 408, 12778, 103); 
        } 
        public static string LoadString409() 
        { 
            return Cache[409]??DecodeAndCache( 409, 12881, 37); 
        } 
        public static string LoadString410() 
        { 
            return Cache[410]??DecodeAndCache( 410, 12918, 2); 
        } 
        public static string LoadString411() 
        { 
            // A third argument of 1 is the smallest value in this part, and no accessor here uses
            // 0. The chain goes 12920 + 1 = 12921, which is the second argument of LoadString412.
            return Cache[411]??DecodeAndCache( 411, 12920, 1); 
        } 
        public static string LoadString412() 
        { 
            return Cache[412]??DecodeAndCache( 412, 12921, 30); 
        } 
        public static string LoadString413() 
        { 
            return Cache[413]??DecodeAndCache( 413, 12951, 34); 
        } 
        public static string LoadString414() 
        { 
            return Cache[414]??DecodeAndCache( 414, 12985, 52); 
        } 
        public static string LoadString415() 
        { 
            return Cache[415]??DecodeAndCache( 415, 13037, 25); 
        } 
        public static string LoadString416() 
        { 
            return Cache[416]??DecodeAndCache( 416, 13062, 87); 
        } 
        public static string LoadString417() 
        { 
            return Cache[417]??DecodeAndCache( 417, 13149, 42); 
        } 
        public static string LoadString418() 
        { 
            // A third argument of 13 takes the chain from 13191 to 13204, where LoadString419
            // begins. That accessor then steps by 100 to 13304.
            return Cache[418]??DecodeAndCache( 418, 13191, 13); 
        } 
        public static string LoadString419() 
        { 
            return Cache[419]??DecodeAndCache( 419, 13204, 100); 
        } 
        public static string LoadString420() 
        { 
            return Cache[420]??DecodeAndCache( 420, 13304, 106); 
        } 
        public static string LoadString421() 
        { 
            return Cache[421]??DecodeAndCache( 421, 13410, 55); 
        } 
        public static string LoadString422() 
        { 
            return Cache[422]??DecodeAndCache( 422, 13465, 34); 
        } 
        public static string LoadString423() 
        { 
            return Cache[423]??DecodeAndCache( 423, 13499, 27); 
        } 
        public static string LoadString424() 
        { 
            return Cache[424]??DecodeAndCache( 424, 13526, 31); 
        } 
        public static string LoadString425() 
        { 
            return Cache[425]??DecodeAndCache( 425, 13557, 54); 
        } 
        public static string LoadString426() 
        { 
            return Cache[426]??DecodeAndCache( 426, 13611, 48); 
        } 
        public static string LoadString427() 
        { 
            return Cache[427]??DecodeAndCache( 427, 13659, 59); 
        } 
        public static string LoadString428() 
        { 
            return Cache[428]??DecodeAndCache( 428, 13718, 13); 
        } 
        public static string LoadString429() 
        { 
            return Cache[429]??DecodeAndCache( 429, 13731, 35); 
        } 
        public static string LoadString430() 
        { 
            return Cache[430]??DecodeAndCache( 430, 13766, 45); 
        } 
        public static string LoadString431() 
        { 
            // A third argument of 4 moves the chain from 13811 to 13815. The two largest steps in
            // the early range follow right after it.
            return Cache[431]??DecodeAndCache( 431, 13811, 4); 
        } 
        public static string LoadString432() 
        { 
            // A third argument of 238 moves the chain from 13815 to 14053, the second argument of
            // LoadString433.
            return Cache[432]??DecodeAndCache( 432, 13815, 238); 
        } 
        public static string LoadString433() 
        { 
            // At 302, this is the largest step among accessors 386 to 486. It moves the chain from
            // 14053 to 14355, after which LoadString434 to LoadString447 use small third arguments
            // between 1 and 16.
            return Cache[433]??DecodeAndCache( 433, 14053, 302); 
        } 
        public static string LoadString434() 
        { 
            // LoadString434, 435 and 437 each pass a third argument of 12, at second arguments
            // 14355, 14367 and 14387. LoadString436 sits between them with 8, and 14379 + 8 =
            // 14387.
            return Cache[434]??DecodeAndCache( 434, 14355, 12); 
        } 
        public static string LoadString435() 
        { 
            return Cache[435]??DecodeAndCache( 435, 14367, 12); 
        } 
        public static string LoadString436() 
        { 
            return Cache[436]??DecodeAndCache( 436, 14379, 8); 
        } 
        public static string LoadString437() 
        { 
            return Cache[437]??DecodeAndCache( 437, 14387, 12); 
        } 
        public static string LoadString438() 
        { 
            return Cache[438]??DecodeAndCache( 438, 14399, 15); 
        } 
        public static string LoadString439() 
        { 
            return Cache[439]??DecodeAndCache( 439, 14414, 16); 
        } 
        public static string LoadString440() 
        { 
            return Cache[440]??DecodeAndCache( 440, 14430, 10); 
        } 
        public static string LoadString441() 
        { 
            return Cache[441]??DecodeAndCache( 441, 14440, 11); 
        } 
        public static string LoadString442() 
        { 
            return Cache[442]??DecodeAndCache( 442, 14451, 6); 
        } 
        public static string LoadString443() 
        { 
            return Cache[443]??DecodeAndCache( 443, 14457, 10); 
        } 
        public static string LoadString444() 
        { 
            return Cache[444]??DecodeAndCache( 444, 14467, 9); 
        } 
        public static string LoadString445() 
        { 
            return Cache[445]??DecodeAndCache( 445, 14476, 6); 
        } 
        public static string LoadString446() 
        { 
            // A third argument of 1 advances the chain only from 14482 to 14483. LoadString447
            // then adds 4 to reach 14487.
            return Cache[446]??DecodeAndCache( 446, 14482, 1); 
        } 
        public static string LoadString447() 
        { 
            return Cache[447]??DecodeAndCache( 447, 14483, 4); 
        } 
        public static string LoadString448() 
        { 
            return Cache[448]??DecodeAndCache( 448, 14487, 47); 
        } 
        public static string LoadString449() 
        { 
            return Cache[449]??DecodeAndCache( 449, 14534, 43); 
        } 
        public static string LoadString450() 
        { 
            // A third argument of 3 moves the chain from 14577 to 14580, the second argument of
            // LoadString451.
            return Cache[450]??DecodeAndCache( 450, 14577, 3); 
        } 
        public static string LoadString451() 
        { 
            return Cache[451]??DecodeAndCache( 451, 14580, 16); 
        } 
        public static string LoadString452() 
        { 
            return Cache[452]??DecodeAndCache( 452, 14596, 15); 
        } 
        public static string LoadString453() 
        { 
            return Cache[453]??DecodeAndCache( 453, 14611, 48); 
        } 
        public static string LoadString454() 
        { 
            return Cache[454]??DecodeAndCache( 454, 14659, 28); 
        } 
        public static string LoadString455() 
        { 
            return Cache[455]??DecodeAndCache( 455, 14687, 34); 
        } 
        public static string LoadString456() 
        { 
            // A third argument of 2 moves the chain from 14721 to 14723, and LoadString457 adds 4
            // more to reach 14727.
            return Cache[456]??DecodeAndCache( 456, 14721, 2); 
        } 
        public static string LoadString457() 
        { 
            return Cache[457]??DecodeAndCache( 457, 14723, 4); 
        } 
        public static string LoadString458() 
        { 
            return Cache[458]??DecodeAndCache( 458, 14727, 41); 
        } 
        public static string LoadString459() 
        { 
            return Cache[459]??DecodeAndCache( 459, 14768, 14); 
        } 
        public static string LoadString460() 
        { 
            return Cache[460]??DecodeAndCache( 460, 14782, 20); 
        } 
        public static string LoadString461() 
        { 
            return Cache[461]??DecodeAndCache( 461, 14802, 14); 
        } 
        public static string LoadString462() 
        { 
            // LoadString462 and LoadString463 form a pair of large steps, 180 and 214. They move
            // the chain 14816 → 14996 → 15210.
            return Cache[462]??DecodeAndCache( 462, 14816, 180); 
        } 
        public static string LoadString463() 
        { 
            return Cache[463]??DecodeAndCache( 463, 14996, 214); 
        } 
        public static string LoadString464() 
        { 
            return Cache[464]??DecodeAndCache( 464, 15210, 14); 
        } 
        public static string LoadString465() 
        { 
            return Cache[465]??DecodeAndCache( 465, 15224, 65); 
        } 
        public static string LoadString466() 
        { 
            return Cache[466]??DecodeAndCache( 466, 15289, 145); 
        } 
        public static string LoadString467() 
        { 
            // A third argument of 259 moves the chain from 15434 to 15693. LoadString468 continues
            // from there with 181 to reach 15874.
            return Cache[467]??DecodeAndCache( 467, 15434, 259); 
        } 
        public static string LoadString468() 
        { 
            return Cache[468]??DecodeAndCache( 468, 15693, 181); 
        } 
        public static string LoadString469() 
        { 
            return Cache[469]??DecodeAndCache( 469, 15874, 24); 
        } 
        public static string LoadString470() 
        { 
            return Cache[470]??DecodeAndCache( 470, 15898, 6); 
        } 
        public static string LoadString471() 
        { 
            return Cache[471]??DecodeAndCache( 471, 15904, 19); 
        } 
        public static string LoadString472() 
        { 
            return Cache[472]??DecodeAndCache( 472, 15923, 111); 
        } 
        public static string LoadString473() 
        { 
            return Cache[473]??DecodeAndCache( 473, 16034, 44); 
        } 
        public static string LoadString474() 
        { 
            return Cache[474]??DecodeAndCache( 474, 16078, 58); 
        } 
        public static string LoadString475() 
        { 
            return Cache[475]??DecodeAndCache( 475, 16136, 19); 
        } 
        public static string LoadString476() 
        { 
            return Cache[476]??DecodeAndCache( 476, 16155, 53); 
        } 
        public static string LoadString477() 
        { 
            // A third argument of 190 moves the chain from 16208 to 16398, the second argument of
            // LoadString478.
            return Cache[477]??DecodeAndCache( 477, 16208, 190); 
        } 
        public static string LoadString478() 
        { 
            return Cache[478]??DecodeAndCache( 478, 16398, 52); 
        } 
        public static string LoadString479() 
        { 
            return Cache[479]??DecodeAndCache( 479, 16450, 113); 
        } 
        public static string LoadString480() 
        { 
            return Cache[480]??DecodeAndCache( 480, 16563, 25); 
        } 
        public static string LoadString481() 
        { 
            return Cache[481]??DecodeAndCache( 481, 16588, 7); 
        } 
        public static string LoadString482() 
        { 
            // LoadString482 and LoadString483 pass 44 and 38, and LoadString484 and LoadString485
            // repeat those third arguments. Each pair therefore spans 82: 16595 + 82 = 16677 and
            // 16677 + 82 = 16759.
            return Cache[482]??DecodeAndCache( 482, 16595, 44); 
        } 
        public static string LoadString483() 
        { 
            return Cache[483]??DecodeAndCache( 483, 16639, 38); 
        } 
        public static string LoadString484() 
        { 
            return Cache[484]??DecodeAndCache( 484, 16677, 44); 
        } 
        public static string LoadString485() 
        { 
            return Cache[485]??DecodeAndCache( 485, 16721, 38); 
        } 
        public static string LoadString486() 
        { 
            return Cache[486]??DecodeAndCache( 486, 16759, 14); 
        } 
        public static string LoadString487() 
        { 
            // At 378, this is the second-largest third argument in this part. It moves the chain
            // from 16773 to 17151, the second argument of LoadString488.
            return Cache[487]??DecodeAndCache( 487, 16773, 378); 
        } 
        public static string LoadString488() 
        { 
            return Cache[488]??DecodeAndCache( 488, 17151, 44); 
        } 
        public static string LoadString489() 
        { 
            return Cache[489]??DecodeAndCache( 489, 17195, 11); 
        } 
        public static string LoadString490() 
        { 
            return Cache[490]??DecodeAndCache( 490, 17206, 12); 
        } 
        public static string LoadString491() 
        { 
            return Cache[491]??DecodeAndCache( 491, 17218, 27); 
        } 
        public static string LoadString492() 
        { 
            return Cache[492]??DecodeAndCache( 492, 17245, 69); 
        } 
        public static string LoadString493() 
        { 
            return Cache[493]??DecodeAndCache( 493, 17314, 46); 
        } 
        public static string LoadString494() 
        { 
            return Cache[494]??DecodeAndCache( 494, 17360, 75); 
        } 
        public static string LoadString495() 
        { 
            return Cache[495]??DecodeAndCache( 495, 17435, 78); 
        } 
        public static string LoadString496() 
        { 
            return Cache[496]??DecodeAndCache( 496, 17513, 81); 
        } 
        public static string LoadString497() 
        { 
            return Cache[497]??DecodeAndCache( 497, 17594, 83); 
        } 
        public static string LoadString498() 
        { 
            // LoadString498 to LoadString503 pass third arguments 23, 4, 27, 33, 5 and 14, and
            // LoadString504 to LoadString509 repeat that sequence. Each run spans 106, so 17677 +
            // 106 = 17783 and 17783 + 106 = 17889.
            return Cache[498]??DecodeAndCache( 498, 17677, 23); 
        } 
        public static string LoadString499() 
        { 
            return Cache[499]??DecodeAndCache( 499, 17700, 4); 
        } 
        public static string LoadString500() 
        { 
            return Cache[500]??DecodeAndCache( 500, 17704, 27); 
        } 
        public static string LoadString501() 
        { 
            return Cache[501]??DecodeAndCache( 501, 17731, 33); 
        } 
        public static string LoadString502() 
        { 
            return Cache[502]??DecodeAndCache( 502, 17764, 5); 
        } 
        public static string LoadString503() 
        { 
            return Cache[503]??DecodeAndCache( 503, 17769, 14); 
        } 
        public static string LoadString504() 
        { 
            // This accessor starts the second run of the repeated sequence at 17783, exactly 106
            // past the first run's start at 17677. Its own step is 23, to 17806.
            return Cache[504]??DecodeAndCache( 504, 17783, 23); 
        } 
        public static string LoadString505() 
        { 
            return Cache[505]??DecodeAndCache( 505, 17806, 4); 
        } 
        public static string LoadString506() 
        { 
            return Cache[506]??DecodeAndCache( 506, 17810, 27); 
        } 
        public static string LoadString507() 
        { 
            return Cache[507]??DecodeAndCache( 507, 17837, 33); 
        } 
        public static string LoadString508() 
        { 
            return Cache[508]??DecodeAndCache( 508, 17870, 5); 
        } 
        public static string LoadString509() 
        { 
            return Cache[509]??DecodeAndCache( 509, 17875, 14); 
        } 
        public static string LoadString510() 
        { 
            return Cache[510]??DecodeAndCache( 510, 17889, 41); 
        } 
        public static string LoadString511() 
        { 
            return Cache[511]??DecodeAndCache( 511, 17930, 12); 
        } 
        public static string LoadString512() 
        { 
            return Cache[512]??DecodeAndCache( 512, 17942, 78); 
        } 
        public static string LoadString513() 
        { 
            // A third argument of 115 moves the chain from 18020 to 18135, the second argument of
            // LoadString514.
            return Cache[513]??DecodeAndCache( 513, 18020, 115); 
        } 
        public static string LoadString514() 
        { 
            return Cache[514]??DecodeAndCache( 514, 18135, 31); 
        } 
        public static string LoadString515() 
        { 
            return Cache[515]??DecodeAndCache( 515, 18166, 25); 
        } 
        public static string LoadString516() 
        { 
            return Cache[516]??DecodeAndCache( 516, 18191, 56); 
        } 
        public static string LoadString517() 
        { 
            return Cache[517]??DecodeAndCache( 517, 18247, 71); 
        } 
        public static string LoadString518() 
        { 
            return Cache[518]??DecodeAndCache( 518, 18318, 103); 
        } 
        public static string LoadString519() 
        { 
            return Cache[519]??DecodeAndCache( 519, 18421, 86); 
        } 
        public static string LoadString520() 
        { 
            return Cache[520]??DecodeAndCache( 520, 18507, 48); 
        } 
        public static string LoadString521() 
        { 
            return Cache[521]??DecodeAndCache( 521, 18555, 14); 
        } 
        public static string LoadString522() 
        { 
            return Cache[522]??DecodeAndCache( 522, 18569, 106); 
        } 
        public static string LoadString523() 
        { 
            return Cache[523]??DecodeAndCache( 523, 18675, 47); 
        } 
        public static string LoadString524() 
        { 
            return Cache[524]??DecodeAndCache( 524, 18722, 51); 
        } 
        public static string LoadString525() 
        { 
            // LoadString525 to LoadString529 pass third arguments 1, 1, 2, 2 and 1, which together
            // advance the chain by 7, from 18773 to 18780.
            return Cache[525]??DecodeAndCache( 525, 18773, 1); 
        } 
        public static string LoadString526() 
        { 
            return Cache[526]??DecodeAndCache( 526, 18774, 1); 
        } 
        public static string LoadString527() 
        { 
            return Cache[527]??DecodeAndCache( 527, 18775, 2); 
        } 
        public static string LoadString528() 
        { 
            return Cache[528]??DecodeAndCache( 528, 18777, 2); 
        } 
        public static string LoadString529() 
        { 
            // The last of the one-and-two steps ends at 18779 + 1 = 18780, where LoadString530
            // begins with a step of 13.
            return Cache[529]??DecodeAndCache( 529, 18779, 1); 
        } 
        public static string LoadString530() 
        { 
            return Cache[530]??DecodeAndCache( 530, 18780, 13); 
        } 
        public static string LoadString531() 
        { 
            return Cache[531]??DecodeAndCache( 531, 18793, 51); 
        } 
        public static string LoadString532() 
        { 
            return Cache[532]??DecodeAndCache( 532, 18844, 57); 
        } 
        public static string LoadString533() 
        { 
            return Cache[533]??DecodeAndCache( 533, 18901, 13); 
        } 
        public static string LoadString534() 
        { 
            return Cache[534]??DecodeAndCache( 534, 18914, 35); 
        } 
        public static string LoadString535() 
        { 
            return Cache[535]??DecodeAndCache( 535, 18949, 8); 
        } 
        public static string LoadString536() 
        { 
            return Cache[536]??DecodeAndCache( 536, 18957, 20); 
        } 
        public static string LoadString537() 
        { 
            return Cache[537]??DecodeAndCache( 537, 18977, 2); 
        } 
        public static string LoadString538() 
        { 
            // LoadString538 to LoadString541 each pass 4, so their second arguments climb by 4:
            // 18979, 18983, 18987, 18991. LoadString542 then starts at 18995.
            return Cache[538]??DecodeAndCache( 538, 18979, 4); 
        } 
        public static string LoadString539() 
        { 
            return Cache[539]??DecodeAndCache( 539, 18983, 4); 
        } 
        public static string LoadString540() 
        { 
            return Cache[540]??DecodeAndCache( 540, 18987, 4); 
        } 
        public static string LoadString541() 
        { 
            return Cache[541]??DecodeAndCache( 541, 18991, 4); 
        } 
        public static string LoadString542() 
        { 
            return Cache[542]??DecodeAndCache( 542, 18995, 3); 
        } 
        public static string LoadString543() 
        { 
            // A third argument of 1 moves the chain from 18998 to 18999. LoadString544 and
            // LoadString545 then add 4 and 5 to reach 19008.
            return Cache[543]??DecodeAndCache( 543, 18998, 1); 
        } 
        public static string LoadString544() 
        { 
            return Cache[544]??DecodeAndCache( 544, 18999, 4); 
        } 
        public static string LoadString545() 
        { 
            return Cache[545]??DecodeAndCache( 545, 19003, 5); 
        } 
        public static string LoadString546() 
        { 
            return Cache[546]??DecodeAndCache( 546, 19008, 39); 
        } 
        public static string LoadString547() 
        { 
            return Cache[547]??DecodeAndCache( 547, 19047, 43); 
        } 
        public static string LoadString548() 
        { 
            return Cache[548]??DecodeAndCache( 548, 19090, 50); 
        } 
        public static string LoadString549() 
        { 
            return Cache[549]??DecodeAndCache( 549, 19140, 63); 
        } 
        public static string LoadString550() 
        { 
            return Cache[550]??DecodeAndCache( 550, 19203, 41); 
        } 
        public static string LoadString551() 
        { 
            return Cache[551]??DecodeAndCache( 551, 19244, 91); 
        } 
        public static string LoadString552() 
        { 
            return Cache[552]??DecodeAndCache( 552, 19335, 50); 
        } 
        public static string LoadString553() 
        { 
            return Cache[553]??DecodeAndCache( 553, 19385, 23); 
        } 
        public static string LoadString554() 
        { 
            return Cache[554]??DecodeAndCache( 554, 19408, 70); 
        } 
        public static string LoadString555() 
        { 
            // A third argument of 120 moves the chain from 19478 to 19598, the second argument of
            // LoadString556.
            return Cache[555]??DecodeAndCache( 555, 19478, 120); 
        } 
        public static string LoadString556() 
        { 
            return Cache[556]??DecodeAndCache( 556, 19598, 79); 
        } 
        public static string LoadString557() 
        { 
            return Cache[557]??DecodeAndCache( 557, 19677, 27); 
        } 
        public static string LoadString558() 
        { 
            return Cache[558]??DecodeAndCache( 558, 19704, 103); 
        } 
        public static string LoadString559() 
        { 
            return Cache[559]??DecodeAndCache( 559, 19807, 46); 
        } 
        public static string LoadString560() 
        { 
            return Cache[560]??DecodeAndCache( 560, 19853, 49); 
        } 
        public static string LoadString561() 
        { 
            return Cache[561]??DecodeAndCache( 561, 19902, 106); 
        } 
        public static string LoadString562() 
        { 
            return Cache[562]??DecodeAndCache( 562, 20008, 99); 
        } 
        public static string LoadString563() 
        { 
            return Cache[563]??DecodeAndCache( 563, 20107, 13); 
        } 
        public static string LoadString564() 
        { 
            return Cache[564]??DecodeAndCache( 564, 20120, 11); 
        } 
        public static string LoadString565() 
        { 
            return Cache[565]??DecodeAndCache( 565, 20131, 25); 
        } 
        public static string LoadString566() 
        { 
            return Cache[566]??DecodeAndCache( 566, 20156, 33); 
        } 
        public static string LoadString567() 
        { 
            return Cache[567]??DecodeAndCache( 567, 20189, 12); 
        } 
        public static string LoadString568() 
        { 
            return Cache[568]??DecodeAndCache( 568, 20201, 13); 
        } 
        public static string LoadString569() 
        { 
            // A third argument of 114 moves the chain from 20214 to 20328. LoadString577 also
            // passes 114, from 21077, which shows that equal third arguments can occur far apart.
            return Cache[569]??DecodeAndCache( 569, 20214, 114); 
        } 
        public static string LoadString570() 
        { 
            return Cache[570]??DecodeAndCache( 570, 20328, 56); 
        } 
        public static string LoadString571() 
        { 
            return Cache[571]??DecodeAndCache( 571, 20384, 36); 
        } 
        public static string LoadString572() 
        { 
            return Cache[572]??DecodeAndCache( 572, 20420, 76); 
        } 
        public static string LoadString573() 
        { 
            return Cache[573]??DecodeAndCache( 573, 20496, 72); 
        } 
        public static string LoadString574() 
        { 
            // At 398, this is the largest third argument in this part. It moves the chain from
            // 20568 to 20966, which LoadString575 then uses as its second argument.
            return Cache[574]??DecodeAndCache( 574, 20568, 398); 
        } 
        public static string LoadString575() 
        { 
            // Right after the largest step, a third argument of only 3 moves the chain from 20966
            // to 20969.
            return Cache[575]??DecodeAndCache( 575, 20966, 3); 
        } 
        public static string LoadString576() 
        { 
            return Cache[576]??DecodeAndCache( 576, 20969, 108); 
        } 
        public static string LoadString577() 
        { 
            return Cache[577]??DecodeAndCache( 577, 21077, 114); 
        } 
        public static string LoadString578() 
        { 
            return Cache[578]??DecodeAndCache( 578, 21191, 122); 
        } 
        public static string LoadString579() 
        { 
            return Cache[579]??DecodeAndCache( 579, 21313, 20); 
        } 
        public static string LoadString580() 
        { 
            return Cache[580]??DecodeAndCache( 580, 21333, 30); 
        } 
        public static string LoadString581() 
        { 
            // A third argument of 110 moves the chain from 21363 to 21473, the second argument of
            // LoadString582.
            return Cache[581]??DecodeAndCache( 581, 21363, 110); 
        } 
        public static string LoadString582() 
        { 
            return Cache[582]??DecodeAndCache( 582, 21473, 19); 
        } 
        public static string LoadString583() 
        { 
            return Cache[583]??DecodeAndCache( 583, 21492, 13); 
        } 
        public static string LoadString584() 
        { 
            return Cache[584]??DecodeAndCache( 584, 21505, 25); 
        } 
        public static string LoadString585() 
        { 
            return Cache[585]??DecodeAndCache( 585, 21530, 20); 
        } 
        public static string LoadString586() 
        { 
            return Cache[586]??DecodeAndCache( 586, 21550, 16); 
        } 
        public static string LoadString587() 
        { 
            return Cache[587]??DecodeAndCache( 587, 21566, 17); 
        } 
        public static string LoadString588() 
        { 
            return Cache[588]??DecodeAndCache( 588, 21583, 29); 
        } 
        public static string LoadString589() 
        { 
            return Cache[589]??DecodeAndCache( 589, 21612, 19); 
        } 
        public static string LoadString590() 
        { 
            return Cache[590]??DecodeAndCache( 590, 21631, 21); 
        } 
        public static string LoadString591() 
        { 
            return Cache[591]??DecodeAndCache( 591, 21652, 32); 
        } 
        public static string LoadString592() 
        { 
            return Cache[592]??DecodeAndCache( 592, 21684, 26); 
        } 
        public static string LoadString593() 
        { 
            return Cache[593]??DecodeAndCache( 593, 21710, 20); 
        } 
        public static string LoadString594() 
        { 
            return Cache[594]??DecodeAndCache( 594, 21730, 12); 
        } 
        public static string LoadString595() 
        { 
            return Cache[595]??DecodeAndCache( 595, 21742, 17); 
        } 
        public static string LoadString596() 
        { 
            return Cache[596]??DecodeAndCache( 596, 21759, 20); 
        } 
        public static string LoadString597() 
        { 
            return Cache[597]??DecodeAndCache( 597, 21779, 25); 
        } 
        public static string LoadString598() 
        { 
            // LoadString598 and LoadString599 both pass 31, so the chain goes 21804 → 21835 →
            // 21866 in two equal steps.
            return Cache[598]??DecodeAndCache( 598, 21804, 31); 
        } 
        public static string LoadString599() 
        { 
            return Cache[599]??DecodeAndCache( 599, 21835, 31); 
        } 
        public static string LoadString600() 
        { 
            return Cache[600]??DecodeAndCache( 600, 21866, 27); 
        } 
        public static string LoadString601() 
        { 
            return Cache[601]??DecodeAndCache( 601, 21893, 19); 
        } 
        public static string LoadString602() 
        { 
            return Cache[602]??DecodeAndCache( 602, 21912, 22); 
        } 
        public static string LoadString603() 
        { 
            return Cache[603]??DecodeAndCache( 603, 21934, 23); 
        } 
        public static string LoadString604() 
        { 
            return Cache[604]??DecodeAndCache( 604, 21957, 22); 
        } 
        public static string LoadString605() 
        { 
            return Cache[605]??DecodeAndCache( 605, 21979, 30); 
        } 
        public static string LoadString606() 
        { 
            return Cache[606]??DecodeAndCache( 606, 22009, 41); 
        } 
        public static string LoadString607() 
        { 
            return Cache[607]??DecodeAndCache( 607, 22050, 26); 
        } 
        public static string LoadString608() 
        { 
            return Cache[608]??DecodeAndCache( 608, 22076, 9); 
        } 
        public static string LoadString609() 
        { 
            return Cache[609]??DecodeAndCache( 609, 22085, 107); 
        } 
        public static string LoadString610() 
        { 
            return Cache[610]??DecodeAndCache( 610, 22192, 31); 
        } 
        public static string LoadString611() 
        { 
            return Cache[611]??DecodeAndCache( 611, 22223, 33); 
        } 
        public static string LoadString612() 
        { 
            // LoadString612 and LoadString613 both pass 88, moving the chain 22256 → 22344 →
            // 22432.
            return Cache[612]??DecodeAndCache( 612, 22256, 88); 
        } 
        public static string LoadString613() 
        { 
            return Cache[613]??DecodeAndCache( 613, 22344, 88); 
        } 
        public static string LoadString614() 
        { 
            return Cache[614]??DecodeAndCache( 614, 22432, 17); 
        } 
        public static string LoadString615() 
        { 
            return Cache[615]??DecodeAndCache( 615, 22449, 103); 
        } 
        public static string LoadString616() 
        { 
            return Cache[616]??DecodeAndCache( 616, 22552, 84); 
        } 
        public static string LoadString617() 
        { 
            return Cache[617]??DecodeAndCache( 617, 22636, 82); 
        } 
        public static string LoadString618() 
        { 
            return Cache[618]??DecodeAndCache( 618, 22718, 34); 
        } 
        public static string LoadString619() 
        { 
            return Cache[619]??DecodeAndCache( 619, 22752, 17); 
        } 
        public static string LoadString620() 
        { 
            // A third argument of 1 moves the chain from 22769 to 22770. LoadString621 follows
            // with a step of 125, to 22895.
            return Cache[620]??DecodeAndCache( 620, 22769, 1); 
        } 
        public static string LoadString621() 
        { 
            return Cache[621]??DecodeAndCache( 621, 22770, 125); 
        } 
        public static string LoadString622() 
        { 
            return Cache[622]??DecodeAndCache( 622, 22895, 55); 
        } 
        public static string LoadString623() 
        { 
            return Cache[623]??DecodeAndCache( 623, 22950, 11); 
        } 
        public static string LoadString624() 
        { 
            return Cache[624]??DecodeAndCache( 624, 22961, 12); 
        } 
        public static string LoadString625() 
        { 
            return Cache[625]??DecodeAndCache( 625, 22973, 39); 
        } 
        public static string LoadString626() 
        { 
            return Cache[626]??DecodeAndCache( 626, 23012, 35); 
        } 
        public static string LoadString627() 
        { 
            return Cache[627]??DecodeAndCache( 627, 23047, 18); 
        } 
        public static string LoadString628() 
        { 
            // LoadString628 and LoadString629 both pass 153, moving the chain 23065 → 23218 →
            // 23371. Their Cache indices still differ, so the two results are held in separate
            // slots.
            return Cache[628]??DecodeAndCache( 628, 23065, 153); 
        } 
        public static string LoadString629() 
        { 
            return Cache[629]??DecodeAndCache( 629, 23218, 153); 
        } 
        public static string LoadString630() 
        { 
            return Cache[630]??DecodeAndCache( 630, 23371, 6); 
        } 
        public static string LoadString631() 
        { 
            return Cache[631]??DecodeAndCache( 631, 23377, 2); 
        } 
        public static string LoadString632() 
        { 
            return Cache[632]??DecodeAndCache( 632, 23379, 5); 
        } 
        public static string LoadString633() 
        { 
            return Cache[633]??DecodeAndCache( 633, 23384, 8); 
        } 
        public static string LoadString634() 
        { 
            return Cache[634]??DecodeAndCache( 634, 23392, 23); 
        } 
        public static string LoadString635() 
        { 
            return Cache[635]??DecodeAndCache( 635, 23415, 4); 
        } 
        public static string LoadString636() 
        { 
            return Cache[636]??DecodeAndCache( 636, 23419, 6); 
        } 
        public static string LoadString637() 
        { 
            return Cache[637]??DecodeAndCache( 637, 23425, 7); 
        } 
        public static string LoadString638() 
        { 
            return Cache[638]??DecodeAndCache( 638, 23432, 7); 
        } 
        public static string LoadString639() 
        { 
            return Cache[639]??DecodeAndCache( 639, 23439, 10); 
        } 
        public static string LoadString640() 
        { 
            // LoadString640 and LoadString641 both pass 12, moving the chain 23449 → 23461 →
            // 23473.
            return Cache[640]??DecodeAndCache( 640, 23449, 12); 
        } 
        public static string LoadString641() 
        { 
            return Cache[641]??DecodeAndCache( 641, 23461, 12); 
        } 
        public static string LoadString642() 
        { 
            return Cache[642]??DecodeAndCache( 642, 23473, 7); 
        } 
        public static string LoadString643() 
        { 
            return Cache[643]??DecodeAndCache( 643, 23480, 7); 
        } 
        public static string LoadString644() 
        { 
            return Cache[644]??DecodeAndCache( 644, 23487, 10); 
        } 
        public static string LoadString645() 
        { 
            return Cache[645]??DecodeAndCache( 645, 23497, 10); 
        } 
        public static string LoadString646() 
        { 
            // LoadString646 to LoadString649 each pass 6, so their second arguments are 23507,
            // 23513, 23519 and 23525. The run ends at 23531.
            return Cache[646]??DecodeAndCache( 646, 23507, 6); 
        } 
        public static string LoadString647() 
        { 
            return Cache[647]??DecodeAndCache( 647, 23513, 6); 
        } 
        public static string LoadString648() 
        { 
            return Cache[648]??DecodeAndCache( 648, 23519, 6); 
        } 
        public static string LoadString649() 
        { 
            return Cache[649]??DecodeAndCache( 649, 23525, 6); 
        } 
        public static string LoadString650() 
        { 
            return Cache[650]??DecodeAndCache( 650, 23531, 5); 
        } 
        public static string LoadString651() 
        { 
            return Cache[651]??DecodeAndCache( 651, 23536, 5); 
        } 
        public static string LoadString652() 
        { 
            return Cache[652]??DecodeAndCache( 652, 23541, 8); 
        } 
        public static string LoadString653() 
        { 
            return Cache[653]??DecodeAndCache( 653, 23549, 14); 
        } 
        public static string LoadString654() 
        { 
            return Cache[654]??DecodeAndCache( 654, 23563, 14); 
        } 
        public static string LoadString655() 
        { 
            return Cache[655]??DecodeAndCache( 655, 23577, 16); 
        } 
        public static string LoadString656() 
        { 
            // LoadString656 to LoadString658 each pass 9, moving the chain 23593 → 23602 → 23611 →
            // 23620.
            return Cache[656]??DecodeAndCache( 656, 23593, 9); 
        } 
        public static string LoadString657() 
        { 
            return Cache[657]??DecodeAndCache( 657, 23602, 9); 
        } 
        public static string LoadString658() 
        { 
            return Cache[658]??DecodeAndCache( 658, 23611, 9); 
        } 
        public static string LoadString659() 
        { 
            return Cache[659]??DecodeAndCache( 659, 23620, 13); 
        } 
        public static string LoadString660() 
        { 
            return Cache[660]??DecodeAndCache( 660, 23633, 8); 
        } 
        public static string LoadString661() 
        { 
            return Cache[661]??DecodeAndCache( 661, 23641, 14); 
        } 
        public static string LoadString662() 
        { 
            return Cache[662]??DecodeAndCache( 662, 23655, 6); 
        } 
        public static string LoadString663() 
        { 
            return Cache[663]??DecodeAndCache( 663, 23661, 17); 
        } 
        public static string LoadString664() 
        { 
            // A third argument of 1 moves the chain from 23678 to 23679, the second argument of
            // LoadString665.
            return Cache[664]??DecodeAndCache( 664, 23678, 1); 
        } 
        public static string LoadString665() 
        { 
            return Cache[665]??DecodeAndCache( 665, 23679, 19); 
        } 
        public static string LoadString666() 
        { 
            return Cache[666]??DecodeAndCache( 666, 23698, 5); 
        } 
        public static string LoadString667() 
        { 
            return Cache[667]??DecodeAndCache( 667, 23703, 35); 
        } 
        public static string LoadString668() 
        { 
            return Cache[668]??DecodeAndCache( 668, 23738, 47); 
        } 
        public static string LoadString669() 
        { 
            return Cache[669]??DecodeAndCache( 669, 23785, 31); 
        } 
        public static string LoadString670() 
        { 
            return Cache[670]??DecodeAndCache( 670, 23816, 38); 
        } 
        public static string LoadString671() 
        { 
            return Cache[671]??DecodeAndCache( 671, 23854, 53); 
        } 
        public static string LoadString672() 
        { 
            return Cache[672]??DecodeAndCache( 672, 23907, 33); 
        } 
        public static string LoadString673() 
        { 
            return Cache[673]??DecodeAndCache( 673, 23940, 16); 
        } 
        public static string LoadString674() 
        { 
            return Cache[674]??DecodeAndCache( 674, 23956, 3); 
        } 
        public static string LoadString675() 
        { 
            return Cache[675]??DecodeAndCache( 675, 23959, 24); 
        } 
        public static string LoadString676() 
        { 
            // A third argument of 2 moves the chain from 23983 to 23985. The next few accessors
            // keep small steps of 5, 3, 3 and 7.
            return Cache[676]??DecodeAndCache( 676, 23983, 2); 
        } 
        public static string LoadString677() 
        { 
            return Cache[677]??DecodeAndCache( 677, 23985, 5); 
        } 
        public static string LoadString678() 
        { 
            return Cache[678]??DecodeAndCache( 678, 23990, 3); 
        } 
        public static string LoadString679() 
        { 
            return Cache[679]??DecodeAndCache( 679, 23993, 3); 
        } 
        public static string LoadString680() 
        { 
            return Cache[680]??DecodeAndCache( 680, 23996, 7); 
        } 
        public static string LoadString681() 
        { 
            return Cache[681]??DecodeAndCache( 681, 24003, 45); 
        } 
        public static string LoadString682() 
        { 
            return Cache[682]??DecodeAndCache( 682, 24048, 19); 
        } 
        public static string LoadString683() 
        { 
            return Cache[683]??DecodeAndCache( 683, 24067, 12); 
        } 
        public static string LoadString684() 
        { 
            return Cache[684]??DecodeAndCache( 684, 24079, 34); 
        } 
        public static string LoadString685() 
        { 
            return Cache[685]??DecodeAndCache( 685, 24113, 35); 
        } 
        public static string LoadString686() 
        { 
            return Cache[686]??DecodeAndCache( 686, 24148, 38); 
        } 
        public static string LoadString687() 
        { 
            return Cache[687]??DecodeAndCache( 687, 24186, 14); 
        } 
        public static string LoadString688() 
        { 
            return Cache[688]??DecodeAndCache( 688, 24200, 33); 
        } 
        public static string LoadString689() 
        { 
            // A third argument of 65 moves the chain from 24233 to 24298. LoadString690 continues
            // with 61, to 24359.
            return Cache[689]??DecodeAndCache( 689, 24233, 65); 
        } 
        public static string LoadString690() 
        { 
            return Cache[690]??DecodeAndCache( 690, 24298, 61); 
        } 
        public static string LoadString691() 
        { 
            return Cache[691]??DecodeAndCache( 691, 24359, 4); 
        } 
        public static string LoadString692() 
        { 
            return Cache[692]??DecodeAndCache( 692, 24363, 32); 
        } 
        public static string LoadString693() 
        { 
            return Cache[693]??DecodeAndCache( 693, 24395, 5); 
        } 
        public static string LoadString694() 
        { 
            // LoadString694 and LoadString695 both pass 22, moving the chain 24400 → 24422 →
            // 24444.
            return Cache[694]??DecodeAndCache( 694, 24400, 22); 
        } 
        public static string LoadString695() 
        { 
            return Cache[695]??DecodeAndCache( 695, 24422, 22); 
        } 
        public static string LoadString696() 
        { 
            return Cache[696]??DecodeAndCache( 696, 24444, 19); 
        } 
        public static string LoadString697() 
        { 
            return Cache[697]??DecodeAndCache( 697, 24463, 33); 
        } 
        public static string LoadString698() 
        { 
            return Cache[698]??DecodeAndCache( 698, 24496, 20); 
        } 
        public static string LoadString699() 
        { 
            return Cache[699]??DecodeAndCache( 699, 24516, 25); 
        } 
        public static string LoadString700() 
        { 
            return Cache[700]??DecodeAndCache( 700, 24541, 60); 
        } 
        public static string LoadString701() 
        { 
            return Cache[701]??DecodeAndCache( 701, 24601, 10); 
        } 
        public static string LoadString702() 
        { 
            return Cache[702]??DecodeAndCache( 702, 24611, 25); 
        } 
        public static string LoadString703() 
        { 
            return Cache[703]??DecodeAndCache( 703, 24636, 19); 
        } 
        public static string LoadString704() 
        { 
            return Cache[704]??DecodeAndCache( 704, 24655, 14); 
        } 
        public static string LoadString705() 
        { 
            return Cache[705]??DecodeAndCache( 705, 24669, 20); 
        } 
        public static string LoadString706() 
        { 
            // A third argument of 1 moves the chain from 24689 to 24690. LoadString707 then steps
            // by 57, to 24747.
            return Cache[706]??DecodeAndCache( 706, 24689, 1); 
        } 
        public static string LoadString707() 
        { 
            return Cache[707]??DecodeAndCache( 707, 24690, 57); 
        } 
        public static string LoadString708() 
        { 
            return Cache[708]??DecodeAndCache( 708, 24747, 30); 
        } 
        public static string LoadString709() 
        { 
            return Cache[709]??DecodeAndCache( 709, 24777, 33); 
        } 
        public static string LoadString710() 
        { 
            return Cache[710]??DecodeAndCache( 710, 24810, 13); 
        } 
        public static string LoadString711() 
        { 
            return Cache[711]??DecodeAndCache( 711, 24823, 4); 
        } 
        public static string LoadString712() 
        { 
            // A third argument of 99 moves the chain from 24827 to 24926, the second argument of
            // LoadString713.
            return Cache[712]??DecodeAndCache( 712, 24827, 99); 
        } 
        public static string LoadString713() 
        { 
            return Cache[713]??DecodeAndCache( 713, 24926, 28); 
        } 
        public static string LoadString714() 
        { 
            return Cache[714]??DecodeAndCache( 714, 24954, 4); 
        } 
        public static string LoadString715() 
        { 
            return Cache[715]??DecodeAndCache( 715, 24958, 12); 
        } 
        public static string LoadString716() 
        { 
            return Cache[716]??DecodeAndCache( 716, 24970, 12); 
        } 
        public static string LoadString717() 
        { 
            return Cache[717]??DecodeAndCache( 717, 24982, 17); 
        } 
        public static string LoadString718() 
        { 
            return Cache[718]??DecodeAndCache( 718, 24999, 2); 
        } 
        public static string LoadString719() 
        { 
            return Cache[719]??DecodeAndCache( 719, 25001, 57); 
        } 
        public static string LoadString720() 
        { 
            return Cache[720]??DecodeAndCache( 720, 25058, 8); 
        } 
        public static string LoadString721() 
        { 
            return Cache[721]??DecodeAndCache( 721, 25066, 39); 
        } 
        public static string LoadString722() 
        { 
            return Cache[722]??DecodeAndCache( 722, 25105, 35); 
        } 
        public static string LoadString723() 
        { 
            return Cache[723]??DecodeAndCache( 723, 25140, 8); 
        } 
        public static string LoadString724() 
        { 
            return Cache[724]??DecodeAndCache( 724, 25148, 16); 
        } 
        public static string LoadString725() 
        { 
            // LoadString725 and LoadString726 both pass 2 (25164 → 25166 → 25168). LoadString727
            // and LoadString728 then both pass 34 (25168 → 25202 → 25236).
            return Cache[725]??DecodeAndCache( 725, 25164, 2); 
        } 
        public static string LoadString726() 
        { 
            return Cache[726]??DecodeAndCache( 726, 25166, 2); 
        } 
        public static string LoadString727() 
        { 
            return Cache[727]??DecodeAndCache( 727, 25168, 34); 
        } 
        public static string LoadString728() 
        { 
            return Cache[728]??DecodeAndCache( 728, 25202, 34); 
        } 
        public static string LoadString729() 
        { 
            return Cache[729]??DecodeAndCache( 729, 25236, 39); 
        } 
        public static string LoadString730() 
        { 
            return Cache[730]??DecodeAndCache( 730, 25275, 29); 
        } 
        public static string LoadString731() 
        { 
            return Cache[731]??DecodeAndCache( 731, 25304, 40); 
        } 
        public static string LoadString732() 
        { 
            return Cache[732]??DecodeAndCache( 732, 25344, 25); 
        } 
        public static string LoadString733() 
        { 
            // LoadString733 and LoadString734 both pass 69, moving the chain 25369 → 25438 →
            // 25507.
            return Cache[733]??DecodeAndCache( 733, 25369, 69); 
        } 
        public static string LoadString734() 
        { 
            return Cache[734]??DecodeAndCache( 734, 25438, 69); 
        } 
        public static string LoadString735() 
        { 
            return Cache[735]??DecodeAndCache( 735, 25507, 39); 
        } 
        public static string LoadString736() 
        { 
            return Cache[736]??DecodeAndCache( 736, 25546, 36); 
        } 
        public static string LoadString737() 
        { 
            return Cache[737]??DecodeAndCache( 737, 25582, 47); 
        } 
        public static string LoadString738() 
        { 
            return Cache[738]??DecodeAndCache( 738, 25629, 55); 
        } 
        public static string LoadString739() 
        { 
            return Cache[739]??DecodeAndCache( 739, 25684, 44); 
        } 
        public static string LoadString740() 
        { 
            return Cache[740]??DecodeAndCache( 740, 25728, 25); 
        } 
        public static string LoadString741() 
        { 
            // LoadString741 and LoadString743 both pass 4, at 25753 and 25793. The 40 between them
            // is LoadString741's own 4 plus LoadString742's 36.
            return Cache[741]??DecodeAndCache( 741, 25753, 4); 
        } 
        public static string LoadString742() 
        { 
            return Cache[742]??DecodeAndCache( 742, 25757, 36); 
        } 
        public static string LoadString743() 
        { 
            return Cache[743]??DecodeAndCache( 743, 25793, 4); 
        } 
        public static string LoadString744() 
        { 
            return Cache[744]??DecodeAndCache( 744, 25797, 37); 
        } 
        public static string LoadString745() 
        { 
            return Cache[745]??DecodeAndCache( 745, 25834, 3); 
        } 
        public static string LoadString746() 
        { 
            return Cache[746]??DecodeAndCache( 746, 25837, 8); 
        } 
        public static string LoadString747() 
        { 
            return Cache[747]??DecodeAndCache( 747, 25845, 19); 
        } 
        public static string LoadString748() 
        { 
            return Cache[748]??DecodeAndCache( 748, 25864, 18); 
        } 
        public static string LoadString749() 
        { 
            return Cache[749]??DecodeAndCache( 749, 25882, 6); 
        } 
        public static string LoadString750() 
        { 
            return Cache[750]??DecodeAndCache( 750, 25888, 14); 
        } 
        public static string LoadString751() 
        { 
            return Cache[751]??DecodeAndCache( 751, 25902, 8); 
        } 
        public static string LoadString752() 
        { 
            return Cache[752]??DecodeAndCache( 752, 25910, 30); 
        } 
        public static string LoadString753() 
        { 
            return Cache[753]??DecodeAndCache( 753, 25940, 49); 
        } 
        public static string LoadString754() 
        { 
            // A third argument of 60 moves the chain from 25989 to 26049, the second argument of
            // LoadString755.
            return Cache[754]??DecodeAndCache( 754, 25989, 60); 
        } 
        public static string LoadString755() 
        { 
            // LoadString755 and LoadString756 each pass 1, moving the chain 26049 → 26050 → 26051.
            return Cache[755]??DecodeAndCache( 755, 26049, 1); 
        } 
        public static string LoadString756() 
        { 
            return Cache[756]??DecodeAndCache( 756, 26050, 1); 
        } 
        public static string LoadString757() 
        { 
            return Cache[757]??DecodeAndCache( 757, 26051, 18); 
        } 
        public static string LoadString758() 
        { 
            return Cache[758]??DecodeAndCache( 758, 26069, 22); 
        } 
        public static string LoadString759() 
        { 
            return Cache[759]??DecodeAndCache( 759, 26091, 18); 
        } 
        public static string LoadString760() 
        { 
            return Cache[760]??DecodeAndCache( 760, 26109, 19); 
        } 
        public static string LoadString761() 
        { 
            return Cache[761]??DecodeAndCache( 761, 26128, 57); 
        } 
        public static string LoadString762() 
        { 
            // LoadString762 and LoadString764 pass 95 and 96, with 78 between them. The three
            // steps move the chain 26185 → 26280 → 26358 → 26454.
            return Cache[762]??DecodeAndCache( 762, 26185, 95); 
        } 
        public static string LoadString763() 
        { 
            return Cache[763]??DecodeAndCache( 763, 26280, 78); 
        } 
        public static string LoadString764() 
        { 
            return Cache[764]??DecodeAndCache( 764, 26358, 96); 
        } 
        public static string LoadString765() 
        { 
            return Cache[765]??DecodeAndCache( 765, 26454, 4); 
        } 
        public static string LoadString766() 
        { 
            return Cache[766]??DecodeAndCache( 766, 26458, 25); 
        } 
        public static string LoadString767() 
        { 
            return Cache[767]??DecodeAndCache( 767, 26483, 6); 
        } 
        public static string LoadString768() 
        { 
            return Cache[768]??DecodeAndCache( 768, 26489, 5); 
        } 
        public static string LoadString769() 
        { 
            // A third argument of 17 moves the chain from 26494 to 26511, the second argument of
            // LoadString770.
            return Cache[769]??DecodeAndCache( 769, 26494, 17); 
        } 
        /// <summary>
        /// Highest accessor in this part and the end of the chain: 26511 + 2 = 26513. For the chain
        /// to continue, an accessor numbered 771 would take 26513 as its second argument.
        /// </summary>
        public static string LoadString770() 
        { 
            // As in every accessor here, Cache[770] is checked before the fallback, so
            // DecodeAndCache runs with 770, 26511 and 2 only while that slot is null.
            return Cache[770]??DecodeAndCache( 770, 26511, 2); 
        } 
    } 
} 
