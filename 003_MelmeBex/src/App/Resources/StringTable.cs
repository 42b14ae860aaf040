/*
 * Hands out numbered texts through one static accessor per number. Each accessor reads the Cache
 * slot for its number and calls DecodeAndCache only when that slot holds null. The first call for
 * a number falls through the ?? operator into DecodeAndCache with three integer constants. A later
 * call that finds a non-null slot returns it directly. Across all 391 accessors, each call's
 * second argument equals the previous call's second argument plus its third, so the values form
 * one unbroken chain from 128528 up to 137949.
 */
namespace App.Resources
{
    internal partial class StringTable
    {
        /// <summary>
        /// Trace for the first number: Cache[4729] is read first. If it is null, the right side
        /// runs with 4729, 128528 and 9, and whatever DecodeAndCache returns is returned as is,
        /// including null. Because ?? short-circuits, DecodeAndCache is never reached while the
        /// slot holds a non-null string. The sum 128528 + 9 = 128537 is exactly the second argument
        /// of GetString4730, which is where the chain of second arguments begins.
        /// </summary>
        public static string GetString4729() => StringTable.Cache[4729] ?? StringTable.DecodeAndCache(4729, 128528, 9);

        /// <summary>
        /// Chain check: 128537 + 13 = 128550, the second argument of GetString4731. Every second
        /// argument here is 128528 plus the running total of all earlier third arguments. Changing
        /// one third argument therefore leaves the chain broken at the next accessor unless each
        /// later second argument moves by the same difference.
        /// </summary>
        public static string GetString4730() => StringTable.Cache[4730] ?? StringTable.DecodeAndCache(4730, 128537, 13);

        public static string GetString4731() => StringTable.Cache[4731] ?? StringTable.DecodeAndCache(4731, 128550, 12);

        public static string GetString4732() => StringTable.Cache[4732] ?? StringTable.DecodeAndCache(4732, 128562, 10);

        public static string GetString4733() => StringTable.Cache[4733] ?? StringTable.DecodeAndCache(4733, 128572, 11);

        /// <summary>
        /// This step is larger than its neighbours: 128583 + 22 = 128605 for GetString4735. The gap
        /// between consecutive second arguments always equals the earlier call's third argument,
        /// never a fixed stride. So the second argument cannot be computed from the accessor's
        /// number by any constant multiplier.
        /// </summary>
        public static string GetString4734() => StringTable.Cache[4734] ?? StringTable.DecodeAndCache(4734, 128583, 22);

        /// <summary>
        /// GetString4735 and GetString4736 pass the same third argument, 6, but different second
        /// arguments, 128605 and 128611. Equal third values never make two calls identical, because
        /// every accessor also has its own first argument and its own Cache index.
        /// </summary>
        public static string GetString4735() => StringTable.Cache[4735] ?? StringTable.DecodeAndCache(4735, 128605, 6);

        public static string GetString4736() => StringTable.Cache[4736] ?? StringTable.DecodeAndCache(4736, 128611, 6);

        public static string GetString4737() => StringTable.Cache[4737] ?? StringTable.DecodeAndCache(4737, 128617, 8);

        public static string GetString4738() => StringTable.Cache[4738] ?? StringTable.DecodeAndCache(4738, 128625, 8);

        public static string GetString4739() => StringTable.Cache[4739] ?? StringTable.DecodeAndCache(4739, 128633, 16);

        public static string GetString4740() => StringTable.Cache[4740] ?? StringTable.DecodeAndCache(4740, 128649, 13);

        public static string GetString4741() => StringTable.Cache[4741] ?? StringTable.DecodeAndCache(4741, 128662, 9);

        public static string GetString4742() => StringTable.Cache[4742] ?? StringTable.DecodeAndCache(4742, 128671, 6);

        public static string GetString4743() => StringTable.Cache[4743] ?? StringTable.DecodeAndCache(4743, 128677, 24);

        public static string GetString4744() => StringTable.Cache[4744] ?? StringTable.DecodeAndCache(4744, 128701, 13);

        public static string GetString4745() => StringTable.Cache[4745] ?? StringTable.DecodeAndCache(4745, 128714, 16);

        public static string GetString4746() => StringTable.Cache[4746] ?? StringTable.DecodeAndCache(4746, 128730, 23);

        public static string GetString4747() => StringTable.Cache[4747] ?? StringTable.DecodeAndCache(4747, 128753, 23);

        public static string GetString4748() => StringTable.Cache[4748] ?? StringTable.DecodeAndCache(4748, 128776, 21);

        public static string GetString4749() => StringTable.Cache[4749] ?? StringTable.DecodeAndCache(4749, 128797, 24);

        /// <summary>
        /// This is one of the smallest steps in the early run: 128821 + 3 = 128824 for
        /// GetString4751. A short entry advances the chain exactly like a long one. No accessor's
        /// range of values overlaps or leaves a gap before the next one.
        /// </summary>
        public static string GetString4750() => StringTable.Cache[4750] ?? StringTable.DecodeAndCache(4750, 128821, 3);

        public static string GetString4751() => StringTable.Cache[4751] ?? StringTable.DecodeAndCache(4751, 128824, 7);

        public static string GetString4752() => StringTable.Cache[4752] ?? StringTable.DecodeAndCache(4752, 128831, 5);

        public static string GetString4753() => StringTable.Cache[4753] ?? StringTable.DecodeAndCache(4753, 128836, 10);

        /// <summary>
        /// This longer step sits inside an otherwise short run: 128846 + 49 = 128895. The running
        /// total from the start of this range to here is 128846 − 128528 = 318. That figure is the
        /// sum of the third arguments of GetString4729 through GetString4753.
        /// </summary>
        public static string GetString4754() => StringTable.Cache[4754] ?? StringTable.DecodeAndCache(4754, 128846, 49);

        /// <summary>
        /// GetString4755, GetString4756 and GetString4757 form a run of equal third arguments, 14
        /// each. Their second arguments therefore climb by a constant 14: 128895, 128909, 128923,
        /// and then 128937 for GetString4758.
        /// </summary>
        public static string GetString4755() => StringTable.Cache[4755] ?? StringTable.DecodeAndCache(4755, 128895, 14);

        public static string GetString4756() => StringTable.Cache[4756] ?? StringTable.DecodeAndCache(4756, 128909, 14);

        public static string GetString4757() => StringTable.Cache[4757] ?? StringTable.DecodeAndCache(4757, 128923, 14);

        public static string GetString4758() => StringTable.Cache[4758] ?? StringTable.DecodeAndCache(4758, 128937, 25);

        public static string GetString4759() => StringTable.Cache[4759] ?? StringTable.DecodeAndCache(4759, 128962, 9);

        public static string GetString4760() => StringTable.Cache[4760] ?? StringTable.DecodeAndCache(4760, 128971, 10);

        public static string GetString4761() => StringTable.Cache[4761] ?? StringTable.DecodeAndCache(4761, 128981, 24);

        public static string GetString4762() => StringTable.Cache[4762] ?? StringTable.DecodeAndCache(4762, 129005, 23);

        public static string GetString4763() => StringTable.Cache[4763] ?? StringTable.DecodeAndCache(4763, 129028, 23);

        public static string GetString4764() => StringTable.Cache[4764] ?? StringTable.DecodeAndCache(4764, 129051, 6);

        public static string GetString4765() => StringTable.Cache[4765] ?? StringTable.DecodeAndCache(4765, 129057, 8);

        public static string GetString4766() => StringTable.Cache[4766] ?? StringTable.DecodeAndCache(4766, 129065, 14);

