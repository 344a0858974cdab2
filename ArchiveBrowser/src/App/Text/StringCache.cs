/*
 * Returns strings by slot number from the static Entries array, and decodes a slot from the shared
 * EncodedBytes buffer as UTF-8 only while that slot is still null. Each LazyString accessor
 * hard-codes its own slot number, a byte offset and a byte length, and passes all three to
 * DecodeAndCache. DecodeAndCache decodes that range, writes the string into the slot and returns
 * it. The ranges run back to back in slot order, from byte 0 for slot 0 to byte 10949 for slot
 * 384, with no gap or overlap. The offset table therefore works as a packed index into one blob.
 */
using System.Runtime.InteropServices;
namespace App.Text
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal partial class StringCache
	{
		/// <summary>
		/// This is the single source buffer for every decode, and DecodeAndCache slices it by byte
		/// position, never by character position. The last range, slot 384 at offset 10914 with
		/// length 36, ends at byte 10949, so the array needs at least 10950 bytes for every slot to
		/// be decodable. It must hold its data before the first accessor finds a null slot. A null
		/// array, or one too short for a requested range, makes that decode throw.
		/// </summary>
		internal static byte[] EncodedBytes; // UTF8
		/// <summary>
		/// There is one slot per accessor, indexed 0 through 384. It is filled at start with each
		/// accessor's name (SlotNames; slot 50 holds a font family), so every accessor returns its
		/// slot and none decodes. A null slot would mean the entry has not been decoded yet. Once a
		/// slot is filled it is never refreshed.
		/// </summary>
		internal static string[] Entries = SlotNames(); // UTF8 Strings
		/// <summary>
		/// Decodes length bytes of EncodedBytes starting at offset, stores the string in
		/// Entries[index] and returns that same instance. The caller's ?? expression and every
		/// later call therefore see one object. It does not test whether the slot is already
		/// filled, because that check lives in each accessor before the call. In each accessor the
		/// index argument equals the accessor's own number, so a method only writes its own slot.
		/// For example, LazyString3 passes (3, 36, 10), which decodes bytes 36 through 45 into
		/// Entries[3].
		/// </summary>
		private static string DecodeAndCache(int index, int offset, int length)
		{
			// Offset and length count bytes, not chars. An n-byte slice yields at most n chars,
			// and fewer when it holds multi-byte sequences. Encoding.UTF8 replaces malformed bytes
			// with U+FFFD instead of throwing. It does throw ArgumentNullException when
			// EncodedBytes is null, and ArgumentOutOfRangeException when offset plus length passes
			// the array's end. In either case nothing is stored, the slot stays null, and the next
			// call attempts the same decode again.
			string value = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, length);
			// Writing the slot before returning is what lets later calls skip the decode through
			// the accessor's ?? test. If two threads both read null, each decodes and writes. Both
			// read the same bytes, so the strings are equal, and whichever write lands last is the
			// one kept. An Entries array shorter than index plus one throws here, after the decode
			// has already run.
			Entries[index] = value;
			return value;
		}
	    /// <summary>
	    /// Each accessor follows one pattern: read slot N, and only if it is null, decode the fixed
	    /// range for N. The ?? operator evaluates its right side only when the left is null, so a
	    /// filled slot costs one array read and no decoding.
	    /// </summary>
	    public static string LazyString0()
		{
			// Slot 0 covers bytes 0 to 18, that is offset 0 with length 19. The next range
			// therefore starts at 19, which is the offset LazyString1 passes.
			return Entries[0]??DecodeAndCache(0, 0, 19);
		}
	    public static string LazyString1()
		{
			// Bytes 19 to 27. Because 19 + 9 = 28 is exactly where slot 2 begins, neighbouring
			// ranges meet without overlap. Changing any length shifts where every later range has
			// to start.
			return Entries[1]??DecodeAndCache(1, 19, 9);
		}
	    public static string LazyString2()
		{
			return Entries[2]??DecodeAndCache(2, 28, 8);
		}
	    public static string LazyString3()
		{
			return Entries[3]??DecodeAndCache(3, 36, 10);
		}
	    public static string LazyString4()
		{
			return Entries[4]??DecodeAndCache(4, 46, 15);
		}
	    public static string LazyString5()
		{
			return Entries[5]??DecodeAndCache(5, 61, 9);
		}
	    public static string LazyString6()
		{
			return Entries[6]??DecodeAndCache(6, 70, 7);
		}
	    public static string LazyString7()
		{
			return Entries[7]??DecodeAndCache(7, 77, 7);
		}
	    public static string LazyString8()
		{
			return Entries[8]??DecodeAndCache(8, 84, 23);
		}
	    public static string LazyString9()
		{
			// One of the longest ranges: 212 bytes from 107 to 318, so slot 10 starts at 107 + 212
			// = 319. The decoded string has at most 212 chars.
			return Entries[9]??DecodeAndCache(9, 107, 212);
		}
	    public static string LazyString10()
		{
			return Entries[10]??DecodeAndCache(10, 319, 196);
		}
	    public static string LazyString11()
		{
			return Entries[11]??DecodeAndCache(11, 515, 11);
		}
	    public static string LazyString12()
		{
			return Entries[12]??DecodeAndCache(12, 526, 13);
		}
	    public static string LazyString13()
		{
			return Entries[13]??DecodeAndCache(13, 539, 22);
		}
	    public static string LazyString14()
		{
			// Bytes 561 to 900; 561 + 340 = 901 is slot 15's offset.
			return Entries[14]??DecodeAndCache(14, 561, 340);
		}
	    public static string LazyString15()
		{
			// At 346 bytes, covering 901 to 1246, this is the longest range in the table. Slot 16
			// resumes at 901 + 346 = 1247.
			return Entries[15]??DecodeAndCache(15, 901, 346);
		}
	    public static string LazyString16()
		{
			return Entries[16]??DecodeAndCache(16, 1247, 7);
		}
	    public static string LazyString17()
		{
			return Entries[17]??DecodeAndCache(17, 1254, 22);
		}
	    public static string LazyString18()
		{
			return Entries[18]??DecodeAndCache(18, 1276, 251);
		}
	    public static string LazyString19()
		{
			// Bytes 1527 to 1778, 252 long. The next slot picks up at 1779, and the slots after it
			// drop back to short ranges such as 10 and 11 bytes.
			return Entries[19]??DecodeAndCache(19, 1527, 252);
		}
	    public static string LazyString20()
		{
			return Entries[20]??DecodeAndCache(20, 1779, 10);
		}
	    public static string LazyString21()
		{
			return Entries[21]??DecodeAndCache(21, 1789, 11);
		}
	    public static string LazyString22()
		{
			return Entries[22]??DecodeAndCache(22, 1800, 6);
		}
	    public static string LazyString23()
		{
			return Entries[23]??DecodeAndCache(23, 1806, 5);
		}
	    public static string LazyString24()
		{
			return Entries[24]??DecodeAndCache(24, 1811, 7);
		}
	    public static string LazyString25()
		{
			return Entries[25]??DecodeAndCache(25, 1818, 7);
		}
	    public static string LazyString26()
		{
			return Entries[26]??DecodeAndCache(26, 1825, 14);
		}
	    public static string LazyString27()
		{
			return Entries[27]??DecodeAndCache(27, 1839, 24);
		}
	    public static string LazyString28()
		{
			return Entries[28]??DecodeAndCache(28, 1863, 24);
		}
	    public static string LazyString29()
		{
			return Entries[29]??DecodeAndCache(29, 1887, 17);
		}
	    public static string LazyString30()
		{
			return Entries[30]??DecodeAndCache(30, 1904, 27);
		}
	    public static string LazyString31()
		{
			return Entries[31]??DecodeAndCache(31, 1931, 20);
		}
	    public static string LazyString32()
		{
			return Entries[32]??DecodeAndCache(32, 1951, 60);
		}
	    public static string LazyString33()
		{
			return Entries[33]??DecodeAndCache(33, 2011, 54);
		}
	    public static string LazyString34()
		{
			return Entries[34]??DecodeAndCache(34, 2065, 190);
		}
	    public static string LazyString35()
		{
			return Entries[35]??DecodeAndCache(35, 2255, 187);
		}
	    public static string LazyString36()
		{
			return Entries[36]??DecodeAndCache(36, 2442, 11);
		}
	    public static string LazyString37()
		{
			return Entries[37]??DecodeAndCache(37, 2453, 14);
		}
	    public static string LazyString38()
		{
			return Entries[38]??DecodeAndCache(38, 2467, 21);
		}
	    public static string LazyString39()
		{
			return Entries[39]??DecodeAndCache(39, 2488, 14);
		}
	    public static string LazyString40()
		{
			return Entries[40]??DecodeAndCache(40, 2502, 15);
		}
	    public static string LazyString41()
		{
			return Entries[41]??DecodeAndCache(41, 2517, 10);
		}
	    public static string LazyString42()
		{
			return Entries[42]??DecodeAndCache(42, 2527, 10);
		}
	    public static string LazyString43()
		{
			return Entries[43]??DecodeAndCache(43, 2537, 10);
		}
	    public static string LazyString44()
		{
			return Entries[44]??DecodeAndCache(44, 2547, 11);
		}
	    public static string LazyString45()
		{
			return Entries[45]??DecodeAndCache(45, 2558, 15);
		}
	    public static string LazyString46()
		{
			return Entries[46]??DecodeAndCache(46, 2573, 12);
		}
	    public static string LazyString47()
		{
			// A 4-byte range covering 2585 to 2588. It decodes to between one and four chars
			// depending on how many of its bytes form multi-byte sequences.
			return Entries[47]??DecodeAndCache(47, 2585, 4);
		}
	    public static string LazyString48()
		{
			return Entries[48]??DecodeAndCache(48, 2589, 75);
		}
	    public static string LazyString49()
		{
			return Entries[49]??DecodeAndCache(49, 2664, 75);
		}
	    public static string LazyString50()
		{
			// Bytes 2739 to 2746, eight bytes. LazyString51 starts at 2747.
			return Entries[50]??DecodeAndCache(50, 2739, 8);
		}
	    public static string LazyString51()
		{
			return Entries[51]??DecodeAndCache(51, 2747, 26);
		}
	    public static string LazyString52()
		{
			return Entries[52]??DecodeAndCache(52, 2773, 25);
		}
	    public static string LazyString53()
		{
			return Entries[53]??DecodeAndCache(53, 2798, 25);
		}
	    public static string LazyString54()
		{
			return Entries[54]??DecodeAndCache(54, 2823, 29);
		}
	    public static string LazyString55()
		{
			return Entries[55]??DecodeAndCache(55, 2852, 25);
		}
	    public static string LazyString56()
		{
			return Entries[56]??DecodeAndCache(56, 2877, 8);
		}
	    public static string LazyString57()
		{
			return Entries[57]??DecodeAndCache(57, 2885, 7);
		}
	    public static string LazyString58()
		{
			return Entries[58]??DecodeAndCache(58, 2892, 4);
		}
	    public static string LazyString59()
		{
			return Entries[59]??DecodeAndCache(59, 2896, 8);
		}
	    public static string LazyString60()
		{
			return Entries[60]??DecodeAndCache(60, 2904, 9);
		}
	    public static string LazyString61()
		{
			// Two bytes, 2913 and 2914. They decode either to two single-byte characters or to one
			// two-byte sequence.
			return Entries[61]??DecodeAndCache(61, 2913, 2);
		}
	    public static string LazyString62()
		{
			// A one-byte range holding only byte 2915. A lone byte of 0x80 or above is not valid
			// UTF-8 by itself and decodes to U+FFFD.
			return Entries[62]??DecodeAndCache(62, 2915, 1);
		}
	    public static string LazyString63()
		{
			return Entries[63]??DecodeAndCache(63, 2916, 36);
		}
	    public static string LazyString64()
		{
			return Entries[64]??DecodeAndCache(64, 2952, 28);
		}
	    public static string LazyString65()
		{
			return Entries[65]??DecodeAndCache(65, 2980, 63);
		}
	    public static string LazyString66()
		{
			return Entries[66]??DecodeAndCache(66, 3043, 61);
		}
	    public static string LazyString67()
		{
			return Entries[67]??DecodeAndCache(67, 3104, 12);
		}
	    public static string LazyString68()
		{
			// Another one-byte range, byte 3116, between slot 67 ending at 3115 and slot 69
			// starting at 3117.
			return Entries[68]??DecodeAndCache(68, 3116, 1);
		}
	    public static string LazyString69()
		{
			return Entries[69]??DecodeAndCache(69, 3117, 45);
		}
	    public static string LazyString70()
		{
			return Entries[70]??DecodeAndCache(70, 3162, 34);
		}
	    public static string LazyString71()
		{
			return Entries[71]??DecodeAndCache(71, 3196, 56);
		}
	    public static string LazyString72()
		{
			return Entries[72]??DecodeAndCache(72, 3252, 45);
		}
	    public static string LazyString73()
		{
			return Entries[73]??DecodeAndCache(73, 3297, 43);
		}
	    public static string LazyString74()
		{
			return Entries[74]??DecodeAndCache(74, 3340, 33);
		}
	    public static string LazyString75()
		{
			return Entries[75]??DecodeAndCache(75, 3373, 5);
		}
	    public static string LazyString76()
		{
			return Entries[76]??DecodeAndCache(76, 3378, 20);
		}
	    public static string LazyString77()
		{
			return Entries[77]??DecodeAndCache(77, 3398, 18);
		}
	    public static string LazyString78()
		{
			return Entries[78]??DecodeAndCache(78, 3416, 3);
		}
	    public static string LazyString79()
		{
			return Entries[79]??DecodeAndCache(79, 3419, 39);
		}
	    public static string LazyString80()
		{
			return Entries[80]??DecodeAndCache(80, 3458, 25);
		}
	    public static string LazyString81()
		{
			return Entries[81]??DecodeAndCache(81, 3483, 41);
		}
	    public static string LazyString82()
		{
			return Entries[82]??DecodeAndCache(82, 3524, 28);
		}
	    public static string LazyString83()
		{
			return Entries[83]??DecodeAndCache(83, 3552, 22);
		}
	    public static string LazyString84()
		{
			return Entries[84]??DecodeAndCache(84, 3574, 16);
		}
	    public static string LazyString85()
		{
			return Entries[85]??DecodeAndCache(85, 3590, 16);
		}
	    public static string LazyString86()
		{
			return Entries[86]??DecodeAndCache(86, 3606, 17);
		}
	    public static string LazyString87()
		{
			return Entries[87]??DecodeAndCache(87, 3623, 26);
		}
	    public static string LazyString88()
		{
			return Entries[88]??DecodeAndCache(88, 3649, 54);
		}
	    public static string LazyString89()
		{
			return Entries[89]??DecodeAndCache(89, 3703, 49);
		}
	    public static string LazyString90()
		{
			return Entries[90]??DecodeAndCache(90, 3752, 8);
		}
	    public static string LazyString91()
		{
			return Entries[91]??DecodeAndCache(91, 3760, 15);
		}
	    public static string LazyString92()
		{
			return Entries[92]??DecodeAndCache(92, 3775, 13);
		}
	    public static string LazyString93()
		{
			return Entries[93]??DecodeAndCache(93, 3788, 13);
		}
	    public static string LazyString94()
		{
			return Entries[94]??DecodeAndCache(94, 3801, 12);
		}
	    public static string LazyString95()
		{
			return Entries[95]??DecodeAndCache(95, 3813, 7);
		}
	    public static string LazyString96()
		{
			return Entries[96]??DecodeAndCache(96, 3820, 6);
		}
	    public static string LazyString97()
		{
			return Entries[97]??DecodeAndCache(97, 3826, 28);
		}
	    public static string LazyString98()
		{
			return Entries[98]??DecodeAndCache(98, 3854, 28);
		}
	    /// <summary>
	    /// The only accessor whose range has length zero.
	    /// </summary>
	    public static string LazyString99()
		{
			// GetString with a count of 0 returns an empty string rather than null, so the first
			// call stores it and every later call returns it through the ?? test without decoding.
			return Entries[99]??DecodeAndCache(99, 3882, 0);
		}
	    public static string LazyString100()
		{
			// Shares offset 3882 with slot 99, because slot 99 consumes no bytes. Slot 100 covers
			// 3882 to 3902, and slots 101 and 102 follow at 3903 and 3924, each 21 bytes long.
			return Entries[100]??DecodeAndCache(100, 3882, 21);
		}
	    public static string LazyString101()
		{
			return Entries[101]??DecodeAndCache(101, 3903, 21);
		}
	    public static string LazyString102()
		{
			return Entries[102]??DecodeAndCache(102, 3924, 21);
		}
	    public static string LazyString103()
		{
			return Entries[103]??DecodeAndCache(103, 3945, 22);
		}
	    public static string LazyString104()
		{
			return Entries[104]??DecodeAndCache(104, 3967, 22);
		}
	    public static string LazyString105()
		{
			return Entries[105]??DecodeAndCache(105, 3989, 20);
		}
	    public static string LazyString106()
		{
			return Entries[106]??DecodeAndCache(106, 4009, 19);
		}
	    public static string LazyString107()
		{
			return Entries[107]??DecodeAndCache(107, 4028, 20);
		}
	    public static string LazyString108()
		{
			return Entries[108]??DecodeAndCache(108, 4048, 33);
		}
	    public static string LazyString109()
		{
			return Entries[109]??DecodeAndCache(109, 4081, 28);
		}
	    public static string LazyString110()
		{
			return Entries[110]??DecodeAndCache(110, 4109, 10);
		}
	    public static string LazyString111()
		{
			return Entries[111]??DecodeAndCache(111, 4119, 9);
		}
	    public static string LazyString112()
		{
			return Entries[112]??DecodeAndCache(112, 4128, 12);
		}
	    public static string LazyString113()
		{
			return Entries[113]??DecodeAndCache(113, 4140, 11);
		}
	    public static string LazyString114()
		{
			return Entries[114]??DecodeAndCache(114, 4151, 6);
		}
	    public static string LazyString115()
		{
			return Entries[115]??DecodeAndCache(115, 4157, 4);
		}
	    public static string LazyString116()
		{
			return Entries[116]??DecodeAndCache(116, 4161, 25);
		}
	    public static string LazyString117()
		{
			return Entries[117]??DecodeAndCache(117, 4186, 23);
		}
	    public static string LazyString118()
		{
			return Entries[118]??DecodeAndCache(118, 4209, 7);
		}
	    public static string LazyString119()
		{
			return Entries[119]??DecodeAndCache(119, 4216, 7);
		}
	    public static string LazyString120()
		{
			return Entries[120]??DecodeAndCache(120, 4223, 23);
		}
	    public static string LazyString121()
		{
			return Entries[121]??DecodeAndCache(121, 4246, 19);
		}
	    public static string LazyString122()
		{
			return Entries[122]??DecodeAndCache(122, 4265, 17);
		}
	    public static string LazyString123()
		{
			return Entries[123]??DecodeAndCache(123, 4282, 16);
		}
	    public static string LazyString124()
		{
			return Entries[124]??DecodeAndCache(124, 4298, 27);
		}
	    public static string LazyString125()
		{
			return Entries[125]??DecodeAndCache(125, 4325, 20);
		}
	    public static string LazyString126()
		{
			return Entries[126]??DecodeAndCache(126, 4345, 36);
		}
	    public static string LazyString127()
		{
			return Entries[127]??DecodeAndCache(127, 4381, 32);
		}
	    public static string LazyString128()
		{
			return Entries[128]??DecodeAndCache(128, 4413, 53);
		}
	    public static string LazyString129()
		{
			// Bytes 4466 to 4515. Slot 130 resumes at 4466 + 50 = 4516.
			return Entries[129]??DecodeAndCache(129, 4466, 50);
		}
	    public static string LazyString130()
		{
			return Entries[130]??DecodeAndCache(130, 4516, 12);
		}
	    public static string LazyString131()
		{
			return Entries[131]??DecodeAndCache(131, 4528, 11);
		}
	    public static string LazyString132()
		{
			return Entries[132]??DecodeAndCache(132, 4539, 22);
		}
	    public static string LazyString133()
		{
			return Entries[133]??DecodeAndCache(133, 4561, 17);
		}
	    public static string LazyString134()
		{
			return Entries[134]??DecodeAndCache(134, 4578, 7);
		}
	    public static string LazyString135()
		{
			return Entries[135]??DecodeAndCache(135, 4585, 8);
		}
	    public static string LazyString136()
		{
			return Entries[136]??DecodeAndCache(136, 4593, 11);
		}
	    public static string LazyString137()
		{
			return Entries[137]??DecodeAndCache(137, 4604, 9);
		}
	    public static string LazyString138()
		{
			return Entries[138]??DecodeAndCache(138, 4613, 7);
		}
	    public static string LazyString139()
		{
			return Entries[139]??DecodeAndCache(139, 4620, 6);
		}
	    public static string LazyString140()
		{
			return Entries[140]??DecodeAndCache(140, 4626, 13);
		}
	    public static string LazyString141()
		{
			return Entries[141]??DecodeAndCache(141, 4639, 14);
		}
	    public static string LazyString142()
		{
			// Two bytes, 4653 and 4654. Slot 143 begins at 4655.
			return Entries[142]??DecodeAndCache(142, 4653, 2);
		}
	    public static string LazyString143()
		{
			return Entries[143]??DecodeAndCache(143, 4655, 21);
		}
	    public static string LazyString144()
		{
			return Entries[144]??DecodeAndCache(144, 4676, 15);
		}
	    public static string LazyString145()
		{
			return Entries[145]??DecodeAndCache(145, 4691, 22);
		}
	    public static string LazyString146()
		{
			return Entries[146]??DecodeAndCache(146, 4713, 15);
		}
	    public static string LazyString147()
		{
			return Entries[147]??DecodeAndCache(147, 4728, 12);
		}
	    public static string LazyString148()
		{
			return Entries[148]??DecodeAndCache(148, 4740, 11);
		}
	    public static string LazyString149()
		{
			return Entries[149]??DecodeAndCache(149, 4751, 26);
		}
	    public static string LazyString150()
		{
			return Entries[150]??DecodeAndCache(150, 4777, 19);
		}
	    public static string LazyString151()
		{
			return Entries[151]??DecodeAndCache(151, 4796, 26);
		}
	    public static string LazyString152()
		{
			return Entries[152]??DecodeAndCache(152, 4822, 25);
		}
	    public static string LazyString153()
		{
			return Entries[153]??DecodeAndCache(153, 4847, 3);
		}
	    public static string LazyString154()
		{
			return Entries[154]??DecodeAndCache(154, 4850, 13);
		}
	    public static string LazyString155()
		{
			return Entries[155]??DecodeAndCache(155, 4863, 9);
		}
	    public static string LazyString156()
		{
			return Entries[156]??DecodeAndCache(156, 4872, 21);
		}
	    public static string LazyString157()
		{
			return Entries[157]??DecodeAndCache(157, 4893, 12);
		}
	    public static string LazyString158()
		{
			// Bytes 4905 to 4958, 54 long. Slot 159 starts at 4959 and runs 47 bytes, to 5005.
			return Entries[158]??DecodeAndCache(158, 4905, 54);
		}
	    public static string LazyString159()
		{
			return Entries[159]??DecodeAndCache(159, 4959, 47);
		}
	    public static string LazyString160()
		{
			return Entries[160]??DecodeAndCache(160, 5006, 34);
		}
	    public static string LazyString161()
		{
			return Entries[161]??DecodeAndCache(161, 5040, 33);
		}
	    public static string LazyString162()
		{
			return Entries[162]??DecodeAndCache(162, 5073, 65);
		}
	    public static string LazyString163()
		{
			return Entries[163]??DecodeAndCache(163, 5138, 58);
		}
	    public static string LazyString164()
		{
			return Entries[164]??DecodeAndCache(164, 5196, 39);
		}
	    public static string LazyString165()
		{
			return Entries[165]??DecodeAndCache(165, 5235, 38);
		}
	    public static string LazyString166()
		{
			return Entries[166]??DecodeAndCache(166, 5273, 55);
		}
	    public static string LazyString167()
		{
			return Entries[167]??DecodeAndCache(167, 5328, 49);
		}
	    public static string LazyString168()
		{
			return Entries[168]??DecodeAndCache(168, 5377, 36);
		}
	    public static string LazyString169()
		{
			return Entries[169]??DecodeAndCache(169, 5413, 27);
		}
	    public static string LazyString170()
		{
			return Entries[170]??DecodeAndCache(170, 5440, 47);
		}
	    public static string LazyString171()
		{
			return Entries[171]??DecodeAndCache(171, 5487, 51);
		}
	    public static string LazyString172()
		{
			return Entries[172]??DecodeAndCache(172, 5538, 5);
		}
	    public static string LazyString173()
		{
			// A single byte at 5543, wedged between slot 172 (5538 to 5542) and slot 174 (5544 to
			// 5546).
			return Entries[173]??DecodeAndCache(173, 5543, 1);
		}
	    public static string LazyString174()
		{
			return Entries[174]??DecodeAndCache(174, 5544, 3);
		}
	    public static string LazyString175()
		{
			return Entries[175]??DecodeAndCache(175, 5547, 9);
		}
	    public static string LazyString176()
		{
			return Entries[176]??DecodeAndCache(176, 5556, 20);
		}
	    public static string LazyString177()
		{
			return Entries[177]??DecodeAndCache(177, 5576, 13);
		}
	    public static string LazyString178()
		{
			return Entries[178]??DecodeAndCache(178, 5589, 5);
		}
	    public static string LazyString179()
		{
			return Entries[179]??DecodeAndCache(179, 5594, 6);
		}
	    public static string LazyString180()
		{
			return Entries[180]??DecodeAndCache(180, 5600, 5);
		}
	    public static string LazyString181()
		{
			return Entries[181]??DecodeAndCache(181, 5605, 61);
		}
	    public static string LazyString182()
		{
			return Entries[182]??DecodeAndCache(182, 5666, 46);
		}
	    public static string LazyString183()
		{
			return Entries[183]??DecodeAndCache(183, 5712, 65);
		}
	    public static string LazyString184()
		{
			return Entries[184]??DecodeAndCache(184, 5777, 45);
		}
	    public static string LazyString185()
		{
			return Entries[185]??DecodeAndCache(185, 5822, 6);
		}
	    public static string LazyString186()
		{
			return Entries[186]??DecodeAndCache(186, 5828, 42);
		}
	    public static string LazyString187()
		{
			return Entries[187]??DecodeAndCache(187, 5870, 36);
		}
	    public static string LazyString188()
		{
			// One byte at 5906. Slot 187 ends at 5905, since 5870 + 36 = 5906.
			return Entries[188]??DecodeAndCache(188, 5906, 1);
		}
	    public static string LazyString189()
		{
			return Entries[189]??DecodeAndCache(189, 5907, 65);
		}
	    public static string LazyString190()
		{
			return Entries[190]??DecodeAndCache(190, 5972, 57);
		}
	    public static string LazyString191()
		{
			return Entries[191]??DecodeAndCache(191, 6029, 8);
		}
	    public static string LazyString192()
		{
			return Entries[192]??DecodeAndCache(192, 6037, 48);
		}
	    public static string LazyString193()
		{
			return Entries[193]??DecodeAndCache(193, 6085, 28);
		}
	    public static string LazyString194()
		{
			return Entries[194]??DecodeAndCache(194, 6113, 21);
		}
	    public static string LazyString195()
		{
			return Entries[195]??DecodeAndCache(195, 6134, 23);
		}
	    public static string LazyString196()
		{
			// Bytes 6157 to 6219. Slot 197 continues at 6157 + 63 = 6220.
			return Entries[196]??DecodeAndCache(196, 6157, 63);
		}
	    public static string LazyString197()
		{
			return Entries[197]??DecodeAndCache(197, 6220, 48);
		}
	    public static string LazyString198()
		{
			return Entries[198]??DecodeAndCache(198, 6268, 27);
		}
	    public static string LazyString199()
		{
			return Entries[199]??DecodeAndCache(199, 6295, 29);
		}
	    public static string LazyString200()
		{
			return Entries[200]??DecodeAndCache(200, 6324, 23);
		}
	    public static string LazyString201()
		{
			return Entries[201]??DecodeAndCache(201, 6347, 23);
		}
	    public static string LazyString202()
		{
			return Entries[202]??DecodeAndCache(202, 6370, 15);
		}
	    public static string LazyString203()
		{
			return Entries[203]??DecodeAndCache(203, 6385, 15);
		}
	    public static string LazyString204()
		{
			return Entries[204]??DecodeAndCache(204, 6400, 24);
		}
	    public static string LazyString205()
		{
			return Entries[205]??DecodeAndCache(205, 6424, 18);
		}
	    public static string LazyString206()
		{
			return Entries[206]??DecodeAndCache(206, 6442, 6);
		}
	    public static string LazyString207()
		{
			return Entries[207]??DecodeAndCache(207, 6448, 7);
		}
	    public static string LazyString208()
		{
			return Entries[208]??DecodeAndCache(208, 6455, 46);
		}
	    public static string LazyString209()
		{
			return Entries[209]??DecodeAndCache(209, 6501, 49);
		}
	    public static string LazyString210()
		{
			return Entries[210]??DecodeAndCache(210, 6550, 39);
		}
	    public static string LazyString211()
		{
			return Entries[211]??DecodeAndCache(211, 6589, 35);
		}
	    public static string LazyString212()
		{
			return Entries[212]??DecodeAndCache(212, 6624, 54);
		}
	    public static string LazyString213()
		{
			return Entries[213]??DecodeAndCache(213, 6678, 45);
		}
	    public static string LazyString214()
		{
			return Entries[214]??DecodeAndCache(214, 6723, 42);
		}
	    public static string LazyString215()
		{
			return Entries[215]??DecodeAndCache(215, 6765, 30);
		}
	    public static string LazyString216()
		{
			return Entries[216]??DecodeAndCache(216, 6795, 14);
		}
	    public static string LazyString217()
		{
			return Entries[217]??DecodeAndCache(217, 6809, 12);
		}
	    public static string LazyString218()
		{
			return Entries[218]??DecodeAndCache(218, 6821, 23);
		}
	    public static string LazyString219()
		{
			return Entries[219]??DecodeAndCache(219, 6844, 17);
		}
	    public static string LazyString220()
		{
			return Entries[220]??DecodeAndCache(220, 6861, 32);
		}
	    public static string LazyString221()
		{
			return Entries[221]??DecodeAndCache(221, 6893, 33);
		}
	    public static string LazyString222()
		{
			return Entries[222]??DecodeAndCache(222, 6926, 24);
		}
	    public static string LazyString223()
		{
			return Entries[223]??DecodeAndCache(223, 6950, 25);
		}
	    public static string LazyString224()
		{
			return Entries[224]??DecodeAndCache(224, 6975, 32);
		}
	    public static string LazyString225()
		{
			return Entries[225]??DecodeAndCache(225, 7007, 33);
		}
	    public static string LazyString226()
		{
			return Entries[226]??DecodeAndCache(226, 7040, 20);
		}
	    public static string LazyString227()
		{
			return Entries[227]??DecodeAndCache(227, 7060, 14);
		}
	    public static string LazyString228()
		{
			return Entries[228]??DecodeAndCache(228, 7074, 21);
		}
	    public static string LazyString229()
		{
			return Entries[229]??DecodeAndCache(229, 7095, 26);
		}
	    public static string LazyString230()
		{
			// Bytes 7121 to 7162, 42 long. Slot 231 follows at 7163 with 41 bytes.
			return Entries[230]??DecodeAndCache(230, 7121, 42);
		}
	    public static string LazyString231()
		{
			return Entries[231]??DecodeAndCache(231, 7163, 41);
		}
	    public static string LazyString232()
		{
			return Entries[232]??DecodeAndCache(232, 7204, 30);
		}
	    public static string LazyString233()
		{
			return Entries[233]??DecodeAndCache(233, 7234, 30);
		}
	    public static string LazyString234()
		{
			return Entries[234]??DecodeAndCache(234, 7264, 14);
		}
	    public static string LazyString235()
		{
			return Entries[235]??DecodeAndCache(235, 7278, 10);
		}
	    public static string LazyString236()
		{
			return Entries[236]??DecodeAndCache(236, 7288, 23);
		}
	    public static string LazyString237()
		{
			return Entries[237]??DecodeAndCache(237, 7311, 20);
		}
	    public static string LazyString238()
		{
			return Entries[238]??DecodeAndCache(238, 7331, 20);
		}
	    public static string LazyString239()
		{
			return Entries[239]??DecodeAndCache(239, 7351, 20);
		}
	    public static string LazyString240()
		{
			return Entries[240]??DecodeAndCache(240, 7371, 29);
		}
	    public static string LazyString241()
		{
			return Entries[241]??DecodeAndCache(241, 7400, 25);
		}
	    public static string LazyString242()
		{
			return Entries[242]??DecodeAndCache(242, 7425, 19);
		}
	    public static string LazyString243()
		{
			return Entries[243]??DecodeAndCache(243, 7444, 17);
		}
	    public static string LazyString244()
		{
			return Entries[244]??DecodeAndCache(244, 7461, 24);
		}
	    public static string LazyString245()
		{
			return Entries[245]??DecodeAndCache(245, 7485, 22);
		}
	    public static string LazyString246()
		{
			// 83 bytes, from 7507 to 7589, the longest range after the early slots 9, 10, 14, 15,
			// 18, 19, 34 and 35.
			return Entries[246]??DecodeAndCache(246, 7507, 83);
		}
	    public static string LazyString247()
		{
			return Entries[247]??DecodeAndCache(247, 7590, 69);
		}
	    public static string LazyString248()
		{
			return Entries[248]??DecodeAndCache(248, 7659, 36);
		}
	    public static string LazyString249()
		{
			return Entries[249]??DecodeAndCache(249, 7695, 26);
		}
	    public static string LazyString250()
		{
			return Entries[250]??DecodeAndCache(250, 7721, 51);
		}
	    public static string LazyString251()
		{
			return Entries[251]??DecodeAndCache(251, 7772, 45);
		}
	    public static string LazyString252()
		{
			return Entries[252]??DecodeAndCache(252, 7817, 27);
		}
	    public static string LazyString253()
		{
			return Entries[253]??DecodeAndCache(253, 7844, 18);
		}
	    public static string LazyString254()
		{
			return Entries[254]??DecodeAndCache(254, 7862, 36);
		}
	    public static string LazyString255()
		{
			// One byte at 7898, right after slot 254's range of 7862 to 7897.
			return Entries[255]??DecodeAndCache(255, 7898, 1);
		}
	    public static string LazyString256()
		{
			return Entries[256]??DecodeAndCache(256, 7899, 30);
		}
	    public static string LazyString257()
		{
			return Entries[257]??DecodeAndCache(257, 7929, 29);
		}
	    public static string LazyString258()
		{
			return Entries[258]??DecodeAndCache(258, 7958, 27);
		}
	    public static string LazyString259()
		{
			return Entries[259]??DecodeAndCache(259, 7985, 18);
		}
	    public static string LazyString260()
		{
			return Entries[260]??DecodeAndCache(260, 8003, 16);
		}
	    public static string LazyString261()
		{
			return Entries[261]??DecodeAndCache(261, 8019, 26);
		}
	    public static string LazyString262()
		{
			return Entries[262]??DecodeAndCache(262, 8045, 19);
		}
	    public static string LazyString263()
		{
			return Entries[263]??DecodeAndCache(263, 8064, 45);
		}
	    public static string LazyString264()
		{
			return Entries[264]??DecodeAndCache(264, 8109, 45);
		}
	    public static string LazyString265()
		{
			// One byte at 8154. Slot 264 ends at 8153, because 8109 + 45 = 8154.
			return Entries[265]??DecodeAndCache(265, 8154, 1);
		}
	    public static string LazyString266()
		{
			return Entries[266]??DecodeAndCache(266, 8155, 12);
		}
	    public static string LazyString267()
		{
			return Entries[267]??DecodeAndCache(267, 8167, 12);
		}
	    public static string LazyString268()
		{
			// The first of four long neighbours: 90, 78, 76 and 80 bytes for slots 268 to 271,
			// together covering 8179 to 8502.
			return Entries[268]??DecodeAndCache(268, 8179, 90);
		}
	    public static string LazyString269()
		{
			return Entries[269]??DecodeAndCache(269, 8269, 78);
		}
	    public static string LazyString270()
		{
			return Entries[270]??DecodeAndCache(270, 8347, 76);
		}
	    public static string LazyString271()
		{
			return Entries[271]??DecodeAndCache(271, 8423, 80);
		}
	    public static string LazyString272()
		{
			// One byte at 8503, directly after slot 271's last byte, 8502.
			return Entries[272]??DecodeAndCache(272, 8503, 1);
		}
	    public static string LazyString273()
		{
			// Slots 273 to 276 are each three bytes, at 8504, 8507, 8510 and 8513. Each offset is
			// the previous offset plus 3.
			return Entries[273]??DecodeAndCache(273, 8504, 3);
		}
	    public static string LazyString274()
		{
			return Entries[274]??DecodeAndCache(274, 8507, 3);
		}
	    public static string LazyString275()
		{
			return Entries[275]??DecodeAndCache(275, 8510, 3);
		}
	    public static string LazyString276()
		{
			return Entries[276]??DecodeAndCache(276, 8513, 3);
		}
	    public static string LazyString277()
		{
			return Entries[277]??DecodeAndCache(277, 8516, 2);
		}
	    public static string LazyString278()
		{
			// One byte at 8518, after slot 277's two bytes at 8516 and 8517. Slot 279 starts at
			// 8519.
			return Entries[278]??DecodeAndCache(278, 8518, 1);
		}
	    public static string LazyString279()
		{
			return Entries[279]??DecodeAndCache(279, 8519, 50);
		}
	    public static string LazyString280()
		{
			return Entries[280]??DecodeAndCache(280, 8569, 45);
		}
	    public static string LazyString281()
		{
			return Entries[281]??DecodeAndCache(281, 8614, 26);
		}
	    public static string LazyString282()
		{
			return Entries[282]??DecodeAndCache(282, 8640, 51);
		}
	    public static string LazyString283()
		{
			return Entries[283]??DecodeAndCache(283, 8691, 64);
		}
	    public static string LazyString284()
		{
			return Entries[284]??DecodeAndCache(284, 8755, 58);
		}
	    public static string LazyString285()
		{
			return Entries[285]??DecodeAndCache(285, 8813, 21);
		}
	    public static string LazyString286()
		{
			return Entries[286]??DecodeAndCache(286, 8834, 8);
		}
	    public static string LazyString287()
		{
			return Entries[287]??DecodeAndCache(287, 8842, 8);
		}
	    public static string LazyString288()
		{
			return Entries[288]??DecodeAndCache(288, 8850, 32);
		}
	    public static string LazyString289()
		{
			return Entries[289]??DecodeAndCache(289, 8882, 15);
		}
	    public static string LazyString290()
		{
			return Entries[290]??DecodeAndCache(290, 8897, 17);
		}
	    public static string LazyString291()
		{
			return Entries[291]??DecodeAndCache(291, 8914, 7);
		}
	    public static string LazyString292()
		{
			return Entries[292]??DecodeAndCache(292, 8921, 13);
		}
	    public static string LazyString293()
		{
			return Entries[293]??DecodeAndCache(293, 8934, 41);
		}
	    public static string LazyString294()
		{
			return Entries[294]??DecodeAndCache(294, 8975, 27);
		}
	    public static string LazyString295()
		{
			return Entries[295]??DecodeAndCache(295, 9002, 8);
		}
	    public static string LazyString296()
		{
			return Entries[296]??DecodeAndCache(296, 9010, 4);
		}
	    public static string LazyString297()
		{
			return Entries[297]??DecodeAndCache(297, 9014, 34);
		}
	    public static string LazyString298()
		{
			return Entries[298]??DecodeAndCache(298, 9048, 28);
		}
	    public static string LazyString299()
		{
			return Entries[299]??DecodeAndCache(299, 9076, 9);
		}
	    public static string LazyString300()
		{
			return Entries[300]??DecodeAndCache(300, 9085, 34);
		}
	    public static string LazyString301()
		{
			return Entries[301]??DecodeAndCache(301, 9119, 27);
		}
	    public static string LazyString302()
		{
			// Bytes 9146 and 9147. Slots 303 and 304 then take 5 and 4 bytes and end at 9156.
			return Entries[302]??DecodeAndCache(302, 9146, 2);
		}
	    public static string LazyString303()
		{
			return Entries[303]??DecodeAndCache(303, 9148, 5);
		}
	    public static string LazyString304()
		{
			return Entries[304]??DecodeAndCache(304, 9153, 4);
		}
	    public static string LazyString305()
		{
			// Bytes 9157 to 9236, 80 long. Slot 306 begins at 9237.
			return Entries[305]??DecodeAndCache(305, 9157, 80);
		}
	    public static string LazyString306()
		{
			return Entries[306]??DecodeAndCache(306, 9237, 65);
		}
	    public static string LazyString307()
		{
			return Entries[307]??DecodeAndCache(307, 9302, 36);
		}
	    public static string LazyString308()
		{
			return Entries[308]??DecodeAndCache(308, 9338, 34);
		}
	    public static string LazyString309()
		{
			return Entries[309]??DecodeAndCache(309, 9372, 48);
		}
	    public static string LazyString310()
		{
			return Entries[310]??DecodeAndCache(310, 9420, 41);
		}
	    public static string LazyString311()
		{
			return Entries[311]??DecodeAndCache(311, 9461, 25);
		}
	    public static string LazyString312()
		{
			return Entries[312]??DecodeAndCache(312, 9486, 20);
		}
	    public static string LazyString313()
		{
			return Entries[313]??DecodeAndCache(313, 9506, 6);
		}
	    public static string LazyString314()
		{
			return Entries[314]??DecodeAndCache(314, 9512, 50);
		}
	    public static string LazyString315()
		{
			return Entries[315]??DecodeAndCache(315, 9562, 47);
		}
	    public static string LazyString316()
		{
			return Entries[316]??DecodeAndCache(316, 9609, 24);
		}
	    public static string LazyString317()
		{
			return Entries[317]??DecodeAndCache(317, 9633, 17);
		}
	    public static string LazyString318()
		{
			return Entries[318]??DecodeAndCache(318, 9650, 44);
		}
	    public static string LazyString319()
		{
			return Entries[319]??DecodeAndCache(319, 9694, 40);
		}
	    public static string LazyString320()
		{
			return Entries[320]??DecodeAndCache(320, 9734, 56);
		}
	    public static string LazyString321()
		{
			return Entries[321]??DecodeAndCache(321, 9790, 51);
		}
	    public static string LazyString322()
		{
			return Entries[322]??DecodeAndCache(322, 9841, 50);
		}
	    public static string LazyString323()
		{
			return Entries[323]??DecodeAndCache(323, 9891, 47);
		}
	    public static string LazyString324()
		{
			return Entries[324]??DecodeAndCache(324, 9938, 40);
		}
	    public static string LazyString325()
		{
			return Entries[325]??DecodeAndCache(325, 9978, 38);
		}
	    public static string LazyString326()
		{
			// Offsets here exceed 10000. The largest offset plus length in the table is 10950, far
			// below int.MaxValue, so adding offset and length cannot overflow.
			return Entries[326]??DecodeAndCache(326, 10016, 6);
		}
	    public static string LazyString327()
		{
			return Entries[327]??DecodeAndCache(327, 10022, 6);
		}
	    public static string LazyString328()
		{
			return Entries[328]??DecodeAndCache(328, 10028, 4);
		}
	    public static string LazyString329()
		{
			return Entries[329]??DecodeAndCache(329, 10032, 3);
		}
	    public static string LazyString330()
		{
			return Entries[330]??DecodeAndCache(330, 10035, 8);
		}
	    public static string LazyString331()
		{
			return Entries[331]??DecodeAndCache(331, 10043, 12);
		}
	    public static string LazyString332()
		{
			return Entries[332]??DecodeAndCache(332, 10055, 14);
		}
	    public static string LazyString333()
		{
			return Entries[333]??DecodeAndCache(333, 10069, 10);
		}
	    public static string LazyString334()
		{
			return Entries[334]??DecodeAndCache(334, 10079, 38);
		}
	    public static string LazyString335()
		{
			return Entries[335]??DecodeAndCache(335, 10117, 32);
		}
	    public static string LazyString336()
		{
			// Bytes 10149 to 10212. Slot 337 continues at 10149 + 64 = 10213.
			return Entries[336]??DecodeAndCache(336, 10149, 64);
		}
	    public static string LazyString337()
		{
			return Entries[337]??DecodeAndCache(337, 10213, 45);
		}
	    public static string LazyString338()
		{
			return Entries[338]??DecodeAndCache(338, 10258, 13);
		}
	    public static string LazyString339()
		{
			return Entries[339]??DecodeAndCache(339, 10271, 3);
		}
	    public static string LazyString340()
		{
			return Entries[340]??DecodeAndCache(340, 10274, 9);
		}
	    public static string LazyString341()
		{
			return Entries[341]??DecodeAndCache(341, 10283, 10);
		}
	    public static string LazyString342()
		{
			return Entries[342]??DecodeAndCache(342, 10293, 6);
		}
	    public static string LazyString343()
		{
			return Entries[343]??DecodeAndCache(343, 10299, 5);
		}
	    public static string LazyString344()
		{
			return Entries[344]??DecodeAndCache(344, 10304, 14);
		}
	    public static string LazyString345()
		{
			return Entries[345]??DecodeAndCache(345, 10318, 18);
		}
	    public static string LazyString346()
		{
			return Entries[346]??DecodeAndCache(346, 10336, 8);
		}
	    public static string LazyString347()
		{
			// Three bytes, 10344 to 10346. Slots 348 and 349 follow with four bytes each, ending
			// at 10354.
			return Entries[347]??DecodeAndCache(347, 10344, 3);
		}
	    public static string LazyString348()
		{
			return Entries[348]??DecodeAndCache(348, 10347, 4);
		}
	    public static string LazyString349()
		{
			return Entries[349]??DecodeAndCache(349, 10351, 4);
		}
	    public static string LazyString350()
		{
			return Entries[350]??DecodeAndCache(350, 10355, 8);
		}
	    public static string LazyString351()
		{
			return Entries[351]??DecodeAndCache(351, 10363, 6);
		}
	    public static string LazyString352()
		{
			return Entries[352]??DecodeAndCache(352, 10369, 10);
		}
	    public static string LazyString353()
		{
			return Entries[353]??DecodeAndCache(353, 10379, 11);
		}
	    public static string LazyString354()
		{
			return Entries[354]??DecodeAndCache(354, 10390, 12);
		}
	    public static string LazyString355()
		{
			return Entries[355]??DecodeAndCache(355, 10402, 8);
		}
	    public static string LazyString356()
		{
			// Bytes 10410 to 10447, 38 long, between an 8-byte range before it and an 8-byte range
			// after it.
			return Entries[356]??DecodeAndCache(356, 10410, 38);
		}
	    public static string LazyString357()
		{
			return Entries[357]??DecodeAndCache(357, 10448, 8);
		}
	    public static string LazyString358()
		{
			return Entries[358]??DecodeAndCache(358, 10456, 7);
		}
	    public static string LazyString359()
		{
			return Entries[359]??DecodeAndCache(359, 10463, 4);
		}
	    public static string LazyString360()
		{
			return Entries[360]??DecodeAndCache(360, 10467, 4);
		}
	    public static string LazyString361()
		{
			return Entries[361]??DecodeAndCache(361, 10471, 2);
		}
	    public static string LazyString362()
		{
			return Entries[362]??DecodeAndCache(362, 10473, 7);
		}
	    public static string LazyString363()
		{
			return Entries[363]??DecodeAndCache(363, 10480, 8);
		}
	    public static string LazyString364()
		{
			return Entries[364]??DecodeAndCache(364, 10488, 4);
		}
	    public static string LazyString365()
		{
			return Entries[365]??DecodeAndCache(365, 10492, 18);
		}
	    public static string LazyString366()
		{
			return Entries[366]??DecodeAndCache(366, 10510, 13);
		}
	    public static string LazyString367()
		{
			return Entries[367]??DecodeAndCache(367, 10523, 8);
		}
	    public static string LazyString368()
		{
			return Entries[368]??DecodeAndCache(368, 10531, 7);
		}
	    public static string LazyString369()
		{
			return Entries[369]??DecodeAndCache(369, 10538, 23);
		}
	    public static string LazyString370()
		{
			return Entries[370]??DecodeAndCache(370, 10561, 15);
		}
	    public static string LazyString371()
		{
			return Entries[371]??DecodeAndCache(371, 10576, 27);
		}
	    public static string LazyString372()
		{
			return Entries[372]??DecodeAndCache(372, 10603, 22);
		}
	    public static string LazyString373()
		{
			return Entries[373]??DecodeAndCache(373, 10625, 13);
		}
	    public static string LazyString374()
		{
			return Entries[374]??DecodeAndCache(374, 10638, 12);
		}
	    public static string LazyString375()
		{
			// Bytes 10650 to 10699. Slot 376 starts at 10700.
			return Entries[375]??DecodeAndCache(375, 10650, 50);
		}
	    public static string LazyString376()
		{
			return Entries[376]??DecodeAndCache(376, 10700, 44);
		}
	    public static string LazyString377()
		{
			return Entries[377]??DecodeAndCache(377, 10744, 33);
		}
	    public static string LazyString378()
		{
			return Entries[378]??DecodeAndCache(378, 10777, 35);
		}
	    public static string LazyString379()
		{
			return Entries[379]??DecodeAndCache(379, 10812, 39);
		}
	    public static string LazyString380()
		{
			return Entries[380]??DecodeAndCache(380, 10851, 22);
		}
	    public static string LazyString381()
		{
			return Entries[381]??DecodeAndCache(381, 10873, 16);
		}
	    public static string LazyString382()
		{
			return Entries[382]??DecodeAndCache(382, 10889, 15);
		}
	    public static string LazyString383()
		{
			return Entries[383]??DecodeAndCache(383, 10904, 10);
		}
	    /// <summary>
	    /// The last accessor. Entries needs at least 385 elements, indices 0 to 384, or the read
	    /// below throws IndexOutOfRangeException.
	    /// </summary>
	    public static string LazyString384()
		{
			// Bytes 10914 to 10949. This is the end of the packed region, so EncodedBytes must be
			// at least 10950 bytes long for this decode to succeed.
			return Entries[384]??DecodeAndCache(384, 10914, 36);
		}
	}
}
