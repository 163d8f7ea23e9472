/*
 * Serves a fixed set of strings by slot number from one shared UTF-8 byte buffer, decoding each
 * one only when it is first asked for. Every public accessor pairs a slot in the awm cache with a
 * fixed offset and byte length in awl. When the slot is null, the accessor calls awn, which
 * decodes that slice, stores the string in the slot and returns it. Both static arrays are shared
 * by all accessors and must be assigned before the first call: awl needs at least 13221 bytes and
 * awm at least 376 slots. The slices lie end to end, so each offset is the previous offset plus
 * its length.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace ka
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal partial class qu
	{
		/// <summary>
		/// Source bytes for every accessor, read only through awn at fixed offsets, so its content
		/// alone decides every returned string. If it is null, the first uncached call throws
		/// ArgumentNullException from Encoding.GetString. If it is shorter than an accessor's
		/// offset plus length, that call throws ArgumentOutOfRangeException, and nothing is cached
		/// for that slot.
		/// </summary>
		internal static byte[] awl;
		/// <summary>
		/// Cache indexed by slot number, one entry per accessor, 0 through 375. A null entry means
		/// the slice has not been decoded yet. Once an entry is filled, the accessor returns it
		/// without reading awl again, and nothing here clears entries, so a later change to awl
		/// does not alter strings already cached.
		/// </summary>
		internal static string[] awm;
		/// <summary>
		/// Decodes mm bytes of awl starting at index me, stores the result in slot li of awm and
		/// returns it; for A that is slot 0, bytes 0 through 14. The byte count need not equal the
		/// character count, because a character that takes three UTF-8 bytes yields one char. A
		/// slice that cuts a multi-byte sequence yields U+FFFD from the default UTF8 encoding's
		/// replacement fallback instead of an exception.
		/// </summary>
		private static string awn(int li, int me, int mm) {
			// Decoding comes before the store, so if GetString throws, the slot stays null and the
			// next call to the same accessor tries the decode again.
			string ms=Encoding.UTF8.GetString(awl, me, mm);
			// Storing the result is what lets later calls skip decoding. Two threads that both
			// find the slot null may each decode and write. The last write stays in the slot, and
			// the callers may receive distinct string instances with equal content.
			awm[li]=ms;
			return ms;
		}
		/// <summary>
		/// Every accessor has this shape: the null-coalescing operator returns the cached slot when
		/// it is set and otherwise calls awn with the same slot number. The index read from awm and
		/// the index passed to awn must match. If they differ, the read slot never fills, so the
		/// decode repeats on every call and overwrites another accessor's slot.
		/// </summary>
		public static string A() {
			// If awm itself is null, this indexing throws NullReferenceException before awn runs.
			// If awm has fewer slots than the index, it throws IndexOutOfRangeException.
			return awm[0] ?? awn(0, 0, 15);
		}
		public static string a() {
			// Offset 15 follows from A's slice, 0 plus length 15; the same addition links every
			// neighbouring pair. Changing one length means shifting every later offset by the
			// difference, or slices will overlap or skip bytes.
			return awm[1] ?? awn(1, 15, 8);
		}
		public static string B() {
			return awm[2] ?? awn(2, 23, 8);
		}
		public static string b() {
			// Slot 3 spans bytes 31 through 57, and the next accessor, C, starts at 58, which is
			// 31 plus 27.
			return awm[3] ?? awn(3, 31, 27);
		}
		public static string C() {
			return awm[4] ?? awn(4, 58, 8);
		}
		public static string c() {
			return awm[5] ?? awn(5, 66, 23);
		}
		public static string D() {
			// An 80-byte slice from 89 through 168, so d begins at 169. Its decoded length in
			// chars may be smaller than 80 if the bytes hold multi-byte characters.
			return awm[6] ?? awn(6, 89, 80);
		}
		public static string d() {
			return awm[7] ?? awn(7, 169, 13);
		}
		public static string E() {
			return awm[8] ?? awn(8, 182, 11);
		}
		public static string e() {
			return awm[9] ?? awn(9, 193, 68);
		}
		public static string F() {
			// Four bytes at 261, ending at 264; f begins at 265.
			return awm[10] ?? awn(10, 261, 4);
		}
		public static string f() {
			return awm[11] ?? awn(11, 265, 12);
		}
		public static string G() {
			return awm[12] ?? awn(12, 277, 12);
		}
		public static string g() {
			return awm[13] ?? awn(13, 289, 4);
		}
		public static string H() {
			return awm[14] ?? awn(14, 293, 18);
		}
		public static string h() {
			return awm[15] ?? awn(15, 311, 18);
		}
		public static string I() {
			return awm[16] ?? awn(16, 329, 7);
		}
		public static string i() {
			// A one-byte slice decodes to one char when the byte is below 0x80. A byte that begins
			// or continues a multi-byte sequence decodes to U+FFFD here.
			return awm[17] ?? awn(17, 336, 1);
		}
		public static string J() {
			return awm[18] ?? awn(18, 337, 1);
		}
		public static string j() {
			return awm[19] ?? awn(19, 338, 26);
		}
		public static string K() {
			return awm[20] ?? awn(20, 364, 23);
		}
		public static string k() {
			// Length zero: GetString returns an empty string, which is non-null and so is cached
			// like any other result. The slice consumes no bytes, so L starts at the same offset,
			// 387.
			return awm[21] ?? awn(21, 387, 0);
		}
		public static string L() {
			// Shares offset 387 with k because k took zero bytes; eight bytes from 387 lead to l
			// at 395.
			return awm[22] ?? awn(22, 387, 8);
		}
		public static string l() {
			return awm[23] ?? awn(23, 395, 2);
		}
		public static string M() {
			return awm[24] ?? awn(24, 397, 14);
		}
		public static string m() {
			return awm[25] ?? awn(25, 411, 10);
		}
		public static string N() {
			return awm[26] ?? awn(26, 421, 18);
		}
		public static string n() {
			return awm[27] ?? awn(27, 439, 12);
		}
		public static string O() {
			return awm[28] ?? awn(28, 451, 11);
		}
		public static string o() {
			return awm[29] ?? awn(29, 462, 4);
		}
		public static string P() {
			return awm[30] ?? awn(30, 466, 11);
		}
		public static string p() {
			return awm[31] ?? awn(31, 477, 9);
		}
		public static string Q() {
			return awm[32] ?? awn(32, 486, 3);
		}
		public static string q() {
			return awm[33] ?? awn(33, 489, 7);
		}
		public static string R() {
			return awm[34] ?? awn(34, 496, 8);
		}
		public static string r() {
			return awm[35] ?? awn(35, 504, 6);
		}
		public static string S() {
			return awm[36] ?? awn(36, 510, 11);
		}
		public static string s() {
			return awm[37] ?? awn(37, 521, 4);
		}
		public static string T() {
			return awm[38] ?? awn(38, 525, 11);
		}
		public static string t() {
			return awm[39] ?? awn(39, 536, 8);
		}
		public static string U() {
			return awm[40] ?? awn(40, 544, 20);
		}
		public static string u() {
			return awm[41] ?? awn(41, 564, 3);
		}
		public static string V() {
			return awm[42] ?? awn(42, 567, 27);
		}
		public static string v() {
			return awm[43] ?? awn(43, 594, 6);
		}
		public static string W() {
			return awm[44] ?? awn(44, 600, 1);
		}
		public static string w() {
			return awm[45] ?? awn(45, 601, 2);
		}
		public static string X() {
			return awm[46] ?? awn(46, 603, 9);
		}
		public static string x() {
			return awm[47] ?? awn(47, 612, 15);
		}
		public static string Y() {
			return awm[48] ?? awn(48, 627, 11);
		}
		public static string y() {
			return awm[49] ?? awn(49, 638, 3);
		}
		public static string Z() {
			return awm[50] ?? awn(50, 641, 5);
		}
		public static string z() {
			return awm[51] ?? awn(51, 646, 5);
		}
		public static string aA() {
			return awm[52] ?? awn(52, 651, 14);
		}
		public static string aa() {
			// A 41-byte slice from 665 through 705; aB then reads the single byte at 706.
			return awm[53] ?? awn(53, 665, 41);
		}
		public static string aB() {
			return awm[54] ?? awn(54, 706, 1);
		}
		public static string ab() {
			return awm[55] ?? awn(55, 707, 6);
		}
		public static string aC() {
			return awm[56] ?? awn(56, 713, 35);
		}
		public static string ac() {
			return awm[57] ?? awn(57, 748, 10);
		}
		public static string aD() {
			return awm[58] ?? awn(58, 758, 16);
		}
		public static string ad() {
			return awm[59] ?? awn(59, 774, 3);
		}
		public static string aE() {
			return awm[60] ?? awn(60, 777, 4);
		}
		public static string ae() {
			return awm[61] ?? awn(61, 781, 13);
		}
		public static string aF() {
			return awm[62] ?? awn(62, 794, 25);
		}
		public static string af() {
			return awm[63] ?? awn(63, 819, 11);
		}
		public static string aG() {
			return awm[64] ?? awn(64, 830, 36);
		}
		public static string ag() {
			return awm[65] ?? awn(65, 866, 27);
		}
		public static string aH() {
			// Two bytes at 893, so ah starts at 895.
			return awm[66] ?? awn(66, 893, 2);
		}
		public static string ah() {
			return awm[67] ?? awn(67, 895, 18);
		}
		public static string aI() {
			// Slots 68 through 75 are short neighbours at 913, 918, 923, 928, 933 and 938, then
			// 943 with six bytes and 949 with five. Each offset is the previous one plus its
			// length, ending before aM at 954.
			return awm[68] ?? awn(68, 913, 5);
		}
		public static string ai() {
			return awm[69] ?? awn(69, 918, 5);
		}
		public static string aJ() {
			return awm[70] ?? awn(70, 923, 5);
		}
		public static string aj() {
			return awm[71] ?? awn(71, 928, 5);
		}
		public static string aK() {
			return awm[72] ?? awn(72, 933, 5);
		}
		public static string ak() {
			return awm[73] ?? awn(73, 938, 5);
		}
		public static string aL() {
			return awm[74] ?? awn(74, 943, 6);
		}
		public static string al() {
			return awm[75] ?? awn(75, 949, 5);
		}
		public static string aM() {
			return awm[76] ?? awn(76, 954, 16);
		}
		public static string am() {
			return awm[77] ?? awn(77, 970, 1);
		}
		public static string aN() {
			return awm[78] ?? awn(78, 971, 15);
		}
		public static string an() {
			return awm[79] ?? awn(79, 986, 9);
		}
		public static string aO() {
			return awm[80] ?? awn(80, 995, 14);
		}
		public static string ao() {
			return awm[81] ?? awn(81, 1009, 15);
		}
		public static string aP() {
			return awm[82] ?? awn(82, 1024, 5);
		}
		public static string ap() {
			return awm[83] ?? awn(83, 1029, 20);
		}
		public static string aQ() {
			return awm[84] ?? awn(84, 1049, 15);
		}
		public static string aq() {
			return awm[85] ?? awn(85, 1064, 2);
		}
		public static string aR() {
			return awm[86] ?? awn(86, 1066, 26);
		}
		public static string ar() {
			return awm[87] ?? awn(87, 1092, 26);
		}
		public static string aS() {
			return awm[88] ?? awn(88, 1118, 4);
		}
		public static string @as() {
			// The @ prefix lets the C# keyword as serve as a method name. The accessor behaves
			// like the rest and reads the one byte at 1122 into slot 89.
			return awm[89] ?? awn(89, 1122, 1);
		}
		public static string aT() {
			return awm[90] ?? awn(90, 1123, 20);
		}
		public static string at() {
			return awm[91] ?? awn(91, 1143, 15);
		}
		public static string aU() {
			return awm[92] ?? awn(92, 1158, 4);
		}
		public static string au() {
			// Sixty bytes at 1162, ending at 1221; aV begins at 1222.
			return awm[93] ?? awn(93, 1162, 60);
		}
		public static string aV() {
			return awm[94] ?? awn(94, 1222, 17);
		}
		public static string av() {
			return awm[95] ?? awn(95, 1239, 17);
		}
		public static string aW() {
			return awm[96] ?? awn(96, 1256, 4);
		}
		public static string aw() {
			return awm[97] ?? awn(97, 1260, 3);
		}
		public static string aX() {
			return awm[98] ?? awn(98, 1263, 24);
		}
		public static string ax() {
			return awm[99] ?? awn(99, 1287, 4);
		}
		public static string aY() {
			return awm[100] ?? awn(100, 1291, 37);
		}
		public static string ay() {
			return awm[101] ?? awn(101, 1328, 23);
		}
		public static string aZ() {
			return awm[102] ?? awn(102, 1351, 4);
		}
		public static string az() {
			return awm[103] ?? awn(103, 1355, 20);
		}
		public static string BA() {
			return awm[104] ?? awn(104, 1375, 15);
		}
		public static string Ba() {
			return awm[105] ?? awn(105, 1390, 3);
		}
		public static string BB() {
			return awm[106] ?? awn(106, 1393, 12);
		}
		public static string Bb() {
			return awm[107] ?? awn(107, 1405, 15);
		}
		public static string BC() {
			return awm[108] ?? awn(108, 1420, 20);
		}
		public static string Bc() {
			return awm[109] ?? awn(109, 1440, 10);
		}
		public static string BD() {
			return awm[110] ?? awn(110, 1450, 14);
		}
		public static string Bd() {
			return awm[111] ?? awn(111, 1464, 13);
		}
		public static string BE() {
			return awm[112] ?? awn(112, 1477, 1);
		}
		public static string Be() {
			return awm[113] ?? awn(113, 1478, 15);
		}
		public static string BF() {
			return awm[114] ?? awn(114, 1493, 27);
		}
		public static string Bf() {
			return awm[115] ?? awn(115, 1520, 35);
		}
		public static string BG() {
			return awm[116] ?? awn(116, 1555, 16);
		}
		public static string Bg() {
			return awm[117] ?? awn(117, 1571, 22);
		}
		public static string BH() {
			return awm[118] ?? awn(118, 1593, 25);
		}
		public static string Bh() {
			return awm[119] ?? awn(119, 1618, 21);
		}
		public static string BI() {
			return awm[120] ?? awn(120, 1639, 21);
		}
		public static string Bi() {
			return awm[121] ?? awn(121, 1660, 23);
		}
		public static string BJ() {
			return awm[122] ?? awn(122, 1683, 12);
		}
		public static string Bj() {
			return awm[123] ?? awn(123, 1695, 4);
		}
		public static string BK() {
			return awm[124] ?? awn(124, 1699, 14);
		}
		public static string Bk() {
			return awm[125] ?? awn(125, 1713, 12);
		}
		public static string BL() {
			// Fifty-three bytes at 1725, so Bl starts at 1778.
			return awm[126] ?? awn(126, 1725, 53);
		}
		public static string Bl() {
			return awm[127] ?? awn(127, 1778, 17);
		}
		public static string BM() {
			return awm[128] ?? awn(128, 1795, 17);
		}
		public static string Bm() {
			return awm[129] ?? awn(129, 1812, 14);
		}
		public static string BN() {
			return awm[130] ?? awn(130, 1826, 7);
		}
		public static string Bn() {
			return awm[131] ?? awn(131, 1833, 16);
		}
		public static string BO() {
			return awm[132] ?? awn(132, 1849, 20);
		}
		public static string Bo() {
			return awm[133] ?? awn(133, 1869, 29);
		}
		public static string BP() {
			// A 78-byte slice at 1898, ending at 1975; Bp starts at 1976.
			return awm[134] ?? awn(134, 1898, 78);
		}
		public static string Bp() {
			return awm[135] ?? awn(135, 1976, 35);
		}
		public static string BQ() {
			return awm[136] ?? awn(136, 2011, 40);
		}
		public static string Bq() {
			return awm[137] ?? awn(137, 2051, 29);
		}
		public static string BR() {
			return awm[138] ?? awn(138, 2080, 34);
		}
		public static string Br() {
			return awm[139] ?? awn(139, 2114, 15);
		}
		public static string BS() {
			return awm[140] ?? awn(140, 2129, 17);
		}
		public static string Bs() {
			return awm[141] ?? awn(141, 2146, 10);
		}
		public static string BT() {
			return awm[142] ?? awn(142, 2156, 36);
		}
		public static string Bt() {
			return awm[143] ?? awn(143, 2192, 18);
		}
		public static string BU() {
			return awm[144] ?? awn(144, 2210, 15);
		}
		public static string Bu() {
			return awm[145] ?? awn(145, 2225, 23);
		}
		public static string BV() {
			return awm[146] ?? awn(146, 2248, 19);
		}
		public static string Bv() {
			return awm[147] ?? awn(147, 2267, 12);
		}
		public static string BW() {
			return awm[148] ?? awn(148, 2279, 3);
		}
		public static string Bw() {
			return awm[149] ?? awn(149, 2282, 4);
		}
		public static string BX() {
			// Forty-five bytes from 2286; Bx starts at 2331.
			return awm[150] ?? awn(150, 2286, 45);
		}
		public static string Bx() {
			return awm[151] ?? awn(151, 2331, 30);
		}
		public static string BY() {
			return awm[152] ?? awn(152, 2361, 12);
		}
		public static string By() {
			return awm[153] ?? awn(153, 2373, 9);
		}
		public static string BZ() {
			return awm[154] ?? awn(154, 2382, 22);
		}
		public static string Bz() {
			return awm[155] ?? awn(155, 2404, 2);
		}
		public static string bA() {
			return awm[156] ?? awn(156, 2406, 1);
		}
		public static string ba() {
			return awm[157] ?? awn(157, 2407, 24);
		}
		public static string bB() {
			return awm[158] ?? awn(158, 2431, 8);
		}
		public static string bb() {
			return awm[159] ?? awn(159, 2439, 18);
		}
		public static string bC() {
			return awm[160] ?? awn(160, 2457, 16);
		}
		public static string bc() {
			return awm[161] ?? awn(161, 2473, 21);
		}
		public static string bD() {
			return awm[162] ?? awn(162, 2494, 14);
		}
		public static string bd() {
			return awm[163] ?? awn(163, 2508, 18);
		}
		public static string bE() {
			return awm[164] ?? awn(164, 2526, 5);
		}
		public static string be() {
			return awm[165] ?? awn(165, 2531, 15);
		}
		public static string bF() {
			return awm[166] ?? awn(166, 2546, 33);
		}
		public static string bf() {
			return awm[167] ?? awn(167, 2579, 21);
		}
		public static string bG() {
			return awm[168] ?? awn(168, 2600, 24);
		}
		public static string bg() {
			return awm[169] ?? awn(169, 2624, 28);
		}
		public static string bH() {
			return awm[170] ?? awn(170, 2652, 26);
		}
		public static string bh() {
			return awm[171] ?? awn(171, 2678, 30);
		}
		public static string bI() {
			return awm[172] ?? awn(172, 2708, 15);
		}
		public static string bi() {
			return awm[173] ?? awn(173, 2723, 8);
		}
		public static string bJ() {
			return awm[174] ?? awn(174, 2731, 6);
		}
		public static string bj() {
			return awm[175] ?? awn(175, 2737, 48);
		}
		public static string bK() {
			return awm[176] ?? awn(176, 2785, 37);
		}
		public static string bk() {
			return awm[177] ?? awn(177, 2822, 1);
		}
		public static string bL() {
			return awm[178] ?? awn(178, 2823, 4);
		}
		public static string bl() {
			// Seventy-four bytes at 2827, so bM begins at 2901.
			return awm[179] ?? awn(179, 2827, 74);
		}
		public static string bM() {
			return awm[180] ?? awn(180, 2901, 37);
		}
		public static string bm() {
			return awm[181] ?? awn(181, 2938, 14);
		}
		public static string bN() {
			return awm[182] ?? awn(182, 2952, 1);
		}
		public static string bn() {
			return awm[183] ?? awn(183, 2953, 2);
		}
		public static string bO() {
			return awm[184] ?? awn(184, 2955, 24);
		}
		public static string bo() {
			return awm[185] ?? awn(185, 2979, 1);
		}
		public static string bP() {
			return awm[186] ?? awn(186, 2980, 7);
		}
		public static string bp() {
			return awm[187] ?? awn(187, 2987, 12);
		}
		public static string bQ() {
			return awm[188] ?? awn(188, 2999, 13);
		}
		public static string bq() {
			return awm[189] ?? awn(189, 3012, 8);
		}
		public static string bR() {
			// Eighty-eight bytes at 3020; the next two slices are two bytes at 3108 and three at
			// 3110.
			return awm[190] ?? awn(190, 3020, 88);
		}
		public static string br() {
			return awm[191] ?? awn(191, 3108, 2);
		}
		public static string bS() {
			return awm[192] ?? awn(192, 3110, 3);
		}
		public static string bs() {
			return awm[193] ?? awn(193, 3113, 35);
		}
		public static string bT() {
			return awm[194] ?? awn(194, 3148, 36);
		}
		public static string bt() {
			return awm[195] ?? awn(195, 3184, 4);
		}
		public static string bU() {
			return awm[196] ?? awn(196, 3188, 8);
		}
		public static string bu() {
			return awm[197] ?? awn(197, 3196, 7);
		}
		public static string bV() {
			return awm[198] ?? awn(198, 3203, 23);
		}
		public static string bv() {
			return awm[199] ?? awn(199, 3226, 30);
		}
		public static string bW() {
			// Slices grow long from here, and long and short ones alternate: 124 bytes at 3256,
			// then 24 at 3380, 22 at 3404 and 201 at 3426.
			return awm[200] ?? awn(200, 3256, 124);
		}
		public static string bw() {
			return awm[201] ?? awn(201, 3380, 24);
		}
		public static string bX() {
			return awm[202] ?? awn(202, 3404, 22);
		}
		public static string bx() {
			// Bytes 3426 through 3626 go into slot 203, and bY follows at 3627, which is 3426 plus
			// 201.
			return awm[203] ?? awn(203, 3426, 201);
		}
		public static string bY() {
			return awm[204] ?? awn(204, 3627, 21);
		}
		public static string by() {
			return awm[205] ?? awn(205, 3648, 222);
		}
		public static string bZ() {
			return awm[206] ?? awn(206, 3870, 21);
		}
		public static string bz() {
			return awm[207] ?? awn(207, 3891, 235);
		}
		public static string CA() {
			return awm[208] ?? awn(208, 4126, 29);
		}
		public static string Ca() {
			return awm[209] ?? awn(209, 4155, 247);
		}
		public static string CB() {
			return awm[210] ?? awn(210, 4402, 44);
		}
		public static string Cb() {
			return awm[211] ?? awn(211, 4446, 271);
		}
		public static string CC() {
			return awm[212] ?? awn(212, 4717, 15);
		}
		public static string Cc() {
			return awm[213] ?? awn(213, 4732, 141);
		}
		public static string CD() {
			return awm[214] ?? awn(214, 4873, 11);
		}
		public static string Cd() {
			// Three hundred sixty-five bytes at 4884, ending at 5248; CE starts at 5249.
			return awm[215] ?? awn(215, 4884, 365);
		}
		public static string CE() {
			return awm[216] ?? awn(216, 5249, 46);
		}
		public static string Ce() {
			return awm[217] ?? awn(217, 5295, 353);
		}
		public static string CF() {
			return awm[218] ?? awn(218, 5648, 224);
		}
		public static string Cf() {
			return awm[219] ?? awn(219, 5872, 16);
		}
		public static string CG() {
			return awm[220] ?? awn(220, 5888, 374);
		}
		public static string Cg() {
			return awm[221] ?? awn(221, 6262, 264);
		}
		public static string CH() {
			return awm[222] ?? awn(222, 6526, 36);
		}
		public static string Ch() {
			return awm[223] ?? awn(223, 6562, 257);
		}
		public static string CI() {
			return awm[224] ?? awn(224, 6819, 11);
		}
		public static string Ci() {
			// The longest slice in the table, 518 bytes from 6830 through 7347. A first call here
			// decodes the most bytes of any accessor, and later calls return the cached copy.
			return awm[225] ?? awn(225, 6830, 518);
		}
		public static string CJ() {
			return awm[226] ?? awn(226, 7348, 18);
		}
		public static string Cj() {
			return awm[227] ?? awn(227, 7366, 217);
		}
		public static string CK() {
			return awm[228] ?? awn(228, 7583, 33);
		}
		public static string Ck() {
			return awm[229] ?? awn(229, 7616, 6);
		}
		public static string CL() {
			return awm[230] ?? awn(230, 7622, 30);
		}
		public static string Cl() {
			return awm[231] ?? awn(231, 7652, 31);
		}
		public static string CM() {
			return awm[232] ?? awn(232, 7683, 150);
		}
		public static string Cm() {
			return awm[233] ?? awn(233, 7833, 48);
		}
		public static string CN() {
			return awm[234] ?? awn(234, 7881, 243);
		}
		public static string Cn() {
			return awm[235] ?? awn(235, 8124, 46);
		}
		public static string CO() {
			return awm[236] ?? awn(236, 8170, 274);
		}
		public static string Co() {
			return awm[237] ?? awn(237, 8444, 36);
		}
		public static string CP() {
			return awm[238] ?? awn(238, 8480, 177);
		}
		public static string Cp() {
			return awm[239] ?? awn(239, 8657, 27);
		}
		public static string CQ() {
			return awm[240] ?? awn(240, 8684, 231);
		}
		public static string Cq() {
			return awm[241] ?? awn(241, 8915, 28);
		}
		public static string CR() {
			// Four hundred two bytes at 8943, so Cr starts at 9345 with a three-byte slice.
			return awm[242] ?? awn(242, 8943, 402);
		}
		public static string Cr() {
			return awm[243] ?? awn(243, 9345, 3);
		}
		public static string CS() {
			return awm[244] ?? awn(244, 9348, 8);
		}
		public static string Cs() {
			return awm[245] ?? awn(245, 9356, 23);
		}
		public static string CT() {
			return awm[246] ?? awn(246, 9379, 11);
		}
		public static string Ct() {
			return awm[247] ?? awn(247, 9390, 4);
		}
		public static string CU() {
			return awm[248] ?? awn(248, 9394, 26);
		}
		public static string Cu() {
			return awm[249] ?? awn(249, 9420, 19);
		}
		public static string CV() {
			return awm[250] ?? awn(250, 9439, 6);
		}
		public static string Cv() {
			return awm[251] ?? awn(251, 9445, 22);
		}
		public static string CW() {
			return awm[252] ?? awn(252, 9467, 32);
		}
		public static string Cw() {
			return awm[253] ?? awn(253, 9499, 32);
		}
		public static string CX() {
			return awm[254] ?? awn(254, 9531, 90);
		}
		public static string Cx() {
			return awm[255] ?? awn(255, 9621, 94);
		}
		public static string CY() {
			return awm[256] ?? awn(256, 9715, 31);
		}
		public static string Cy() {
			return awm[257] ?? awn(257, 9746, 4);
		}
		public static string CZ() {
			return awm[258] ?? awn(258, 9750, 11);
		}
		public static string Cz() {
			return awm[259] ?? awn(259, 9761, 8);
		}
		public static string cA() {
			return awm[260] ?? awn(260, 9769, 9);
		}
		public static string ca() {
			return awm[261] ?? awn(261, 9778, 10);
		}
		public static string cB() {
			return awm[262] ?? awn(262, 9788, 10);
		}
		public static string cb() {
			return awm[263] ?? awn(263, 9798, 15);
		}
		public static string cC() {
			return awm[264] ?? awn(264, 9813, 17);
		}
		public static string cc() {
			return awm[265] ?? awn(265, 9830, 7);
		}
		public static string cD() {
			return awm[266] ?? awn(266, 9837, 5);
		}
		public static string cd() {
			return awm[267] ?? awn(267, 9842, 95);
		}
		public static string cE() {
			return awm[268] ?? awn(268, 9937, 111);
		}
		public static string ce() {
			// Three hundred forty-six bytes at 10048; cF starts at 10394.
			return awm[269] ?? awn(269, 10048, 346);
		}
		public static string cF() {
			return awm[270] ?? awn(270, 10394, 15);
		}
		public static string cf() {
			return awm[271] ?? awn(271, 10409, 16);
		}
		public static string cG() {
			return awm[272] ?? awn(272, 10425, 63);
		}
		public static string cg() {
			return awm[273] ?? awn(273, 10488, 14);
		}
		public static string cH() {
			return awm[274] ?? awn(274, 10502, 2);
		}
		public static string ch() {
			return awm[275] ?? awn(275, 10504, 6);
		}
		public static string cI() {
			return awm[276] ?? awn(276, 10510, 8);
		}
		public static string ci() {
			return awm[277] ?? awn(277, 10518, 39);
		}
		public static string cJ() {
			return awm[278] ?? awn(278, 10557, 4);
		}
		public static string cj() {
			return awm[279] ?? awn(279, 10561, 18);
		}
		public static string cK() {
			return awm[280] ?? awn(280, 10579, 4);
		}
		public static string ck() {
			return awm[281] ?? awn(281, 10583, 6);
		}
		public static string cL() {
			return awm[282] ?? awn(282, 10589, 7);
		}
		public static string cl() {
			return awm[283] ?? awn(283, 10596, 1);
		}
		public static string cM() {
			return awm[284] ?? awn(284, 10597, 3);
		}
		public static string cm() {
			return awm[285] ?? awn(285, 10600, 41);
		}
		public static string cN() {
			return awm[286] ?? awn(286, 10641, 9);
		}
		public static string cn() {
			return awm[287] ?? awn(287, 10650, 14);
		}
		public static string cO() {
			return awm[288] ?? awn(288, 10664, 7);
		}
		public static string co() {
			return awm[289] ?? awn(289, 10671, 19);
		}
		public static string cP() {
			return awm[290] ?? awn(290, 10690, 56);
		}
		public static string cp() {
			return awm[291] ?? awn(291, 10746, 72);
		}
		public static string cQ() {
			return awm[292] ?? awn(292, 10818, 5);
		}
		public static string cq() {
			return awm[293] ?? awn(293, 10823, 48);
		}
		public static string cR() {
			return awm[294] ?? awn(294, 10871, 39);
		}
		public static string cr() {
			return awm[295] ?? awn(295, 10910, 15);
		}
		public static string cS() {
			return awm[296] ?? awn(296, 10925, 14);
		}
		public static string cs() {
			return awm[297] ?? awn(297, 10939, 92);
		}
		public static string cT() {
			return awm[298] ?? awn(298, 11031, 18);
		}
		public static string ct() {
			// One hundred thirty-six bytes at 11049, ending at 11184; cU reads four bytes from
			// 11185.
			return awm[299] ?? awn(299, 11049, 136);
		}
		public static string cU() {
			return awm[300] ?? awn(300, 11185, 4);
		}
		public static string cu() {
			return awm[301] ?? awn(301, 11189, 30);
		}
		public static string cV() {
			return awm[302] ?? awn(302, 11219, 43);
		}
		public static string cv() {
			return awm[303] ?? awn(303, 11262, 23);
		}
		public static string cW() {
			return awm[304] ?? awn(304, 11285, 15);
		}
		public static string cw() {
			return awm[305] ?? awn(305, 11300, 4);
		}
		public static string cX() {
			return awm[306] ?? awn(306, 11304, 7);
		}
		public static string cx() {
			return awm[307] ?? awn(307, 11311, 13);
		}
		public static string cY() {
			return awm[308] ?? awn(308, 11324, 20);
		}
		public static string cy() {
			return awm[309] ?? awn(309, 11344, 13);
		}
		public static string cZ() {
			return awm[310] ?? awn(310, 11357, 14);
		}
		public static string cz() {
			return awm[311] ?? awn(311, 11371, 77);
		}
		public static string DA() {
			// Slots 312 through 317 are six four-byte slices at 11448, 11452, 11456, 11460, 11464
			// and 11468. Slot 317 ends at 11471, and DD starts at 11472.
			return awm[312] ?? awn(312, 11448, 4);
		}
		public static string Da() {
			return awm[313] ?? awn(313, 11452, 4);
		}
		public static string DB() {
			return awm[314] ?? awn(314, 11456, 4);
		}
		public static string Db() {
			return awm[315] ?? awn(315, 11460, 4);
		}
		public static string DC() {
			return awm[316] ?? awn(316, 11464, 4);
		}
		public static string Dc() {
			return awm[317] ?? awn(317, 11468, 4);
		}
		public static string DD() {
			return awm[318] ?? awn(318, 11472, 59);
		}
		public static string Dd() {
			return awm[319] ?? awn(319, 11531, 85);
		}
		public static string DE() {
			return awm[320] ?? awn(320, 11616, 84);
		}
		public static string De() {
			return awm[321] ?? awn(321, 11700, 72);
		}
		public static string DF() {
			return awm[322] ?? awn(322, 11772, 85);
		}
		public static string Df() {
			return awm[323] ?? awn(323, 11857, 76);
		}
		public static string DG() {
			return awm[324] ?? awn(324, 11933, 76);
		}
		public static string Dg() {
			return awm[325] ?? awn(325, 12009, 7);
		}
		public static string DH() {
			return awm[326] ?? awn(326, 12016, 3);
		}
		public static string Dh() {
			return awm[327] ?? awn(327, 12019, 30);
		}
		public static string DI() {
			return awm[328] ?? awn(328, 12049, 9);
		}
		public static string Di() {
			return awm[329] ?? awn(329, 12058, 51);
		}
		public static string DJ() {
			return awm[330] ?? awn(330, 12109, 3);
		}
		public static string Dj() {
			return awm[331] ?? awn(331, 12112, 3);
		}
		public static string DK() {
			return awm[332] ?? awn(332, 12115, 42);
		}
		public static string Dk() {
			return awm[333] ?? awn(333, 12157, 29);
		}
		public static string DL() {
			return awm[334] ?? awn(334, 12186, 82);
		}
		public static string Dl() {
			return awm[335] ?? awn(335, 12268, 15);
		}
		public static string DM() {
			return awm[336] ?? awn(336, 12283, 86);
		}
		public static string Dm() {
			// Four hundred eight bytes at 12369, ending at 12776; DN follows at 12777.
			return awm[337] ?? awn(337, 12369, 408);
		}
		public static string DN() {
			return awm[338] ?? awn(338, 12777, 6);
		}
		public static string Dn() {
			return awm[339] ?? awn(339, 12783, 6);
		}
		public static string DO() {
			return awm[340] ?? awn(340, 12789, 45);
		}
		public static string Do() {
			// One hundred three bytes at 12834; DP starts at 12937.
			return awm[341] ?? awn(341, 12834, 103);
		}
		public static string DP() {
			return awm[342] ?? awn(342, 12937, 14);
		}
		public static string Dp() {
			return awm[343] ?? awn(343, 12951, 14);
		}
		public static string DQ() {
			return awm[344] ?? awn(344, 12965, 28);
		}
		public static string Dq() {
			return awm[345] ?? awn(345, 12993, 71);
		}
		public static string DR() {
			return awm[346] ?? awn(346, 13064, 21);
		}
		public static string Dr() {
			return awm[347] ?? awn(347, 13085, 5);
		}
		public static string DS() {
			return awm[348] ?? awn(348, 13090, 7);
		}
		public static string Ds() {
			// From here most slices are one to four bytes long, so a single byte more or less in
			// any of them shifts every offset down to the last accessor.
			return awm[349] ?? awn(349, 13097, 2);
		}
		public static string DT() {
			return awm[350] ?? awn(350, 13099, 3);
		}
		public static string Dt() {
			return awm[351] ?? awn(351, 13102, 3);
		}
		public static string DU() {
			return awm[352] ?? awn(352, 13105, 2);
		}
		public static string Du() {
			return awm[353] ?? awn(353, 13107, 2);
		}
		public static string DV() {
			return awm[354] ?? awn(354, 13109, 2);
		}
		public static string Dv() {
			return awm[355] ?? awn(355, 13111, 4);
		}
		public static string DW() {
			return awm[356] ?? awn(356, 13115, 14);
		}
		public static string Dw() {
			return awm[357] ?? awn(357, 13129, 6);
		}
		public static string DX() {
			// One byte at 13135; Dx takes the next two bytes from 13136.
			return awm[358] ?? awn(358, 13135, 1);
		}
		public static string Dx() {
			return awm[359] ?? awn(359, 13136, 2);
		}
		public static string DY() {
			return awm[360] ?? awn(360, 13138, 2);
		}
		public static string Dy() {
			return awm[361] ?? awn(361, 13140, 1);
		}
		public static string DZ() {
			return awm[362] ?? awn(362, 13141, 1);
		}
		public static string Dz() {
			return awm[363] ?? awn(363, 13142, 4);
		}
		public static string dA() {
			return awm[364] ?? awn(364, 13146, 7);
		}
		public static string da() {
			return awm[365] ?? awn(365, 13153, 6);
		}
		public static string dB() {
			return awm[366] ?? awn(366, 13159, 8);
		}
		public static string db() {
			return awm[367] ?? awn(367, 13167, 6);
		}
		public static string dC() {
			return awm[368] ?? awn(368, 13173, 9);
		}
		public static string dc() {
			return awm[369] ?? awn(369, 13182, 1);
		}
		public static string dD() {
			return awm[370] ?? awn(370, 13183, 6);
		}
		public static string dd() {
			return awm[371] ?? awn(371, 13189, 6);
		}
		public static string dE() {
			return awm[372] ?? awn(372, 13195, 5);
		}
		public static string de() {
			return awm[373] ?? awn(373, 13200, 5);
		}
		public static string dF() {
			return awm[374] ?? awn(374, 13205, 10);
		}
		public static string df() {
			// Last accessor: slot 375 reads bytes 13215 through 13220. Every accessor succeeds
			// only if awl holds at least 13221 bytes and awm has at least 376 entries.
			return awm[375] ?? awn(375, 13215, 6);
		}
	}
}