        public static string GetString4767() => StringTable.Cache[4767] ?? StringTable.DecodeAndCache(4767, 129079, 10);

        public static string GetString4768() => StringTable.Cache[4768] ?? StringTable.DecodeAndCache(4768, 129089, 35);

        public static string GetString4769() => StringTable.Cache[4769] ?? StringTable.DecodeAndCache(4769, 129124, 21);

        public static string GetString4770() => StringTable.Cache[4770] ?? StringTable.DecodeAndCache(4770, 129145, 9);

        public static string GetString4771() => StringTable.Cache[4771] ?? StringTable.DecodeAndCache(4771, 129154, 23);

        public static string GetString4772() => StringTable.Cache[4772] ?? StringTable.DecodeAndCache(4772, 129177, 25);

        public static string GetString4773() => StringTable.Cache[4773] ?? StringTable.DecodeAndCache(4773, 129202, 24);

        /// <summary>
        /// GetString4774 and GetString4775 each pass 30, which takes the chain from 129226 to
        /// 129256 and then to 129286. When two neighbours share a third value, their second
        /// arguments differ by exactly that value, which makes runs like this easy to check by eye.
        /// </summary>
        public static string GetString4774() => StringTable.Cache[4774] ?? StringTable.DecodeAndCache(4774, 129226, 30);

        public static string GetString4775() => StringTable.Cache[4775] ?? StringTable.DecodeAndCache(4775, 129256, 30);

        public static string GetString4776() => StringTable.Cache[4776] ?? StringTable.DecodeAndCache(4776, 129286, 21);

        public static string GetString4777() => StringTable.Cache[4777] ?? StringTable.DecodeAndCache(4777, 129307, 34);

        /// <summary>
        /// From GetString4778 to GetString4785 the third arguments stay at 4 or 5. So eight
        /// accessors cover only 129341 to 129378, a span of 37, which equals 5 + 5 + 5 + 4 + 4 + 4
        /// + 5 + 5. The running total up to 129341 is 129341 − 128528 = 813.
        /// </summary>
        public static string GetString4778() => StringTable.Cache[4778] ?? StringTable.DecodeAndCache(4778, 129341, 5);

        public static string GetString4779() => StringTable.Cache[4779] ?? StringTable.DecodeAndCache(4779, 129346, 5);

        public static string GetString4780() => StringTable.Cache[4780] ?? StringTable.DecodeAndCache(4780, 129351, 5);

        public static string GetString4781() => StringTable.Cache[4781] ?? StringTable.DecodeAndCache(4781, 129356, 4);

        public static string GetString4782() => StringTable.Cache[4782] ?? StringTable.DecodeAndCache(4782, 129360, 4);

        public static string GetString4783() => StringTable.Cache[4783] ?? StringTable.DecodeAndCache(4783, 129364, 4);

        public static string GetString4784() => StringTable.Cache[4784] ?? StringTable.DecodeAndCache(4784, 129368, 5);

        public static string GetString4785() => StringTable.Cache[4785] ?? StringTable.DecodeAndCache(4785, 129373, 5);

        public static string GetString4786() => StringTable.Cache[4786] ?? StringTable.DecodeAndCache(4786, 129378, 9);

        public static string GetString4787() => StringTable.Cache[4787] ?? StringTable.DecodeAndCache(4787, 129387, 9);

        public static string GetString4788() => StringTable.Cache[4788] ?? StringTable.DecodeAndCache(4788, 129396, 8);

        public static string GetString4789() => StringTable.Cache[4789] ?? StringTable.DecodeAndCache(4789, 129404, 9);

        public static string GetString4790() => StringTable.Cache[4790] ?? StringTable.DecodeAndCache(4790, 129413, 6);

        public static string GetString4791() => StringTable.Cache[4791] ?? StringTable.DecodeAndCache(4791, 129419, 7);

        public static string GetString4792() => StringTable.Cache[4792] ?? StringTable.DecodeAndCache(4792, 129426, 12);

        /// <summary>
        /// With a third argument of 3, this accessor moves the chain from 129438 to 129441. It
        /// reads only Cache[4793], so whether GetString4792 or GetString4794 has already run does
        /// not change which slot it checks or what it passes.
        /// </summary>
        public static string GetString4793() => StringTable.Cache[4793] ?? StringTable.DecodeAndCache(4793, 129438, 3);

        public static string GetString4794() => StringTable.Cache[4794] ?? StringTable.DecodeAndCache(4794, 129441, 4);

        public static string GetString4795() => StringTable.Cache[4795] ?? StringTable.DecodeAndCache(4795, 129445, 8);

        public static string GetString4796() => StringTable.Cache[4796] ?? StringTable.DecodeAndCache(4796, 129453, 7);

        public static string GetString4797() => StringTable.Cache[4797] ?? StringTable.DecodeAndCache(4797, 129460, 5);

        public static string GetString4798() => StringTable.Cache[4798] ?? StringTable.DecodeAndCache(4798, 129465, 5);

        public static string GetString4799() => StringTable.Cache[4799] ?? StringTable.DecodeAndCache(4799, 129470, 13);

        /// <summary>
        /// The value 4800 appears both as the Cache index and as the first DecodeAndCache argument,
        /// as the same number does in every accessor. When an accessor is copied to make a new one,
        /// both numbers have to be edited together. Otherwise the method would check one slot while
        /// passing a different number on.
        /// </summary>
        public static string GetString4800() => StringTable.Cache[4800] ?? StringTable.DecodeAndCache(4800, 129483, 15);

        public static string GetString4801() => StringTable.Cache[4801] ?? StringTable.DecodeAndCache(4801, 129498, 16);

        public static string GetString4802() => StringTable.Cache[4802] ?? StringTable.DecodeAndCache(4802, 129514, 18);

        public static string GetString4803() => StringTable.Cache[4803] ?? StringTable.DecodeAndCache(4803, 129532, 16);

        public static string GetString4804() => StringTable.Cache[4804] ?? StringTable.DecodeAndCache(4804, 129548, 7);

        public static string GetString4805() => StringTable.Cache[4805] ?? StringTable.DecodeAndCache(4805, 129555, 8);

        public static string GetString4806() => StringTable.Cache[4806] ?? StringTable.DecodeAndCache(4806, 129563, 9);

        /// <summary>
        /// Here 129572 + 32 = 129604 for GetString4808. Just before this accessor, GetString4804 to
        /// GetString4806 step by 7, 8 and 9. Their second arguments 129548, 129555 and 129563
        /// therefore rise by one more unit each time.
        /// </summary>
        public static string GetString4807() => StringTable.Cache[4807] ?? StringTable.DecodeAndCache(4807, 129572, 32);

        public static string GetString4808() => StringTable.Cache[4808] ?? StringTable.DecodeAndCache(4808, 129604, 16);

        public static string GetString4809() => StringTable.Cache[4809] ?? StringTable.DecodeAndCache(4809, 129620, 17);

        public static string GetString4810() => StringTable.Cache[4810] ?? StringTable.DecodeAndCache(4810, 129637, 32);

        public static string GetString4811() => StringTable.Cache[4811] ?? StringTable.DecodeAndCache(4811, 129669, 15);

        public static string GetString4812() => StringTable.Cache[4812] ?? StringTable.DecodeAndCache(4812, 129684, 16);

        public static string GetString4813() => StringTable.Cache[4813] ?? StringTable.DecodeAndCache(4813, 129700, 17);

        /// <summary>
        /// GetString4813, GetString4814 and GetString4815 all pass 17. The chain reads 129700,
        /// 129717 and 129734, and then 129751 for GetString4816.
        /// </summary>
        public static string GetString4814() => StringTable.Cache[4814] ?? StringTable.DecodeAndCache(4814, 129717, 17);

        public static string GetString4815() => StringTable.Cache[4815] ?? StringTable.DecodeAndCache(4815, 129734, 17);

        public static string GetString4816() => StringTable.Cache[4816] ?? StringTable.DecodeAndCache(4816, 129751, 11);

        public static string GetString4817() => StringTable.Cache[4817] ?? StringTable.DecodeAndCache(4817, 129762, 19);

        public static string GetString4818() => StringTable.Cache[4818] ?? StringTable.DecodeAndCache(4818, 129781, 13);

        public static string GetString4819() => StringTable.Cache[4819] ?? StringTable.DecodeAndCache(4819, 129794, 17);

        public static string GetString4820() => StringTable.Cache[4820] ?? StringTable.DecodeAndCache(4820, 129811, 16);

        public static string GetString4821() => StringTable.Cache[4821] ?? StringTable.DecodeAndCache(4821, 129827, 15);

        public static string GetString4822() => StringTable.Cache[4822] ?? StringTable.DecodeAndCache(4822, 129842, 11);

        /// <summary>
        /// This is one of the larger third arguments in the range: 129853 + 62 = 129915. The method
        /// body has the same shape as for a three-unit entry. Nothing in the accessor itself
        /// depends on the size of its third argument.
        /// </summary>
        public static string GetString4823() => StringTable.Cache[4823] ?? StringTable.DecodeAndCache(4823, 129853, 62);

        public static string GetString4824() => StringTable.Cache[4824] ?? StringTable.DecodeAndCache(4824, 129915, 16);

        public static string GetString4825() => StringTable.Cache[4825] ?? StringTable.DecodeAndCache(4825, 129931, 21);

        public static string GetString4826() => StringTable.Cache[4826] ?? StringTable.DecodeAndCache(4826, 129952, 21);

        public static string GetString4827() => StringTable.Cache[4827] ?? StringTable.DecodeAndCache(4827, 129973, 10);

        public static string GetString4828() => StringTable.Cache[4828] ?? StringTable.DecodeAndCache(4828, 129983, 19);

        /// <summary>
        /// GetString4828 through GetString4830 step by 19 each, and GetString4831 steps by 20. The
        /// chain goes 129983, 130002, 130021 and 130040, and then 130060 for GetString4832.
        /// </summary>
        public static string GetString4829() => StringTable.Cache[4829] ?? StringTable.DecodeAndCache(4829, 130002, 19);

        public static string GetString4830() => StringTable.Cache[4830] ?? StringTable.DecodeAndCache(4830, 130021, 19);

        public static string GetString4831() => StringTable.Cache[4831] ?? StringTable.DecodeAndCache(4831, 130040, 20);

        public static string GetString4832() => StringTable.Cache[4832] ?? StringTable.DecodeAndCache(4832, 130060, 32);

        public static string GetString4833() => StringTable.Cache[4833] ?? StringTable.DecodeAndCache(4833, 130092, 16);

        public static string GetString4834() => StringTable.Cache[4834] ?? StringTable.DecodeAndCache(4834, 130108, 28);

        public static string GetString4835() => StringTable.Cache[4835] ?? StringTable.DecodeAndCache(4835, 130136, 25);

        public static string GetString4836() => StringTable.Cache[4836] ?? StringTable.DecodeAndCache(4836, 130161, 33);

        public static string GetString4837() => StringTable.Cache[4837] ?? StringTable.DecodeAndCache(4837, 130194, 20);

        public static string GetString4838() => StringTable.Cache[4838] ?? StringTable.DecodeAndCache(4838, 130214, 28);

        public static string GetString4839() => StringTable.Cache[4839] ?? StringTable.DecodeAndCache(4839, 130242, 18);

        public static string GetString4840() => StringTable.Cache[4840] ?? StringTable.DecodeAndCache(4840, 130260, 23);

        public static string GetString4841() => StringTable.Cache[4841] ?? StringTable.DecodeAndCache(4841, 130283, 21);

        public static string GetString4842() => StringTable.Cache[4842] ?? StringTable.DecodeAndCache(4842, 130304, 23);

        public static string GetString4843() => StringTable.Cache[4843] ?? StringTable.DecodeAndCache(4843, 130327, 25);

        public static string GetString4844() => StringTable.Cache[4844] ?? StringTable.DecodeAndCache(4844, 130352, 12);

        /// <summary>
        /// GetString4845 through GetString4849 all pass 5. Their second arguments step 130364,
        /// 130369, 130374, 130379 and 130384, and reach 130389 at GetString4850. The running total
        /// at 130364 is 130364 − 128528 = 1836.
        /// </summary>
        public static string GetString4845() => StringTable.Cache[4845] ?? StringTable.DecodeAndCache(4845, 130364, 5);

        public static string GetString4846() => StringTable.Cache[4846] ?? StringTable.DecodeAndCache(4846, 130369, 5);

        public static string GetString4847() => StringTable.Cache[4847] ?? StringTable.DecodeAndCache(4847, 130374, 5);

        public static string GetString4848() => StringTable.Cache[4848] ?? StringTable.DecodeAndCache(4848, 130379, 5);

        public static string GetString4849() => StringTable.Cache[4849] ?? StringTable.DecodeAndCache(4849, 130384, 5);

        public static string GetString4850() => StringTable.Cache[4850] ?? StringTable.DecodeAndCache(4850, 130389, 9);

        public static string GetString4851() => StringTable.Cache[4851] ?? StringTable.DecodeAndCache(4851, 130398, 11);

        public static string GetString4852() => StringTable.Cache[4852] ?? StringTable.DecodeAndCache(4852, 130409, 9);

        public static string GetString4853() => StringTable.Cache[4853] ?? StringTable.DecodeAndCache(4853, 130418, 17);

        public static string GetString4854() => StringTable.Cache[4854] ?? StringTable.DecodeAndCache(4854, 130435, 12);

        public static string GetString4855() => StringTable.Cache[4855] ?? StringTable.DecodeAndCache(4855, 130447, 6);

        /// <summary>
        /// Two four-unit steps sit on either side of a fourteen-unit one. The chain goes 130453 + 4
        /// = 130457, then 130457 + 14 = 130471, then 130471 + 4 = 130475 at GetString4859.
        /// </summary>
        public static string GetString4856() => StringTable.Cache[4856] ?? StringTable.DecodeAndCache(4856, 130453, 4);

        public static string GetString4857() => StringTable.Cache[4857] ?? StringTable.DecodeAndCache(4857, 130457, 14);

        public static string GetString4858() => StringTable.Cache[4858] ?? StringTable.DecodeAndCache(4858, 130471, 4);

        public static string GetString4859() => StringTable.Cache[4859] ?? StringTable.DecodeAndCache(4859, 130475, 17);

        public static string GetString4860() => StringTable.Cache[4860] ?? StringTable.DecodeAndCache(4860, 130492, 23);

        public static string GetString4861() => StringTable.Cache[4861] ?? StringTable.DecodeAndCache(4861, 130515, 24);

        public static string GetString4862() => StringTable.Cache[4862] ?? StringTable.DecodeAndCache(4862, 130539, 35);

        public static string GetString4863() => StringTable.Cache[4863] ?? StringTable.DecodeAndCache(4863, 130574, 16);

        public static string GetString4864() => StringTable.Cache[4864] ?? StringTable.DecodeAndCache(4864, 130590, 43);

        public static string GetString4865() => StringTable.Cache[4865] ?? StringTable.DecodeAndCache(4865, 130633, 10);

        public static string GetString4866() => StringTable.Cache[4866] ?? StringTable.DecodeAndCache(4866, 130643, 7);

        public static string GetString4867() => StringTable.Cache[4867] ?? StringTable.DecodeAndCache(4867, 130650, 36);

        public static string GetString4868() => StringTable.Cache[4868] ?? StringTable.DecodeAndCache(4868, 130686, 15);

        public static string GetString4869() => StringTable.Cache[4869] ?? StringTable.DecodeAndCache(4869, 130701, 21);

        /// <summary>
        /// A step of 68 takes the chain from 130722 to 130790 for GetString4871. The running total
        /// at this point is 130722 − 128528 = 2194. That is the sum of all third arguments from
        /// GetString4729 up to GetString4869.
        /// </summary>
        public static string GetString4870() => StringTable.Cache[4870] ?? StringTable.DecodeAndCache(4870, 130722, 68);

        public static string GetString4871() => StringTable.Cache[4871] ?? StringTable.DecodeAndCache(4871, 130790, 18);

        public static string GetString4872() => StringTable.Cache[4872] ?? StringTable.DecodeAndCache(4872, 130808, 20);

        public static string GetString4873() => StringTable.Cache[4873] ?? StringTable.DecodeAndCache(4873, 130828, 18);

        /// <summary>
        /// From here the third arguments grow larger. This call's 31 reaches 130877, and the next
        /// steps of 54, 38, 41 and 48 carry the chain to 131058 at GetString4879.
        /// </summary>
        public static string GetString4874() => StringTable.Cache[4874] ?? StringTable.DecodeAndCache(4874, 130846, 31);

        public static string GetString4875() => StringTable.Cache[4875] ?? StringTable.DecodeAndCache(4875, 130877, 54);

        public static string GetString4876() => StringTable.Cache[4876] ?? StringTable.DecodeAndCache(4876, 130931, 38);

        public static string GetString4877() => StringTable.Cache[4877] ?? StringTable.DecodeAndCache(4877, 130969, 41);

        public static string GetString4878() => StringTable.Cache[4878] ?? StringTable.DecodeAndCache(4878, 131010, 48);

        public static string GetString4879() => StringTable.Cache[4879] ?? StringTable.DecodeAndCache(4879, 131058, 25);

        public static string GetString4880() => StringTable.Cache[4880] ?? StringTable.DecodeAndCache(4880, 131083, 30);

        public static string GetString4881() => StringTable.Cache[4881] ?? StringTable.DecodeAndCache(4881, 131113, 26);

        public static string GetString4882() => StringTable.Cache[4882] ?? StringTable.DecodeAndCache(4882, 131139, 19);

        public static string GetString4883() => StringTable.Cache[4883] ?? StringTable.DecodeAndCache(4883, 131158, 18);

        public static string GetString4884() => StringTable.Cache[4884] ?? StringTable.DecodeAndCache(4884, 131176, 20);

        public static string GetString4885() => StringTable.Cache[4885] ?? StringTable.DecodeAndCache(4885, 131196, 18);

        public static string GetString4886() => StringTable.Cache[4886] ?? StringTable.DecodeAndCache(4886, 131214, 43);

        public static string GetString4887() => StringTable.Cache[4887] ?? StringTable.DecodeAndCache(4887, 131257, 23);

        /// <summary>
        /// Here 131280 + 55 = 131335 for GetString4889. The running total up to this accessor's
        /// second argument is 131280 − 128528 = 2752.
        /// </summary>
        public static string GetString4888() => StringTable.Cache[4888] ?? StringTable.DecodeAndCache(4888, 131280, 55);

        public static string GetString4889() => StringTable.Cache[4889] ?? StringTable.DecodeAndCache(4889, 131335, 17);

        public static string GetString4890() => StringTable.Cache[4890] ?? StringTable.DecodeAndCache(4890, 131352, 50);

        public static string GetString4891() => StringTable.Cache[4891] ?? StringTable.DecodeAndCache(4891, 131402, 30);

        public static string GetString4892() => StringTable.Cache[4892] ?? StringTable.DecodeAndCache(4892, 131432, 25);

        public static string GetString4893() => StringTable.Cache[4893] ?? StringTable.DecodeAndCache(4893, 131457, 23);

        public static string GetString4894() => StringTable.Cache[4894] ?? StringTable.DecodeAndCache(4894, 131480, 41);

        public static string GetString4895() => StringTable.Cache[4895] ?? StringTable.DecodeAndCache(4895, 131521, 49);

        public static string GetString4896() => StringTable.Cache[4896] ?? StringTable.DecodeAndCache(4896, 131570, 23);

        public static string GetString4897() => StringTable.Cache[4897] ?? StringTable.DecodeAndCache(4897, 131593, 22);

        public static string GetString4898() => StringTable.Cache[4898] ?? StringTable.DecodeAndCache(4898, 131615, 15);

        public static string GetString4899() => StringTable.Cache[4899] ?? StringTable.DecodeAndCache(4899, 131630, 36);

        /// <summary>
        /// This is the largest third argument in the range, 189. It moves the chain from 131666 to
        /// 131855, exactly the second argument of GetString4901. The running total before it is
        /// 131666 − 128528 = 3138. Large and small entries are reached the same way: a null check
        /// on their own slot, then DecodeAndCache only while that slot is null.
        /// </summary>
        public static string GetString4900() => StringTable.Cache[4900] ?? StringTable.DecodeAndCache(4900, 131666, 189);

        public static string GetString4901() => StringTable.Cache[4901] ?? StringTable.DecodeAndCache(4901, 131855, 6);

        public static string GetString4902() => StringTable.Cache[4902] ?? StringTable.DecodeAndCache(4902, 131861, 25);

        public static string GetString4903() => StringTable.Cache[4903] ?? StringTable.DecodeAndCache(4903, 131886, 21);

        public static string GetString4904() => StringTable.Cache[4904] ?? StringTable.DecodeAndCache(4904, 131907, 18);

        public static string GetString4905() => StringTable.Cache[4905] ?? StringTable.DecodeAndCache(4905, 131925, 18);

        public static string GetString4906() => StringTable.Cache[4906] ?? StringTable.DecodeAndCache(4906, 131943, 20);

        public static string GetString4907() => StringTable.Cache[4907] ?? StringTable.DecodeAndCache(4907, 131963, 24);

        /// <summary>
        /// The third argument is 2 here, giving 131987 + 2 = 131989 for GetString4909.
        /// GetString4907 ends its step at 131987 (131963 + 24), so this short entry fills the two
        /// units between it and GetString4909.
        /// </summary>
        public static string GetString4908() => StringTable.Cache[4908] ?? StringTable.DecodeAndCache(4908, 131987, 2);

        public static string GetString4909() => StringTable.Cache[4909] ?? StringTable.DecodeAndCache(4909, 131989, 26);

        public static string GetString4910() => StringTable.Cache[4910] ?? StringTable.DecodeAndCache(4910, 132015, 29);

        public static string GetString4911() => StringTable.Cache[4911] ?? StringTable.DecodeAndCache(4911, 132044, 11);

        public static string GetString4912() => StringTable.Cache[4912] ?? StringTable.DecodeAndCache(4912, 132055, 19);

        public static string GetString4913() => StringTable.Cache[4913] ?? StringTable.DecodeAndCache(4913, 132074, 15);

        public static string GetString4914() => StringTable.Cache[4914] ?? StringTable.DecodeAndCache(4914, 132089, 6);

        public static string GetString4915() => StringTable.Cache[4915] ?? StringTable.DecodeAndCache(4915, 132095, 7);

        public static string GetString4916() => StringTable.Cache[4916] ?? StringTable.DecodeAndCache(4916, 132102, 5);

        public static string GetString4917() => StringTable.Cache[4917] ?? StringTable.DecodeAndCache(4917, 132107, 8);

        public static string GetString4918() => StringTable.Cache[4918] ?? StringTable.DecodeAndCache(4918, 132115, 26);

        public static string GetString4919() => StringTable.Cache[4919] ?? StringTable.DecodeAndCache(4919, 132141, 11);

        public static string GetString4920() => StringTable.Cache[4920] ?? StringTable.DecodeAndCache(4920, 132152, 5);

        public static string GetString4921() => StringTable.Cache[4921] ?? StringTable.DecodeAndCache(4921, 132157, 27);

        public static string GetString4922() => StringTable.Cache[4922] ?? StringTable.DecodeAndCache(4922, 132184, 11);

        public static string GetString4923() => StringTable.Cache[4923] ?? StringTable.DecodeAndCache(4923, 132195, 14);

        public static string GetString4924() => StringTable.Cache[4924] ?? StringTable.DecodeAndCache(4924, 132209, 17);

        public static string GetString4925() => StringTable.Cache[4925] ?? StringTable.DecodeAndCache(4925, 132226, 16);

        public static string GetString4926() => StringTable.Cache[4926] ?? StringTable.DecodeAndCache(4926, 132242, 17);

        public static string GetString4927() => StringTable.Cache[4927] ?? StringTable.DecodeAndCache(4927, 132259, 6);

        public static string GetString4928() => StringTable.Cache[4928] ?? StringTable.DecodeAndCache(4928, 132265, 24);

        public static string GetString4929() => StringTable.Cache[4929] ?? StringTable.DecodeAndCache(4929, 132289, 5);

        public static string GetString4930() => StringTable.Cache[4930] ?? StringTable.DecodeAndCache(4930, 132294, 4);

        public static string GetString4931() => StringTable.Cache[4931] ?? StringTable.DecodeAndCache(4931, 132298, 45);

        public static string GetString4932() => StringTable.Cache[4932] ?? StringTable.DecodeAndCache(4932, 132343, 8);

        public static string GetString4933() => StringTable.Cache[4933] ?? StringTable.DecodeAndCache(4933, 132351, 20);

        public static string GetString4934() => StringTable.Cache[4934] ?? StringTable.DecodeAndCache(4934, 132371, 25);

        public static string GetString4935() => StringTable.Cache[4935] ?? StringTable.DecodeAndCache(4935, 132396, 25);

        /// <summary>
        /// GetString4936, GetString4937 and GetString4938 take three equal steps of 3. The chain
        /// goes from 132421 through 132424 and 132427 to 132430 at GetString4939.
        /// </summary>
        public static string GetString4936() => StringTable.Cache[4936] ?? StringTable.DecodeAndCache(4936, 132421, 3);

        public static string GetString4937() => StringTable.Cache[4937] ?? StringTable.DecodeAndCache(4937, 132424, 3);

        public static string GetString4938() => StringTable.Cache[4938] ?? StringTable.DecodeAndCache(4938, 132427, 3);

        public static string GetString4939() => StringTable.Cache[4939] ?? StringTable.DecodeAndCache(4939, 132430, 22);

        public static string GetString4940() => StringTable.Cache[4940] ?? StringTable.DecodeAndCache(4940, 132452, 18);

        public static string GetString4941() => StringTable.Cache[4941] ?? StringTable.DecodeAndCache(4941, 132470, 8);

        public static string GetString4942() => StringTable.Cache[4942] ?? StringTable.DecodeAndCache(4942, 132478, 31);

        public static string GetString4943() => StringTable.Cache[4943] ?? StringTable.DecodeAndCache(4943, 132509, 5);

        public static string GetString4944() => StringTable.Cache[4944] ?? StringTable.DecodeAndCache(4944, 132514, 8);

        public static string GetString4945() => StringTable.Cache[4945] ?? StringTable.DecodeAndCache(4945, 132522, 16);

        public static string GetString4946() => StringTable.Cache[4946] ?? StringTable.DecodeAndCache(4946, 132538, 8);

        public static string GetString4947() => StringTable.Cache[4947] ?? StringTable.DecodeAndCache(4947, 132546, 9);

        /// <summary>
        /// A step of 58 sits between two short neighbours. GetString4947 adds 9 to reach 132555,
        /// this accessor adds 58 to reach 132613, and GetString4949 then adds 7.
        /// </summary>
        public static string GetString4948() => StringTable.Cache[4948] ?? StringTable.DecodeAndCache(4948, 132555, 58);

        public static string GetString4949() => StringTable.Cache[4949] ?? StringTable.DecodeAndCache(4949, 132613, 7);

        public static string GetString4950() => StringTable.Cache[4950] ?? StringTable.DecodeAndCache(4950, 132620, 33);

        public static string GetString4951() => StringTable.Cache[4951] ?? StringTable.DecodeAndCache(4951, 132653, 7);

        public static string GetString4952() => StringTable.Cache[4952] ?? StringTable.DecodeAndCache(4952, 132660, 38);

        /// <summary>
        /// A step of 70 takes the chain from 132698 to 132768. From GetString4954 through
        /// GetString4965 every third argument lies between 32 and 59. Consecutive second arguments
        /// in that stretch are therefore much further apart than in the first part of the range.
        /// </summary>
        public static string GetString4953() => StringTable.Cache[4953] ?? StringTable.DecodeAndCache(4953, 132698, 70);

        public static string GetString4954() => StringTable.Cache[4954] ?? StringTable.DecodeAndCache(4954, 132768, 42);

        public static string GetString4955() => StringTable.Cache[4955] ?? StringTable.DecodeAndCache(4955, 132810, 43);

        public static string GetString4956() => StringTable.Cache[4956] ?? StringTable.DecodeAndCache(4956, 132853, 38);

        public static string GetString4957() => StringTable.Cache[4957] ?? StringTable.DecodeAndCache(4957, 132891, 34);

        public static string GetString4958() => StringTable.Cache[4958] ?? StringTable.DecodeAndCache(4958, 132925, 44);

        public static string GetString4959() => StringTable.Cache[4959] ?? StringTable.DecodeAndCache(4959, 132969, 32);

        public static string GetString4960() => StringTable.Cache[4960] ?? StringTable.DecodeAndCache(4960, 133001, 38);

        public static string GetString4961() => StringTable.Cache[4961] ?? StringTable.DecodeAndCache(4961, 133039, 55);

        public static string GetString4962() => StringTable.Cache[4962] ?? StringTable.DecodeAndCache(4962, 133094, 58);

        public static string GetString4963() => StringTable.Cache[4963] ?? StringTable.DecodeAndCache(4963, 133152, 44);

        public static string GetString4964() => StringTable.Cache[4964] ?? StringTable.DecodeAndCache(4964, 133196, 44);

        public static string GetString4965() => StringTable.Cache[4965] ?? StringTable.DecodeAndCache(4965, 133240, 59);

        public static string GetString4966() => StringTable.Cache[4966] ?? StringTable.DecodeAndCache(4966, 133299, 23);

        /// <summary>
        /// This short entry sits between two long ones. GetString4966 finishes its step at 133322,
        /// this accessor adds 6 to reach 133328, and GetString4968 then adds 39.
        /// </summary>
        public static string GetString4967() => StringTable.Cache[4967] ?? StringTable.DecodeAndCache(4967, 133322, 6);

        public static string GetString4968() => StringTable.Cache[4968] ?? StringTable.DecodeAndCache(4968, 133328, 39);

        public static string GetString4969() => StringTable.Cache[4969] ?? StringTable.DecodeAndCache(4969, 133367, 40);

        public static string GetString4970() => StringTable.Cache[4970] ?? StringTable.DecodeAndCache(4970, 133407, 30);

        public static string GetString4971() => StringTable.Cache[4971] ?? StringTable.DecodeAndCache(4971, 133437, 33);

        public static string GetString4972() => StringTable.Cache[4972] ?? StringTable.DecodeAndCache(4972, 133470, 29);

        public static string GetString4973() => StringTable.Cache[4973] ?? StringTable.DecodeAndCache(4973, 133499, 36);

        public static string GetString4974() => StringTable.Cache[4974] ?? StringTable.DecodeAndCache(4974, 133535, 30);

        public static string GetString4975() => StringTable.Cache[4975] ?? StringTable.DecodeAndCache(4975, 133565, 21);

        public static string GetString4976() => StringTable.Cache[4976] ?? StringTable.DecodeAndCache(4976, 133586, 17);

        public static string GetString4977() => StringTable.Cache[4977] ?? StringTable.DecodeAndCache(4977, 133603, 41);

        public static string GetString4978() => StringTable.Cache[4978] ?? StringTable.DecodeAndCache(4978, 133644, 12);

        public static string GetString4979() => StringTable.Cache[4979] ?? StringTable.DecodeAndCache(4979, 133656, 16);

        public static string GetString4980() => StringTable.Cache[4980] ?? StringTable.DecodeAndCache(4980, 133672, 10);

        public static string GetString4981() => StringTable.Cache[4981] ?? StringTable.DecodeAndCache(4981, 133682, 28);

        public static string GetString4982() => StringTable.Cache[4982] ?? StringTable.DecodeAndCache(4982, 133710, 28);

        public static string GetString4983() => StringTable.Cache[4983] ?? StringTable.DecodeAndCache(4983, 133738, 10);

        public static string GetString4984() => StringTable.Cache[4984] ?? StringTable.DecodeAndCache(4984, 133748, 25);

        public static string GetString4985() => StringTable.Cache[4985] ?? StringTable.DecodeAndCache(4985, 133773, 9);

        public static string GetString4986() => StringTable.Cache[4986] ?? StringTable.DecodeAndCache(4986, 133782, 12);

        public static string GetString4987() => StringTable.Cache[4987] ?? StringTable.DecodeAndCache(4987, 133794, 7);

        public static string GetString4988() => StringTable.Cache[4988] ?? StringTable.DecodeAndCache(4988, 133801, 31);

        /// <summary>
        /// GetString4989 and GetString4990 both pass 63. So 133832 + 63 = 133895, and 133895 + 63 =
        /// 133958, the second argument of GetString4991.
        /// </summary>
        public static string GetString4989() => StringTable.Cache[4989] ?? StringTable.DecodeAndCache(4989, 133832, 63);

        public static string GetString4990() => StringTable.Cache[4990] ?? StringTable.DecodeAndCache(4990, 133895, 63);

        public static string GetString4991() => StringTable.Cache[4991] ?? StringTable.DecodeAndCache(4991, 133958, 9);

        public static string GetString4992() => StringTable.Cache[4992] ?? StringTable.DecodeAndCache(4992, 133967, 14);

        public static string GetString4993() => StringTable.Cache[4993] ?? StringTable.DecodeAndCache(4993, 133981, 7);

        public static string GetString4994() => StringTable.Cache[4994] ?? StringTable.DecodeAndCache(4994, 133988, 15);

        public static string GetString4995() => StringTable.Cache[4995] ?? StringTable.DecodeAndCache(4995, 134003, 26);

        public static string GetString4996() => StringTable.Cache[4996] ?? StringTable.DecodeAndCache(4996, 134029, 21);

        public static string GetString4997() => StringTable.Cache[4997] ?? StringTable.DecodeAndCache(4997, 134050, 14);

        public static string GetString4998() => StringTable.Cache[4998] ?? StringTable.DecodeAndCache(4998, 134064, 14);

        public static string GetString4999() => StringTable.Cache[4999] ?? StringTable.DecodeAndCache(4999, 134078, 34);

        /// <summary>
        /// The numbering passes 5000 here with no change in the accessor's form. The chain
        /// continues as 134112 + 21 = 134133 for GetString5001. The total covered from 128528 up to
        /// this accessor's second argument is 134112 − 128528 = 5584.
        /// </summary>
        public static string GetString5000() => StringTable.Cache[5000] ?? StringTable.DecodeAndCache(5000, 134112, 21);

        public static string GetString5001() => StringTable.Cache[5001] ?? StringTable.DecodeAndCache(5001, 134133, 17);

        public static string GetString5002() => StringTable.Cache[5002] ?? StringTable.DecodeAndCache(5002, 134150, 23);

        public static string GetString5003() => StringTable.Cache[5003] ?? StringTable.DecodeAndCache(5003, 134173, 38);

        public static string GetString5004() => StringTable.Cache[5004] ?? StringTable.DecodeAndCache(5004, 134211, 26);

        public static string GetString5005() => StringTable.Cache[5005] ?? StringTable.DecodeAndCache(5005, 134237, 26);

        public static string GetString5006() => StringTable.Cache[5006] ?? StringTable.DecodeAndCache(5006, 134263, 31);

        public static string GetString5007() => StringTable.Cache[5007] ?? StringTable.DecodeAndCache(5007, 134294, 40);

        public static string GetString5008() => StringTable.Cache[5008] ?? StringTable.DecodeAndCache(5008, 134334, 33);

        public static string GetString5009() => StringTable.Cache[5009] ?? StringTable.DecodeAndCache(5009, 134367, 22);

        public static string GetString5010() => StringTable.Cache[5010] ?? StringTable.DecodeAndCache(5010, 134389, 33);

        public static string GetString5011() => StringTable.Cache[5011] ?? StringTable.DecodeAndCache(5011, 134422, 16);

        /// <summary>
        /// Here 134438 + 52 = 134490 for GetString5013. The running total at this accessor is
        /// 134438 − 128528 = 5910, so a little under two thirds of the range's whole span lies
        /// before it.
        /// </summary>
        public static string GetString5012() => StringTable.Cache[5012] ?? StringTable.DecodeAndCache(5012, 134438, 52);

        public static string GetString5013() => StringTable.Cache[5013] ?? StringTable.DecodeAndCache(5013, 134490, 35);

        public static string GetString5014() => StringTable.Cache[5014] ?? StringTable.DecodeAndCache(5014, 134525, 20);

        public static string GetString5015() => StringTable.Cache[5015] ?? StringTable.DecodeAndCache(5015, 134545, 22);

        public static string GetString5016() => StringTable.Cache[5016] ?? StringTable.DecodeAndCache(5016, 134567, 7);

        public static string GetString5017() => StringTable.Cache[5017] ?? StringTable.DecodeAndCache(5017, 134574, 32);

        public static string GetString5018() => StringTable.Cache[5018] ?? StringTable.DecodeAndCache(5018, 134606, 49);

        public static string GetString5019() => StringTable.Cache[5019] ?? StringTable.DecodeAndCache(5019, 134655, 53);

        public static string GetString5020() => StringTable.Cache[5020] ?? StringTable.DecodeAndCache(5020, 134708, 40);

        public static string GetString5021() => StringTable.Cache[5021] ?? StringTable.DecodeAndCache(5021, 134748, 41);

        public static string GetString5022() => StringTable.Cache[5022] ?? StringTable.DecodeAndCache(5022, 134789, 35);

        public static string GetString5023() => StringTable.Cache[5023] ?? StringTable.DecodeAndCache(5023, 134824, 43);

        public static string GetString5024() => StringTable.Cache[5024] ?? StringTable.DecodeAndCache(5024, 134867, 25);

        public static string GetString5025() => StringTable.Cache[5025] ?? StringTable.DecodeAndCache(5025, 134892, 45);

        public static string GetString5026() => StringTable.Cache[5026] ?? StringTable.DecodeAndCache(5026, 134937, 28);

        /// <summary>
        /// Here 134965 + 47 = 135012. GetString5028 follows with a step of 15 to 135027, and
        /// GetString5029 then adds 41 to reach 135068.
        /// </summary>
        public static string GetString5027() => StringTable.Cache[5027] ?? StringTable.DecodeAndCache(5027, 134965, 47);

        public static string GetString5028() => StringTable.Cache[5028] ?? StringTable.DecodeAndCache(5028, 135012, 15);

        public static string GetString5029() => StringTable.Cache[5029] ?? StringTable.DecodeAndCache(5029, 135027, 41);

        public static string GetString5030() => StringTable.Cache[5030] ?? StringTable.DecodeAndCache(5030, 135068, 27);

        public static string GetString5031() => StringTable.Cache[5031] ?? StringTable.DecodeAndCache(5031, 135095, 10);

        public static string GetString5032() => StringTable.Cache[5032] ?? StringTable.DecodeAndCache(5032, 135105, 19);

        public static string GetString5033() => StringTable.Cache[5033] ?? StringTable.DecodeAndCache(5033, 135124, 44);

        public static string GetString5034() => StringTable.Cache[5034] ?? StringTable.DecodeAndCache(5034, 135168, 20);

        /// <summary>
        /// This is the second-largest third argument in the range, 73: 135188 + 73 = 135261 for
        /// GetString5036. Only GetString4900, with 189, steps further.
        /// </summary>
        public static string GetString5035() => StringTable.Cache[5035] ?? StringTable.DecodeAndCache(5035, 135188, 73);

        public static string GetString5036() => StringTable.Cache[5036] ?? StringTable.DecodeAndCache(5036, 135261, 53);

        public static string GetString5037() => StringTable.Cache[5037] ?? StringTable.DecodeAndCache(5037, 135314, 38);

        public static string GetString5038() => StringTable.Cache[5038] ?? StringTable.DecodeAndCache(5038, 135352, 26);

        public static string GetString5039() => StringTable.Cache[5039] ?? StringTable.DecodeAndCache(5039, 135378, 45);

        public static string GetString5040() => StringTable.Cache[5040] ?? StringTable.DecodeAndCache(5040, 135423, 26);

        public static string GetString5041() => StringTable.Cache[5041] ?? StringTable.DecodeAndCache(5041, 135449, 50);

        public static string GetString5042() => StringTable.Cache[5042] ?? StringTable.DecodeAndCache(5042, 135499, 37);

        public static string GetString5043() => StringTable.Cache[5043] ?? StringTable.DecodeAndCache(5043, 135536, 42);

        public static string GetString5044() => StringTable.Cache[5044] ?? StringTable.DecodeAndCache(5044, 135578, 23);

        public static string GetString5045() => StringTable.Cache[5045] ?? StringTable.DecodeAndCache(5045, 135601, 53);

        public static string GetString5046() => StringTable.Cache[5046] ?? StringTable.DecodeAndCache(5046, 135654, 45);

        public static string GetString5047() => StringTable.Cache[5047] ?? StringTable.DecodeAndCache(5047, 135699, 25);

        public static string GetString5048() => StringTable.Cache[5048] ?? StringTable.DecodeAndCache(5048, 135724, 31);

        public static string GetString5049() => StringTable.Cache[5049] ?? StringTable.DecodeAndCache(5049, 135755, 50);

        public static string GetString5050() => StringTable.Cache[5050] ?? StringTable.DecodeAndCache(5050, 135805, 51);

        public static string GetString5051() => StringTable.Cache[5051] ?? StringTable.DecodeAndCache(5051, 135856, 40);

        public static string GetString5052() => StringTable.Cache[5052] ?? StringTable.DecodeAndCache(5052, 135896, 31);

        public static string GetString5053() => StringTable.Cache[5053] ?? StringTable.DecodeAndCache(5053, 135927, 28);

        public static string GetString5054() => StringTable.Cache[5054] ?? StringTable.DecodeAndCache(5054, 135955, 51);

        public static string GetString5055() => StringTable.Cache[5055] ?? StringTable.DecodeAndCache(5055, 136006, 21);

        public static string GetString5056() => StringTable.Cache[5056] ?? StringTable.DecodeAndCache(5056, 136027, 35);

        public static string GetString5057() => StringTable.Cache[5057] ?? StringTable.DecodeAndCache(5057, 136062, 34);

        public static string GetString5058() => StringTable.Cache[5058] ?? StringTable.DecodeAndCache(5058, 136096, 27);

        public static string GetString5059() => StringTable.Cache[5059] ?? StringTable.DecodeAndCache(5059, 136123, 22);

        public static string GetString5060() => StringTable.Cache[5060] ?? StringTable.DecodeAndCache(5060, 136145, 36);

        public static string GetString5061() => StringTable.Cache[5061] ?? StringTable.DecodeAndCache(5061, 136181, 35);

        public static string GetString5062() => StringTable.Cache[5062] ?? StringTable.DecodeAndCache(5062, 136216, 31);

        public static string GetString5063() => StringTable.Cache[5063] ?? StringTable.DecodeAndCache(5063, 136247, 42);

        public static string GetString5064() => StringTable.Cache[5064] ?? StringTable.DecodeAndCache(5064, 136289, 47);

        public static string GetString5065() => StringTable.Cache[5065] ?? StringTable.DecodeAndCache(5065, 136336, 24);

        public static string GetString5066() => StringTable.Cache[5066] ?? StringTable.DecodeAndCache(5066, 136360, 22);

        public static string GetString5067() => StringTable.Cache[5067] ?? StringTable.DecodeAndCache(5067, 136382, 20);

        public static string GetString5068() => StringTable.Cache[5068] ?? StringTable.DecodeAndCache(5068, 136402, 25);

        public static string GetString5069() => StringTable.Cache[5069] ?? StringTable.DecodeAndCache(5069, 136427, 21);

        public static string GetString5070() => StringTable.Cache[5070] ?? StringTable.DecodeAndCache(5070, 136448, 23);

        /// <summary>
        /// GetString5071 and GetString5072 each pass 48. So 136471 + 48 = 136519, and 136519 + 48 =
        /// 136567, the second argument of GetString5073.
        /// </summary>
        public static string GetString5071() => StringTable.Cache[5071] ?? StringTable.DecodeAndCache(5071, 136471, 48);

        public static string GetString5072() => StringTable.Cache[5072] ?? StringTable.DecodeAndCache(5072, 136519, 48);

        public static string GetString5073() => StringTable.Cache[5073] ?? StringTable.DecodeAndCache(5073, 136567, 33);

        public static string GetString5074() => StringTable.Cache[5074] ?? StringTable.DecodeAndCache(5074, 136600, 37);

        public static string GetString5075() => StringTable.Cache[5075] ?? StringTable.DecodeAndCache(5075, 136637, 33);

        public static string GetString5076() => StringTable.Cache[5076] ?? StringTable.DecodeAndCache(5076, 136670, 29);

        public static string GetString5077() => StringTable.Cache[5077] ?? StringTable.DecodeAndCache(5077, 136699, 39);

        /// <summary>
        /// The third argument is 62 again, as in GetString4823: 136738 + 62 = 136800. Equal third
        /// arguments in distant accessors have no link to each other. Each accessor still uses only
        /// its own number for the slot and the first argument.
        /// </summary>
        public static string GetString5078() => StringTable.Cache[5078] ?? StringTable.DecodeAndCache(5078, 136738, 62);

        public static string GetString5079() => StringTable.Cache[5079] ?? StringTable.DecodeAndCache(5079, 136800, 36);

        public static string GetString5080() => StringTable.Cache[5080] ?? StringTable.DecodeAndCache(5080, 136836, 46);

        public static string GetString5081() => StringTable.Cache[5081] ?? StringTable.DecodeAndCache(5081, 136882, 62);

        public static string GetString5082() => StringTable.Cache[5082] ?? StringTable.DecodeAndCache(5082, 136944, 50);

        public static string GetString5083() => StringTable.Cache[5083] ?? StringTable.DecodeAndCache(5083, 136994, 61);

        public static string GetString5084() => StringTable.Cache[5084] ?? StringTable.DecodeAndCache(5084, 137055, 22);

        public static string GetString5085() => StringTable.Cache[5085] ?? StringTable.DecodeAndCache(5085, 137077, 57);

        public static string GetString5086() => StringTable.Cache[5086] ?? StringTable.DecodeAndCache(5086, 137134, 25);

        public static string GetString5087() => StringTable.Cache[5087] ?? StringTable.DecodeAndCache(5087, 137159, 23);

        public static string GetString5088() => StringTable.Cache[5088] ?? StringTable.DecodeAndCache(5088, 137182, 37);

        public static string GetString5089() => StringTable.Cache[5089] ?? StringTable.DecodeAndCache(5089, 137219, 27);

        public static string GetString5090() => StringTable.Cache[5090] ?? StringTable.DecodeAndCache(5090, 137246, 25);

        public static string GetString5091() => StringTable.Cache[5091] ?? StringTable.DecodeAndCache(5091, 137271, 20);

        public static string GetString5092() => StringTable.Cache[5092] ?? StringTable.DecodeAndCache(5092, 137291, 29);

        public static string GetString5093() => StringTable.Cache[5093] ?? StringTable.DecodeAndCache(5093, 137320, 41);

        public static string GetString5094() => StringTable.Cache[5094] ?? StringTable.DecodeAndCache(5094, 137361, 34);

        public static string GetString5095() => StringTable.Cache[5095] ?? StringTable.DecodeAndCache(5095, 137395, 43);

        public static string GetString5096() => StringTable.Cache[5096] ?? StringTable.DecodeAndCache(5096, 137438, 31);

        /// <summary>
        /// After a stretch where most third arguments are above 20, GetString5097 to GetString5099
        /// step by only 6, 10 and 9. The chain goes 137469, 137475 and 137485, and then 137494 for
        /// GetString5100.
        /// </summary>
        public static string GetString5097() => StringTable.Cache[5097] ?? StringTable.DecodeAndCache(5097, 137469, 6);

        public static string GetString5098() => StringTable.Cache[5098] ?? StringTable.DecodeAndCache(5098, 137475, 10);

        public static string GetString5099() => StringTable.Cache[5099] ?? StringTable.DecodeAndCache(5099, 137485, 9);

        /// <summary>
        /// GetString5100 and GetString5101 both pass 46. So 137494 + 46 = 137540, and 137540 + 46 =
        /// 137586 for GetString5102.
        /// </summary>
        public static string GetString5100() => StringTable.Cache[5100] ?? StringTable.DecodeAndCache(5100, 137494, 46);

        public static string GetString5101() => StringTable.Cache[5101] ?? StringTable.DecodeAndCache(5101, 137540, 46);

        public static string GetString5102() => StringTable.Cache[5102] ?? StringTable.DecodeAndCache(5102, 137586, 30);

        public static string GetString5103() => StringTable.Cache[5103] ?? StringTable.DecodeAndCache(5103, 137616, 44);

        public static string GetString5104() => StringTable.Cache[5104] ?? StringTable.DecodeAndCache(5104, 137660, 5);

        public static string GetString5105() => StringTable.Cache[5105] ?? StringTable.DecodeAndCache(5105, 137665, 5);

        public static string GetString5106() => StringTable.Cache[5106] ?? StringTable.DecodeAndCache(5106, 137670, 2);

        /// <summary>
        /// This is one of the two smallest steps in the range, a third argument of 1, moving the
        /// chain from 137672 to 137673. GetString5110 is the other, moving it from 137683 to
        /// 137684.
        /// </summary>
        public static string GetString5107() => StringTable.Cache[5107] ?? StringTable.DecodeAndCache(5107, 137672, 1);

        public static string GetString5108() => StringTable.Cache[5108] ?? StringTable.DecodeAndCache(5108, 137673, 6);

        public static string GetString5109() => StringTable.Cache[5109] ?? StringTable.DecodeAndCache(5109, 137679, 4);

        public static string GetString5110() => StringTable.Cache[5110] ?? StringTable.DecodeAndCache(5110, 137683, 1);

        /// <summary>
        /// Before this accessor, GetString5104 to GetString5110 add 5 + 5 + 2 + 1 + 6 + 4 + 1 = 24.
        /// That leaves the chain at 137660 + 24 = 137684, and this accessor then adds 43 to reach
        /// 137727.
        /// </summary>
        public static string GetString5111() => StringTable.Cache[5111] ?? StringTable.DecodeAndCache(5111, 137684, 43);

        public static string GetString5112() => StringTable.Cache[5112] ?? StringTable.DecodeAndCache(5112, 137727, 54);

        public static string GetString5113() => StringTable.Cache[5113] ?? StringTable.DecodeAndCache(5113, 137781, 21);

        public static string GetString5114() => StringTable.Cache[5114] ?? StringTable.DecodeAndCache(5114, 137802, 23);

        /// <summary>
        /// GetString5114 and GetString5115 both pass 23. The chain steps from 137802 to 137825 and
        /// from 137825 to 137848.
        /// </summary>
        public static string GetString5115() => StringTable.Cache[5115] ?? StringTable.DecodeAndCache(5115, 137825, 23);

        public static string GetString5116() => StringTable.Cache[5116] ?? StringTable.DecodeAndCache(5116, 137848, 25);

        public static string GetString5117() => StringTable.Cache[5117] ?? StringTable.DecodeAndCache(5117, 137873, 21);

        public static string GetString5118() => StringTable.Cache[5118] ?? StringTable.DecodeAndCache(5118, 137894, 31);

        /// <summary>
        /// This is the last accessor of the range: 137925 + 24 = 137949 closes the chain. So the
        /// 391 accessors from GetString4729 to GetString5119 together cover 137949 − 128528 = 9421,
        /// which is also the sum of all their third arguments.
        /// </summary>
        public static string GetString5119() => StringTable.Cache[5119] ?? StringTable.DecodeAndCache(5119, 137925, 24);
    }
}
