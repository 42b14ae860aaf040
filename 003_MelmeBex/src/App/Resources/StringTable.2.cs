/*
 * Serves one string per table index from 5902 to 6292: each accessor returns the value in slot n
 * of the shared Cache, and only when that slot is null does it call DecodeAndCache with the same
 * index, a start and a count. Each accessor is a single null-coalescing expression. A hit costs
 * one indexer read, and a miss passes the whole lookup to DecodeAndCache, whose result is returned
 * unchanged. The start and count pairs tile one continuous range: each start equals the previous
 * start plus the previous count, from 161855 up to 167225. The method suffix, the Cache index and
 * the first argument are always the same number, so any accessor can be checked against its
 * neighbours by arithmetic alone.
 */
using System;

namespace App.Resources {
    internal partial class StringTable {
        /// <summary>
        /// Slot 5902 is read first. Because ?? evaluates its right side only when the left side is
        /// null, DecodeAndCache(5902, 161855, 21) runs only on a miss. The run covers 161855
        /// through 161875, since 161855 + 21 = 161876, which is the start passed by 5903.
        /// </summary>
        public static global::System.String GetCachedString5902() => global::App.Resources.StringTable.Cache[5902] ?? global::App.Resources.StringTable.DecodeAndCache(5902, 161855, 21);
        /// <summary>
        /// The 8-unit run starting at 161876 ends where 5904 begins: 161876 + 8 = 161884. Each
        /// start equals the previous start plus the previous count, which is what keeps the runs
        /// side by side with no gap and no overlap.
        /// </summary>
        public static global::System.String GetCachedString5903() => global::App.Resources.StringTable.Cache[5903] ?? global::App.Resources.StringTable.DecodeAndCache(5903, 161876, 8);
        public static global::System.String GetCachedString5904() => global::App.Resources.StringTable.Cache[5904] ?? global::App.Resources.StringTable.DecodeAndCache(5904, 161884, 14);
        /// <summary>
        /// At 71 units this is the longest count in the table, and it follows the same rule: 161898
        /// + 71 = 161969, the start used by 5906.
        /// </summary>
        public static global::System.String GetCachedString5905() => global::App.Resources.StringTable.Cache[5905] ?? global::App.Resources.StringTable.DecodeAndCache(5905, 161898, 71);
        public static global::System.String GetCachedString5906() => global::App.Resources.StringTable.Cache[5906] ?? global::App.Resources.StringTable.DecodeAndCache(5906, 161969, 15);
        /// <summary>
        /// The index appears three times here, as method suffix, Cache slot and first argument, and
        /// it is 5907 in all three. If the first argument differed, the accessor would test one
        /// slot but pass another index to DecodeAndCache. The run is 161984 + 19 = 162003.
        /// </summary>
        public static global::System.String GetCachedString5907() => global::App.Resources.StringTable.Cache[5907] ?? global::App.Resources.StringTable.DecodeAndCache(5907, 161984, 19);
        public static global::System.String GetCachedString5908() => global::App.Resources.StringTable.Cache[5908] ?? global::App.Resources.StringTable.DecodeAndCache(5908, 162003, 21);
        /// <summary>
        /// Every type is written with the global:: prefix, so System.String and
        /// App.Resources.StringTable resolve from the root namespace. A type or namespace named
        /// System or App declared inside App.Resources therefore cannot capture these names. Run:
        /// 162024 + 15 = 162039.
        /// </summary>
        public static global::System.String GetCachedString5909() => global::App.Resources.StringTable.Cache[5909] ?? global::App.Resources.StringTable.DecodeAndCache(5909, 162024, 15);
        /// <summary>
        /// The accessors are static and need no instance. They all read the one Cache, so once slot
        /// 5910 holds a value, every caller gets that value, whichever call path filled it.
        /// </summary>
        public static global::System.String GetCachedString5910() => global::App.Resources.StringTable.Cache[5910] ?? global::App.Resources.StringTable.DecodeAndCache(5910, 162039, 19);
        public static global::System.String GetCachedString5911() => global::App.Resources.StringTable.Cache[5911] ?? global::App.Resources.StringTable.DecodeAndCache(5911, 162058, 13);
        public static global::System.String GetCachedString5912() => global::App.Resources.StringTable.Cache[5912] ?? global::App.Resources.StringTable.DecodeAndCache(5912, 162071, 23);
        /// <summary>
        /// This 58-unit run is the second longest: 162094 + 58 = 162152, exactly the start given to
        /// 5914 two lines below.
        /// </summary>
        public static global::System.String GetCachedString5913() => global::App.Resources.StringTable.Cache[5913] ?? global::App.Resources.StringTable.DecodeAndCache(5913, 162094, 58);

        /// <summary>
        /// A non-null slot is returned as it is, with no check that it matches the start and count.
        /// Only a null slot leads to DecodeAndCache. Run: 162152 + 14 = 162166.
        /// </summary>
        public static global::System.String GetCachedString5914() => global::App.Resources.StringTable.Cache[5914] ?? global::App.Resources.StringTable.DecodeAndCache(5914, 162152, 14);

        /// <summary>
        /// The accessor adds no trimming, formatting or fallback. The caller receives either the
        /// object in Cache[5915] or whatever DecodeAndCache returns. Run: 162166 + 35 = 162201.
        /// </summary>
        public static global::System.String GetCachedString5915() => global::App.Resources.StringTable.Cache[5915] ?? global::App.Resources.StringTable.DecodeAndCache(5915, 162166, 35);

        /// <summary>
        /// 162201 + 49 = 162250 is where 5917 starts. Changing this count without moving every
        /// later start would make this run overlap 5917's run or leave a gap before it.
        /// </summary>
        public static global::System.String GetCachedString5916() => global::App.Resources.StringTable.Cache[5916] ?? global::App.Resources.StringTable.DecodeAndCache(5916, 162201, 49);

        public static global::System.String GetCachedString5917() => global::App.Resources.StringTable.Cache[5917] ?? global::App.Resources.StringTable.DecodeAndCache(5917, 162250, 15);

        /// <summary>
        /// Run for 5918: 162265 + 38 = 162303, which becomes the start of the short 7-unit run of
        /// 5919.
        /// </summary>
        public static global::System.String GetCachedString5918() => global::App.Resources.StringTable.Cache[5918] ?? global::App.Resources.StringTable.DecodeAndCache(5918, 162265, 38);

        /// <summary>
        /// Short runs take the same path as long ones, because the count is only passed on. Here
        /// 162303 + 7 = 162310, the start of 5920.
        /// </summary>
        public static global::System.String GetCachedString5919() => global::App.Resources.StringTable.Cache[5919] ?? global::App.Resources.StringTable.DecodeAndCache(5919, 162303, 7);

        /// <summary>
        /// A null result from DecodeAndCache goes straight back to the caller. The test is made on
        /// Cache[5920] and not on any earlier result, so every later call checks that slot again.
        /// Run: 162310 + 40 = 162350.
        /// </summary>
        public static global::System.String GetCachedString5920() => global::App.Resources.StringTable.Cache[5920] ?? global::App.Resources.StringTable.DecodeAndCache(5920, 162310, 40);

        public static global::System.String GetCachedString5921() => global::App.Resources.StringTable.Cache[5921] ?? global::App.Resources.StringTable.DecodeAndCache(5921, 162350, 29);

        /// <summary>
        /// Two steps traced together: 5922 spans 162379 + 31 = 162410, and 5923 then spans 162410 +
        /// 29 = 162439, the start of 5924.
        /// </summary>
        public static global::System.String GetCachedString5922() => global::App.Resources.StringTable.Cache[5922] ?? global::App.Resources.StringTable.DecodeAndCache(5922, 162379, 31);

        public static global::System.String GetCachedString5923() => global::App.Resources.StringTable.Cache[5923] ?? global::App.Resources.StringTable.DecodeAndCache(5923, 162410, 29);

        public static global::System.String GetCachedString5924() => global::App.Resources.StringTable.Cache[5924] ?? global::App.Resources.StringTable.DecodeAndCache(5924, 162439, 37);

        /// <summary>
        /// 5925 and 5926 have the same count of 25, but each has its own start: 162476 + 25 =
        /// 162501, then 162501 + 25 = 162526. An equal count never means a shared run.
        /// </summary>
        public static global::System.String GetCachedString5925() => global::App.Resources.StringTable.Cache[5925] ?? global::App.Resources.StringTable.DecodeAndCache(5925, 162476, 25);

        public static global::System.String GetCachedString5926() => global::App.Resources.StringTable.Cache[5926] ?? global::App.Resources.StringTable.DecodeAndCache(5926, 162501, 25);

        /// <summary>
        /// Run for 5927: 162526 + 34 = 162560, the start passed by 5928.
        /// </summary>
        public static global::System.String GetCachedString5927() => global::App.Resources.StringTable.Cache[5927] ?? global::App.Resources.StringTable.DecodeAndCache(5927, 162526, 34);

        public static global::System.String GetCachedString5928() => global::App.Resources.StringTable.Cache[5928] ?? global::App.Resources.StringTable.DecodeAndCache(5928, 162560, 28);

        public static global::System.String GetCachedString5929() => global::App.Resources.StringTable.Cache[5929] ?? global::App.Resources.StringTable.DecodeAndCache(5929, 162588, 30);

        /// <summary>
        /// Two 36-unit runs in a row: 162618 + 36 = 162654 for 5930, then 162654 + 36 = 162690 for
        /// 5931, where 5932 begins.
        /// </summary>
        public static global::System.String GetCachedString5930() => global::App.Resources.StringTable.Cache[5930] ?? global::App.Resources.StringTable.DecodeAndCache(5930, 162618, 36);

        public static global::System.String GetCachedString5931() => global::App.Resources.StringTable.Cache[5931] ?? global::App.Resources.StringTable.DecodeAndCache(5931, 162654, 36);

        public static global::System.String GetCachedString5932() => global::App.Resources.StringTable.Cache[5932] ?? global::App.Resources.StringTable.DecodeAndCache(5932, 162690, 30);

        /// <summary>
        /// Run for 5933: 162720 + 40 = 162760, which 5934 then extends by 35 to 162795.
        /// </summary>
        public static global::System.String GetCachedString5933() => global::App.Resources.StringTable.Cache[5933] ?? global::App.Resources.StringTable.DecodeAndCache(5933, 162720, 40);

        public static global::System.String GetCachedString5934() => global::App.Resources.StringTable.Cache[5934] ?? global::App.Resources.StringTable.DecodeAndCache(5934, 162760, 35);

        public static global::System.String GetCachedString5935() => global::App.Resources.StringTable.Cache[5935] ?? global::App.Resources.StringTable.DecodeAndCache(5935, 162795, 16);

        /// <summary>
        /// 5936 has a count of 7: 162811 + 7 = 162818. The same small count appears at 5919, 5976
        /// and 5977, each with a different start.
        /// </summary>
        public static global::System.String GetCachedString5936() => global::App.Resources.StringTable.Cache[5936] ?? global::App.Resources.StringTable.DecodeAndCache(5936, 162811, 7);

        public static global::System.String GetCachedString5937() => global::App.Resources.StringTable.Cache[5937] ?? global::App.Resources.StringTable.DecodeAndCache(5937, 162818, 33);

        /// <summary>
        /// This 56-unit run is the third longest: 162851 + 56 = 162907, the start of 5939.
        /// </summary>
        public static global::System.String GetCachedString5938() => global::App.Resources.StringTable.Cache[5938] ?? global::App.Resources.StringTable.DecodeAndCache(5938, 162851, 56);

        public static global::System.String GetCachedString5939() => global::App.Resources.StringTable.Cache[5939] ?? global::App.Resources.StringTable.DecodeAndCache(5939, 162907, 46);

        /// <summary>
        /// Run for 5940: 162953 + 11 = 162964. Because the counts vary from entry to entry, the
        /// start of any accessor depends on the sum of every count before it.
        /// </summary>
        public static global::System.String GetCachedString5940() => global::App.Resources.StringTable.Cache[5940] ?? global::App.Resources.StringTable.DecodeAndCache(5940, 162953, 11);

        public static global::System.String GetCachedString5941() => global::App.Resources.StringTable.Cache[5941] ?? global::App.Resources.StringTable.DecodeAndCache(5941, 162964, 39);

        /// <summary>
        /// 5941 ends at 162964 + 39 = 163003, which is this start. This run then covers 163003 + 35
        /// = 163038.
        /// </summary>
        public static global::System.String GetCachedString5942() => global::App.Resources.StringTable.Cache[5942] ?? global::App.Resources.StringTable.DecodeAndCache(5942, 163003, 35);

        public static global::System.String GetCachedString5943() => global::App.Resources.StringTable.Cache[5943] ?? global::App.Resources.StringTable.DecodeAndCache(5943, 163038, 40);

        public static global::System.String GetCachedString5944() => global::App.Resources.StringTable.Cache[5944] ?? global::App.Resources.StringTable.DecodeAndCache(5944, 163078, 27);

        /// <summary>
        /// Run for 5945: 163105 + 32 = 163137, the start of 5946.
        /// </summary>
        public static global::System.String GetCachedString5945() => global::App.Resources.StringTable.Cache[5945] ?? global::App.Resources.StringTable.DecodeAndCache(5945, 163105, 32);

        public static global::System.String GetCachedString5946() => global::App.Resources.StringTable.Cache[5946] ?? global::App.Resources.StringTable.DecodeAndCache(5946, 163137, 26);

        public static global::System.String GetCachedString5947() => global::App.Resources.StringTable.Cache[5947] ?? global::App.Resources.StringTable.DecodeAndCache(5947, 163163, 35);

        /// <summary>
        /// Run for 5948: 163198 + 28 = 163226. Both numbers are needed on every call, because the
        /// accessor keeps no running position of its own.
        /// </summary>
        public static global::System.String GetCachedString5948() => global::App.Resources.StringTable.Cache[5948] ?? global::App.Resources.StringTable.DecodeAndCache(5948, 163198, 28);

        public static global::System.String GetCachedString5949() => global::App.Resources.StringTable.Cache[5949] ?? global::App.Resources.StringTable.DecodeAndCache(5949, 163226, 23);

        public static global::System.String GetCachedString5950() => global::App.Resources.StringTable.Cache[5950] ?? global::App.Resources.StringTable.DecodeAndCache(5950, 163249, 39);

        /// <summary>
        /// Run for 5951: 163288 + 25 = 163313, where 5952 starts.
        /// </summary>
        public static global::System.String GetCachedString5951() => global::App.Resources.StringTable.Cache[5951] ?? global::App.Resources.StringTable.DecodeAndCache(5951, 163288, 25);

        public static global::System.String GetCachedString5952() => global::App.Resources.StringTable.Cache[5952] ?? global::App.Resources.StringTable.DecodeAndCache(5952, 163313, 37);

        public static global::System.String GetCachedString5953() => global::App.Resources.StringTable.Cache[5953] ?? global::App.Resources.StringTable.DecodeAndCache(5953, 163350, 33);

        public static global::System.String GetCachedString5954() => global::App.Resources.StringTable.Cache[5954] ?? global::App.Resources.StringTable.DecodeAndCache(5954, 163383, 17);

        /// <summary>
        /// Run for 5955 is 51 units: 163400 + 51 = 163451, one of the few counts above 50.
        /// </summary>
        public static global::System.String GetCachedString5955() => global::App.Resources.StringTable.Cache[5955] ?? global::App.Resources.StringTable.DecodeAndCache(5955, 163400, 51);

        public static global::System.String GetCachedString5956() => global::App.Resources.StringTable.Cache[5956] ?? global::App.Resources.StringTable.DecodeAndCache(5956, 163451, 35);

        public static global::System.String GetCachedString5957() => global::App.Resources.StringTable.Cache[5957] ?? global::App.Resources.StringTable.DecodeAndCache(5957, 163486, 30);

        /// <summary>
        /// Run for 5958: 163516 + 36 = 163552, the start handed to 5959.
        /// </summary>
        public static global::System.String GetCachedString5958() => global::App.Resources.StringTable.Cache[5958] ?? global::App.Resources.StringTable.DecodeAndCache(5958, 163516, 36);

        public static global::System.String GetCachedString5959() => global::App.Resources.StringTable.Cache[5959] ?? global::App.Resources.StringTable.DecodeAndCache(5959, 163552, 29);

        public static global::System.String GetCachedString5960() => global::App.Resources.StringTable.Cache[5960] ?? global::App.Resources.StringTable.DecodeAndCache(5960, 163581, 28);

        public static global::System.String GetCachedString5961() => global::App.Resources.StringTable.Cache[5961] ?? global::App.Resources.StringTable.DecodeAndCache(5961, 163609, 22);

        /// <summary>
        /// 5962 has a count of 9: 163631 + 9 = 163640. A run this short costs the same cache check
        /// as any other.
        /// </summary>
        public static global::System.String GetCachedString5962() => global::App.Resources.StringTable.Cache[5962] ?? global::App.Resources.StringTable.DecodeAndCache(5962, 163631, 9);

        public static global::System.String GetCachedString5963() => global::App.Resources.StringTable.Cache[5963] ?? global::App.Resources.StringTable.DecodeAndCache(5963, 163640, 15);

        public static global::System.String GetCachedString5964() => global::App.Resources.StringTable.Cache[5964] ?? global::App.Resources.StringTable.DecodeAndCache(5964, 163655, 22);

        public static global::System.String GetCachedString5965() => global::App.Resources.StringTable.Cache[5965] ?? global::App.Resources.StringTable.DecodeAndCache(5965, 163677, 21);

        /// <summary>
        /// Run for 5966: 163698 + 31 = 163729, the start of 5967.
        /// </summary>
        public static global::System.String GetCachedString5966() => global::App.Resources.StringTable.Cache[5966] ?? global::App.Resources.StringTable.DecodeAndCache(5966, 163698, 31);

        public static global::System.String GetCachedString5967() => global::App.Resources.StringTable.Cache[5967] ?? global::App.Resources.StringTable.DecodeAndCache(5967, 163729, 37);

        public static global::System.String GetCachedString5968() => global::App.Resources.StringTable.Cache[5968] ?? global::App.Resources.StringTable.DecodeAndCache(5968, 163766, 30);

        public static global::System.String GetCachedString5969() => global::App.Resources.StringTable.Cache[5969] ?? global::App.Resources.StringTable.DecodeAndCache(5969, 163796, 34);

        public static global::System.String GetCachedString5970() => global::App.Resources.StringTable.Cache[5970] ?? global::App.Resources.StringTable.DecodeAndCache(5970, 163830, 18);

        /// <summary>
        /// This 45-unit run covers 163848 + 45 = 163893, and 5972 continues from there with 43
        /// units.
        /// </summary>
        public static global::System.String GetCachedString5971() => global::App.Resources.StringTable.Cache[5971] ?? global::App.Resources.StringTable.DecodeAndCache(5971, 163848, 45);

        public static global::System.String GetCachedString5972() => global::App.Resources.StringTable.Cache[5972] ?? global::App.Resources.StringTable.DecodeAndCache(5972, 163893, 43);

        public static global::System.String GetCachedString5973() => global::App.Resources.StringTable.Cache[5973] ?? global::App.Resources.StringTable.DecodeAndCache(5973, 163936, 29);

        public static global::System.String GetCachedString5974() => global::App.Resources.StringTable.Cache[5974] ?? global::App.Resources.StringTable.DecodeAndCache(5974, 163965, 35);

        /// <summary>
        /// 5974 ends at 163965 + 35 = 164000, so the round start here is only the previous end.
        /// This 3-unit run then reaches 164003.
        /// </summary>
        public static global::System.String GetCachedString5975() => global::App.Resources.StringTable.Cache[5975] ?? global::App.Resources.StringTable.DecodeAndCache(5975, 164000, 3);

        public static global::System.String GetCachedString5976() => global::App.Resources.StringTable.Cache[5976] ?? global::App.Resources.StringTable.DecodeAndCache(5976, 164003, 7);

        /// <summary>
        /// 5976 and 5977 both have a count of 7: 164003 + 7 = 164010, then 164010 + 7 = 164017, the
        /// start of 5978.
        /// </summary>
        public static global::System.String GetCachedString5977() => global::App.Resources.StringTable.Cache[5977] ?? global::App.Resources.StringTable.DecodeAndCache(5977, 164010, 7);

        public static global::System.String GetCachedString5978() => global::App.Resources.StringTable.Cache[5978] ?? global::App.Resources.StringTable.DecodeAndCache(5978, 164017, 31);

        public static global::System.String GetCachedString5979() => global::App.Resources.StringTable.Cache[5979] ?? global::App.Resources.StringTable.DecodeAndCache(5979, 164048, 41);

        /// <summary>
        /// This 50-unit run spans 164089 + 50 = 164139, the start of 5981.
        /// </summary>
        public static global::System.String GetCachedString5980() => global::App.Resources.StringTable.Cache[5980] ?? global::App.Resources.StringTable.DecodeAndCache(5980, 164089, 50);

        public static global::System.String GetCachedString5981() => global::App.Resources.StringTable.Cache[5981] ?? global::App.Resources.StringTable.DecodeAndCache(5981, 164139, 32);

        /// <summary>
        /// Run for 5982: 164171 + 10 = 164181.
        /// </summary>
        public static global::System.String GetCachedString5982() => global::App.Resources.StringTable.Cache[5982] ?? global::App.Resources.StringTable.DecodeAndCache(5982, 164171, 10);

        public static global::System.String GetCachedString5983() => global::App.Resources.StringTable.Cache[5983] ?? global::App.Resources.StringTable.DecodeAndCache(5983, 164181, 24);

        public static global::System.String GetCachedString5984() => global::App.Resources.StringTable.Cache[5984] ?? global::App.Resources.StringTable.DecodeAndCache(5984, 164205, 22);

        public static global::System.String GetCachedString5985() => global::App.Resources.StringTable.Cache[5985] ?? global::App.Resources.StringTable.DecodeAndCache(5985, 164227, 34);

        public static global::System.String GetCachedString5986() => global::App.Resources.StringTable.Cache[5986] ?? global::App.Resources.StringTable.DecodeAndCache(5986, 164261, 24);

        public static global::System.String GetCachedString5987() => global::App.Resources.StringTable.Cache[5987] ?? global::App.Resources.StringTable.DecodeAndCache(5987, 164285, 29);

        public static global::System.String GetCachedString5988() => global::App.Resources.StringTable.Cache[5988] ?? global::App.Resources.StringTable.DecodeAndCache(5988, 164314, 29);

        public static global::System.String GetCachedString5989() => global::App.Resources.StringTable.Cache[5989] ?? global::App.Resources.StringTable.DecodeAndCache(5989, 164343, 26);

        /// <summary>
        /// Run for 5990: 164369 + 46 = 164415, after which 5991 adds 21 to reach 164436.
        /// </summary>
        public static global::System.String GetCachedString5990() => global::App.Resources.StringTable.Cache[5990] ?? global::App.Resources.StringTable.DecodeAndCache(5990, 164369, 46);

        public static global::System.String GetCachedString5991() => global::App.Resources.StringTable.Cache[5991] ?? global::App.Resources.StringTable.DecodeAndCache(5991, 164415, 21);

        /// <summary>
        /// A count of 1 is the smallest used anywhere: 164436 + 1 = 164437, the start of 5993. No
        /// count in this table is zero.
        /// </summary>
        public static global::System.String GetCachedString5992() => global::App.Resources.StringTable.Cache[5992] ?? global::App.Resources.StringTable.DecodeAndCache(5992, 164436, 1);

        public static global::System.String GetCachedString5993() => global::App.Resources.StringTable.Cache[5993] ?? global::App.Resources.StringTable.DecodeAndCache(5993, 164437, 21);

        /// <summary>
        /// From here six short runs follow one another: 5994 to 5999 have counts 5, 3, 4, 5, 3 and
        /// 2, stepping 164458, 164463, 164466, 164470, 164475, 164478 and ending at 164480.
        /// </summary>
        public static global::System.String GetCachedString5994() => global::App.Resources.StringTable.Cache[5994] ?? global::App.Resources.StringTable.DecodeAndCache(5994, 164458, 5);

        public static global::System.String GetCachedString5995() => global::App.Resources.StringTable.Cache[5995] ?? global::App.Resources.StringTable.DecodeAndCache(5995, 164463, 3);

        public static global::System.String GetCachedString5996() => global::App.Resources.StringTable.Cache[5996] ?? global::App.Resources.StringTable.DecodeAndCache(5996, 164466, 4);

        public static global::System.String GetCachedString5997() => global::App.Resources.StringTable.Cache[5997] ?? global::App.Resources.StringTable.DecodeAndCache(5997, 164470, 5);

        public static global::System.String GetCachedString5998() => global::App.Resources.StringTable.Cache[5998] ?? global::App.Resources.StringTable.DecodeAndCache(5998, 164475, 3);

        public static global::System.String GetCachedString5999() => global::App.Resources.StringTable.Cache[5999] ?? global::App.Resources.StringTable.DecodeAndCache(5999, 164478, 2);

        /// <summary>
        /// 6000 starts at 164478 + 2 = 164480. From here until 6178 the counts repeat a layout: one
        /// longer run followed by 5, then 3, and sometimes one more short count. Each accessor is
        /// still independent of the layout.
        /// </summary>
        public static global::System.String GetCachedString6000() => global::App.Resources.StringTable.Cache[6000] ?? global::App.Resources.StringTable.DecodeAndCache(6000, 164480, 15);

        /// <summary>
        /// 6000 ends at 164480 + 15 = 164495, this start. This 5-unit run reaches 164500, and 6002
        /// and 6003 add 3 and 2 to end at 164505.
        /// </summary>
        public static global::System.String GetCachedString6001() => global::App.Resources.StringTable.Cache[6001] ?? global::App.Resources.StringTable.DecodeAndCache(6001, 164495, 5);

        public static global::System.String GetCachedString6002() => global::App.Resources.StringTable.Cache[6002] ?? global::App.Resources.StringTable.DecodeAndCache(6002, 164500, 3);

        public static global::System.String GetCachedString6003() => global::App.Resources.StringTable.Cache[6003] ?? global::App.Resources.StringTable.DecodeAndCache(6003, 164503, 2);

        /// <summary>
        /// Run for 6004: 164505 + 12 = 164517, followed by 5 and 3 to reach 164525.
        /// </summary>
        public static global::System.String GetCachedString6004() => global::App.Resources.StringTable.Cache[6004] ?? global::App.Resources.StringTable.DecodeAndCache(6004, 164505, 12);

        public static global::System.String GetCachedString6005() => global::App.Resources.StringTable.Cache[6005] ?? global::App.Resources.StringTable.DecodeAndCache(6005, 164517, 5);

        public static global::System.String GetCachedString6006() => global::App.Resources.StringTable.Cache[6006] ?? global::App.Resources.StringTable.DecodeAndCache(6006, 164522, 3);

        /// <summary>
        /// Run for 6007: 164525 + 10 = 164535, then 6008 and 6009 bring it to 164543.
        /// </summary>
        public static global::System.String GetCachedString6007() => global::App.Resources.StringTable.Cache[6007] ?? global::App.Resources.StringTable.DecodeAndCache(6007, 164525, 10);

        public static global::System.String GetCachedString6008() => global::App.Resources.StringTable.Cache[6008] ?? global::App.Resources.StringTable.DecodeAndCache(6008, 164535, 5);

        public static global::System.String GetCachedString6009() => global::App.Resources.StringTable.Cache[6009] ?? global::App.Resources.StringTable.DecodeAndCache(6009, 164540, 3);

        /// <summary>
        /// Run for 6010: 164543 + 13 = 164556. In this group the last count is 4 rather than 3:
        /// 164561 + 4 = 164565.
        /// </summary>
        public static global::System.String GetCachedString6010() => global::App.Resources.StringTable.Cache[6010] ?? global::App.Resources.StringTable.DecodeAndCache(6010, 164543, 13);

        public static global::System.String GetCachedString6011() => global::App.Resources.StringTable.Cache[6011] ?? global::App.Resources.StringTable.DecodeAndCache(6011, 164556, 5);

        public static global::System.String GetCachedString6012() => global::App.Resources.StringTable.Cache[6012] ?? global::App.Resources.StringTable.DecodeAndCache(6012, 164561, 4);

        /// <summary>
        /// Run for 6013: 164565 + 15 = 164580, followed by 5 and 4 to reach 164589.
        /// </summary>
        public static global::System.String GetCachedString6013() => global::App.Resources.StringTable.Cache[6013] ?? global::App.Resources.StringTable.DecodeAndCache(6013, 164565, 15);

        public static global::System.String GetCachedString6014() => global::App.Resources.StringTable.Cache[6014] ?? global::App.Resources.StringTable.DecodeAndCache(6014, 164580, 5);

        public static global::System.String GetCachedString6015() => global::App.Resources.StringTable.Cache[6015] ?? global::App.Resources.StringTable.DecodeAndCache(6015, 164585, 4);

        public static global::System.String GetCachedString6016() => global::App.Resources.StringTable.Cache[6016] ?? global::App.Resources.StringTable.DecodeAndCache(6016, 164589, 12);

        public static global::System.String GetCachedString6017() => global::App.Resources.StringTable.Cache[6017] ?? global::App.Resources.StringTable.DecodeAndCache(6017, 164601, 5);

        public static global::System.String GetCachedString6018() => global::App.Resources.StringTable.Cache[6018] ?? global::App.Resources.StringTable.DecodeAndCache(6018, 164606, 3);

        /// <summary>
        /// Run for 6019: 164609 + 14 = 164623. Its group closes with a count of 2 at 6021: 164628 +
        /// 2 = 164630.
        /// </summary>
        public static global::System.String GetCachedString6019() => global::App.Resources.StringTable.Cache[6019] ?? global::App.Resources.StringTable.DecodeAndCache(6019, 164609, 14);

        public static global::System.String GetCachedString6020() => global::App.Resources.StringTable.Cache[6020] ?? global::App.Resources.StringTable.DecodeAndCache(6020, 164623, 5);

        public static global::System.String GetCachedString6021() => global::App.Resources.StringTable.Cache[6021] ?? global::App.Resources.StringTable.DecodeAndCache(6021, 164628, 2);

        public static global::System.String GetCachedString6022() => global::App.Resources.StringTable.Cache[6022] ?? global::App.Resources.StringTable.DecodeAndCache(6022, 164630, 15);

        public static global::System.String GetCachedString6023() => global::App.Resources.StringTable.Cache[6023] ?? global::App.Resources.StringTable.DecodeAndCache(6023, 164645, 5);

        public static global::System.String GetCachedString6024() => global::App.Resources.StringTable.Cache[6024] ?? global::App.Resources.StringTable.DecodeAndCache(6024, 164650, 2);

        /// <summary>
        /// Run for 6025: 164652 + 9 = 164661, the shortest leading run in the grouped stretch.
        /// </summary>
        public static global::System.String GetCachedString6025() => global::App.Resources.StringTable.Cache[6025] ?? global::App.Resources.StringTable.DecodeAndCache(6025, 164652, 9);

        public static global::System.String GetCachedString6026() => global::App.Resources.StringTable.Cache[6026] ?? global::App.Resources.StringTable.DecodeAndCache(6026, 164661, 5);

        public static global::System.String GetCachedString6027() => global::App.Resources.StringTable.Cache[6027] ?? global::App.Resources.StringTable.DecodeAndCache(6027, 164666, 4);

        /// <summary>
        /// Run for 6028: 164670 + 19 = 164689, then 5 and 2 reach 164696.
        /// </summary>
        public static global::System.String GetCachedString6028() => global::App.Resources.StringTable.Cache[6028] ?? global::App.Resources.StringTable.DecodeAndCache(6028, 164670, 19);

        public static global::System.String GetCachedString6029() => global::App.Resources.StringTable.Cache[6029] ?? global::App.Resources.StringTable.DecodeAndCache(6029, 164689, 5);

        public static global::System.String GetCachedString6030() => global::App.Resources.StringTable.Cache[6030] ?? global::App.Resources.StringTable.DecodeAndCache(6030, 164694, 2);

        public static global::System.String GetCachedString6031() => global::App.Resources.StringTable.Cache[6031] ?? global::App.Resources.StringTable.DecodeAndCache(6031, 164696, 13);

        public static global::System.String GetCachedString6032() => global::App.Resources.StringTable.Cache[6032] ?? global::App.Resources.StringTable.DecodeAndCache(6032, 164709, 5);

        public static global::System.String GetCachedString6033() => global::App.Resources.StringTable.Cache[6033] ?? global::App.Resources.StringTable.DecodeAndCache(6033, 164714, 3);

        /// <summary>
        /// Run for 6034: 164717 + 18 = 164735. 6035 adds 5 to reach 164740.
        /// </summary>
        public static global::System.String GetCachedString6034() => global::App.Resources.StringTable.Cache[6034] ?? global::App.Resources.StringTable.DecodeAndCache(6034, 164717, 18);

        public static global::System.String GetCachedString6035() => global::App.Resources.StringTable.Cache[6035] ?? global::App.Resources.StringTable.DecodeAndCache(6035, 164735, 5);

        /// <summary>
        /// A single-unit run inside the grouped stretch: 164740 + 1 = 164741, the start of 6037.
        /// </summary>
        public static global::System.String GetCachedString6036() => global::App.Resources.StringTable.Cache[6036] ?? global::App.Resources.StringTable.DecodeAndCache(6036, 164740, 1);

        /// <summary>
        /// Run for 6037: 164741 + 20 = 164761. 6040 uses the same count of 20 from a different
        /// start.
        /// </summary>
        public static global::System.String GetCachedString6037() => global::App.Resources.StringTable.Cache[6037] ?? global::App.Resources.StringTable.DecodeAndCache(6037, 164741, 20);

        public static global::System.String GetCachedString6038() => global::App.Resources.StringTable.Cache[6038] ?? global::App.Resources.StringTable.DecodeAndCache(6038, 164761, 5);

        public static global::System.String GetCachedString6039() => global::App.Resources.StringTable.Cache[6039] ?? global::App.Resources.StringTable.DecodeAndCache(6039, 164766, 3);

        /// <summary>
        /// Run for 6040: 164769 + 20 = 164789, followed by 5 and 3 to reach 164797.
        /// </summary>
        public static global::System.String GetCachedString6040() => global::App.Resources.StringTable.Cache[6040] ?? global::App.Resources.StringTable.DecodeAndCache(6040, 164769, 20);

        public static global::System.String GetCachedString6041() => global::App.Resources.StringTable.Cache[6041] ?? global::App.Resources.StringTable.DecodeAndCache(6041, 164789, 5);

        public static global::System.String GetCachedString6042() => global::App.Resources.StringTable.Cache[6042] ?? global::App.Resources.StringTable.DecodeAndCache(6042, 164794, 3);

        public static global::System.String GetCachedString6043() => global::App.Resources.StringTable.Cache[6043] ?? global::App.Resources.StringTable.DecodeAndCache(6043, 164797, 15);

        public static global::System.String GetCachedString6044() => global::App.Resources.StringTable.Cache[6044] ?? global::App.Resources.StringTable.DecodeAndCache(6044, 164812, 5);

        /// <summary>
        /// Another count of 1: 164817 + 1 = 164818, the start of 6046.
        /// </summary>
        public static global::System.String GetCachedString6045() => global::App.Resources.StringTable.Cache[6045] ?? global::App.Resources.StringTable.DecodeAndCache(6045, 164817, 1);

        public static global::System.String GetCachedString6046() => global::App.Resources.StringTable.Cache[6046] ?? global::App.Resources.StringTable.DecodeAndCache(6046, 164818, 18);

        public static global::System.String GetCachedString6047() => global::App.Resources.StringTable.Cache[6047] ?? global::App.Resources.StringTable.DecodeAndCache(6047, 164836, 5);

        public static global::System.String GetCachedString6048() => global::App.Resources.StringTable.Cache[6048] ?? global::App.Resources.StringTable.DecodeAndCache(6048, 164841, 2);

        /// <summary>
        /// Run for 6049: 164843 + 22 = 164865. Its group has four entries, with counts 5, 3 and 3
        /// reaching 164870, 164873 and 164876.
        /// </summary>
        public static global::System.String GetCachedString6049() => global::App.Resources.StringTable.Cache[6049] ?? global::App.Resources.StringTable.DecodeAndCache(6049, 164843, 22);

        public static global::System.String GetCachedString6050() => global::App.Resources.StringTable.Cache[6050] ?? global::App.Resources.StringTable.DecodeAndCache(6050, 164865, 5);

        public static global::System.String GetCachedString6051() => global::App.Resources.StringTable.Cache[6051] ?? global::App.Resources.StringTable.DecodeAndCache(6051, 164870, 3);

        public static global::System.String GetCachedString6052() => global::App.Resources.StringTable.Cache[6052] ?? global::App.Resources.StringTable.DecodeAndCache(6052, 164873, 3);

        /// <summary>
        /// Run for 6053: 164876 + 16 = 164892, again followed by 5, 3 and 3.
        /// </summary>
        public static global::System.String GetCachedString6053() => global::App.Resources.StringTable.Cache[6053] ?? global::App.Resources.StringTable.DecodeAndCache(6053, 164876, 16);

        public static global::System.String GetCachedString6054() => global::App.Resources.StringTable.Cache[6054] ?? global::App.Resources.StringTable.DecodeAndCache(6054, 164892, 5);

        public static global::System.String GetCachedString6055() => global::App.Resources.StringTable.Cache[6055] ?? global::App.Resources.StringTable.DecodeAndCache(6055, 164897, 3);

        public static global::System.String GetCachedString6056() => global::App.Resources.StringTable.Cache[6056] ?? global::App.Resources.StringTable.DecodeAndCache(6056, 164900, 3);

        /// <summary>
        /// Run for 6057: 164903 + 11 = 164914, then its three short runs end at 164925.
        /// </summary>
        public static global::System.String GetCachedString6057() => global::App.Resources.StringTable.Cache[6057] ?? global::App.Resources.StringTable.DecodeAndCache(6057, 164903, 11);

        public static global::System.String GetCachedString6058() => global::App.Resources.StringTable.Cache[6058] ?? global::App.Resources.StringTable.DecodeAndCache(6058, 164914, 5);

        public static global::System.String GetCachedString6059() => global::App.Resources.StringTable.Cache[6059] ?? global::App.Resources.StringTable.DecodeAndCache(6059, 164919, 3);

        public static global::System.String GetCachedString6060() => global::App.Resources.StringTable.Cache[6060] ?? global::App.Resources.StringTable.DecodeAndCache(6060, 164922, 3);

        /// <summary>
        /// Run for 6061: 164925 + 17 = 164942. This group has only three entries and ends at
        /// 164950.
        /// </summary>
        public static global::System.String GetCachedString6061() => global::App.Resources.StringTable.Cache[6061] ?? global::App.Resources.StringTable.DecodeAndCache(6061, 164925, 17);

        public static global::System.String GetCachedString6062() => global::App.Resources.StringTable.Cache[6062] ?? global::App.Resources.StringTable.DecodeAndCache(6062, 164942, 5);

        public static global::System.String GetCachedString6063() => global::App.Resources.StringTable.Cache[6063] ?? global::App.Resources.StringTable.DecodeAndCache(6063, 164947, 3);

        /// <summary>
        /// Run for 6064: 164950 + 12 = 164962. Its fourth entry, 6067, has a count of 2: 164970 + 2
        /// = 164972.
        /// </summary>
        public static global::System.String GetCachedString6064() => global::App.Resources.StringTable.Cache[6064] ?? global::App.Resources.StringTable.DecodeAndCache(6064, 164950, 12);

        public static global::System.String GetCachedString6065() => global::App.Resources.StringTable.Cache[6065] ?? global::App.Resources.StringTable.DecodeAndCache(6065, 164962, 5);

        public static global::System.String GetCachedString6066() => global::App.Resources.StringTable.Cache[6066] ?? global::App.Resources.StringTable.DecodeAndCache(6066, 164967, 3);

        public static global::System.String GetCachedString6067() => global::App.Resources.StringTable.Cache[6067] ?? global::App.Resources.StringTable.DecodeAndCache(6067, 164970, 2);

        /// <summary>
        /// Run for 6068: 164972 + 12 = 164984, then 5 and 3 reach 164992.
        /// </summary>
        public static global::System.String GetCachedString6068() => global::App.Resources.StringTable.Cache[6068] ?? global::App.Resources.StringTable.DecodeAndCache(6068, 164972, 12);

        public static global::System.String GetCachedString6069() => global::App.Resources.StringTable.Cache[6069] ?? global::App.Resources.StringTable.DecodeAndCache(6069, 164984, 5);

        public static global::System.String GetCachedString6070() => global::App.Resources.StringTable.Cache[6070] ?? global::App.Resources.StringTable.DecodeAndCache(6070, 164989, 3);

        /// <summary>
        /// Run for 6071: 164992 + 14 = 165006, followed by 5 and 3 to reach 165014.
        /// </summary>
        public static global::System.String GetCachedString6071() => global::App.Resources.StringTable.Cache[6071] ?? global::App.Resources.StringTable.DecodeAndCache(6071, 164992, 14);

        public static global::System.String GetCachedString6072() => global::App.Resources.StringTable.Cache[6072] ?? global::App.Resources.StringTable.DecodeAndCache(6072, 165006, 5);

        public static global::System.String GetCachedString6073() => global::App.Resources.StringTable.Cache[6073] ?? global::App.Resources.StringTable.DecodeAndCache(6073, 165011, 3);

        /// <summary>
        /// Run for 6074: 165014 + 13 = 165027, followed by 5, 3 and 3 to reach 165038.
        /// </summary>
        public static global::System.String GetCachedString6074() => global::App.Resources.StringTable.Cache[6074] ?? global::App.Resources.StringTable.DecodeAndCache(6074, 165014, 13);

        public static global::System.String GetCachedString6075() => global::App.Resources.StringTable.Cache[6075] ?? global::App.Resources.StringTable.DecodeAndCache(6075, 165027, 5);

        public static global::System.String GetCachedString6076() => global::App.Resources.StringTable.Cache[6076] ?? global::App.Resources.StringTable.DecodeAndCache(6076, 165032, 3);

        public static global::System.String GetCachedString6077() => global::App.Resources.StringTable.Cache[6077] ?? global::App.Resources.StringTable.DecodeAndCache(6077, 165035, 3);

        /// <summary>
        /// Run for 6078: 165038 + 12 = 165050. The group then reaches 165061.
        /// </summary>
        public static global::System.String GetCachedString6078() => global::App.Resources.StringTable.Cache[6078] ?? global::App.Resources.StringTable.DecodeAndCache(6078, 165038, 12);

        public static global::System.String GetCachedString6079() => global::App.Resources.StringTable.Cache[6079] ?? global::App.Resources.StringTable.DecodeAndCache(6079, 165050, 5);

        public static global::System.String GetCachedString6080() => global::App.Resources.StringTable.Cache[6080] ?? global::App.Resources.StringTable.DecodeAndCache(6080, 165055, 3);

        public static global::System.String GetCachedString6081() => global::App.Resources.StringTable.Cache[6081] ?? global::App.Resources.StringTable.DecodeAndCache(6081, 165058, 3);

        /// <summary>
        /// Run for 6082: 165061 + 12 = 165073. Its last entry, 6085, has a count of 2 and ends at
        /// 165083.
        /// </summary>
        public static global::System.String GetCachedString6082() => global::App.Resources.StringTable.Cache[6082] ?? global::App.Resources.StringTable.DecodeAndCache(6082, 165061, 12);

        public static global::System.String GetCachedString6083() => global::App.Resources.StringTable.Cache[6083] ?? global::App.Resources.StringTable.DecodeAndCache(6083, 165073, 5);

        public static global::System.String GetCachedString6084() => global::App.Resources.StringTable.Cache[6084] ?? global::App.Resources.StringTable.DecodeAndCache(6084, 165078, 3);

        public static global::System.String GetCachedString6085() => global::App.Resources.StringTable.Cache[6085] ?? global::App.Resources.StringTable.DecodeAndCache(6085, 165081, 2);

        /// <summary>
        /// Run for 6086: 165083 + 16 = 165099, then 5, 3 and 3 reach 165110.
        /// </summary>
        public static global::System.String GetCachedString6086() => global::App.Resources.StringTable.Cache[6086] ?? global::App.Resources.StringTable.DecodeAndCache(6086, 165083, 16);

        public static global::System.String GetCachedString6087() => global::App.Resources.StringTable.Cache[6087] ?? global::App.Resources.StringTable.DecodeAndCache(6087, 165099, 5);

        public static global::System.String GetCachedString6088() => global::App.Resources.StringTable.Cache[6088] ?? global::App.Resources.StringTable.DecodeAndCache(6088, 165104, 3);

        public static global::System.String GetCachedString6089() => global::App.Resources.StringTable.Cache[6089] ?? global::App.Resources.StringTable.DecodeAndCache(6089, 165107, 3);

        /// <summary>
        /// Run for 6090: 165110 + 10 = 165120. The next two groups open with the same count of 10.
        /// </summary>
        public static global::System.String GetCachedString6090() => global::App.Resources.StringTable.Cache[6090] ?? global::App.Resources.StringTable.DecodeAndCache(6090, 165110, 10);

        public static global::System.String GetCachedString6091() => global::App.Resources.StringTable.Cache[6091] ?? global::App.Resources.StringTable.DecodeAndCache(6091, 165120, 5);

        public static global::System.String GetCachedString6092() => global::App.Resources.StringTable.Cache[6092] ?? global::App.Resources.StringTable.DecodeAndCache(6092, 165125, 3);

        public static global::System.String GetCachedString6093() => global::App.Resources.StringTable.Cache[6093] ?? global::App.Resources.StringTable.DecodeAndCache(6093, 165128, 3);

        /// <summary>
        /// Run for 6094: 165131 + 10 = 165141, ending its group at 165152.
        /// </summary>
        public static global::System.String GetCachedString6094() => global::App.Resources.StringTable.Cache[6094] ?? global::App.Resources.StringTable.DecodeAndCache(6094, 165131, 10);

        public static global::System.String GetCachedString6095() => global::App.Resources.StringTable.Cache[6095] ?? global::App.Resources.StringTable.DecodeAndCache(6095, 165141, 5);

        public static global::System.String GetCachedString6096() => global::App.Resources.StringTable.Cache[6096] ?? global::App.Resources.StringTable.DecodeAndCache(6096, 165146, 3);

        public static global::System.String GetCachedString6097() => global::App.Resources.StringTable.Cache[6097] ?? global::App.Resources.StringTable.DecodeAndCache(6097, 165149, 3);

        /// <summary>
        /// Run for 6098: 165152 + 10 = 165162, ending its group at 165173.
        /// </summary>
        public static global::System.String GetCachedString6098() => global::App.Resources.StringTable.Cache[6098] ?? global::App.Resources.StringTable.DecodeAndCache(6098, 165152, 10);

        public static global::System.String GetCachedString6099() => global::App.Resources.StringTable.Cache[6099] ?? global::App.Resources.StringTable.DecodeAndCache(6099, 165162, 5);

        public static global::System.String GetCachedString6100() => global::App.Resources.StringTable.Cache[6100] ?? global::App.Resources.StringTable.DecodeAndCache(6100, 165167, 3);

        public static global::System.String GetCachedString6101() => global::App.Resources.StringTable.Cache[6101] ?? global::App.Resources.StringTable.DecodeAndCache(6101, 165170, 3);

        /// <summary>
        /// Run for 6102: 165173 + 16 = 165189, followed by 5, 3 and 3 to reach 165200.
        /// </summary>
        public static global::System.String GetCachedString6102() => global::App.Resources.StringTable.Cache[6102] ?? global::App.Resources.StringTable.DecodeAndCache(6102, 165173, 16);

        public static global::System.String GetCachedString6103() => global::App.Resources.StringTable.Cache[6103] ?? global::App.Resources.StringTable.DecodeAndCache(6103, 165189, 5);

        public static global::System.String GetCachedString6104() => global::App.Resources.StringTable.Cache[6104] ?? global::App.Resources.StringTable.DecodeAndCache(6104, 165194, 3);

        public static global::System.String GetCachedString6105() => global::App.Resources.StringTable.Cache[6105] ?? global::App.Resources.StringTable.DecodeAndCache(6105, 165197, 3);

        /// <summary>
        /// Run for 6106: 165200 + 11 = 165211, and its group ends at 165222.
        /// </summary>
        public static global::System.String GetCachedString6106() => global::App.Resources.StringTable.Cache[6106] ?? global::App.Resources.StringTable.DecodeAndCache(6106, 165200, 11);

        public static global::System.String GetCachedString6107() => global::App.Resources.StringTable.Cache[6107] ?? global::App.Resources.StringTable.DecodeAndCache(6107, 165211, 5);

        public static global::System.String GetCachedString6108() => global::App.Resources.StringTable.Cache[6108] ?? global::App.Resources.StringTable.DecodeAndCache(6108, 165216, 3);

        public static global::System.String GetCachedString6109() => global::App.Resources.StringTable.Cache[6109] ?? global::App.Resources.StringTable.DecodeAndCache(6109, 165219, 3);

        /// <summary>
        /// Run for 6110: 165222 + 14 = 165236. Its group closes with a count of 2 at 6113, reaching
        /// 165246.
        /// </summary>
        public static global::System.String GetCachedString6110() => global::App.Resources.StringTable.Cache[6110] ?? global::App.Resources.StringTable.DecodeAndCache(6110, 165222, 14);

        public static global::System.String GetCachedString6111() => global::App.Resources.StringTable.Cache[6111] ?? global::App.Resources.StringTable.DecodeAndCache(6111, 165236, 5);

        public static global::System.String GetCachedString6112() => global::App.Resources.StringTable.Cache[6112] ?? global::App.Resources.StringTable.DecodeAndCache(6112, 165241, 3);

        public static global::System.String GetCachedString6113() => global::App.Resources.StringTable.Cache[6113] ?? global::App.Resources.StringTable.DecodeAndCache(6113, 165244, 2);

        /// <summary>
        /// Run for 6114: 165246 + 18 = 165264, and its group ends at 165275.
        /// </summary>
        public static global::System.String GetCachedString6114() => global::App.Resources.StringTable.Cache[6114] ?? global::App.Resources.StringTable.DecodeAndCache(6114, 165246, 18);

        public static global::System.String GetCachedString6115() => global::App.Resources.StringTable.Cache[6115] ?? global::App.Resources.StringTable.DecodeAndCache(6115, 165264, 5);

        public static global::System.String GetCachedString6116() => global::App.Resources.StringTable.Cache[6116] ?? global::App.Resources.StringTable.DecodeAndCache(6116, 165269, 3);

        public static global::System.String GetCachedString6117() => global::App.Resources.StringTable.Cache[6117] ?? global::App.Resources.StringTable.DecodeAndCache(6117, 165272, 3);

        /// <summary>
        /// Run for 6118: 165275 + 19 = 165294. The group ends with a count of 2 at 165304.
        /// </summary>
        public static global::System.String GetCachedString6118() => global::App.Resources.StringTable.Cache[6118] ?? global::App.Resources.StringTable.DecodeAndCache(6118, 165275, 19);

        public static global::System.String GetCachedString6119() => global::App.Resources.StringTable.Cache[6119] ?? global::App.Resources.StringTable.DecodeAndCache(6119, 165294, 5);

        public static global::System.String GetCachedString6120() => global::App.Resources.StringTable.Cache[6120] ?? global::App.Resources.StringTable.DecodeAndCache(6120, 165299, 3);

        public static global::System.String GetCachedString6121() => global::App.Resources.StringTable.Cache[6121] ?? global::App.Resources.StringTable.DecodeAndCache(6121, 165302, 2);

        /// <summary>
        /// Run for 6122: 165304 + 18 = 165322, and its group reaches 165333.
        /// </summary>
        public static global::System.String GetCachedString6122() => global::App.Resources.StringTable.Cache[6122] ?? global::App.Resources.StringTable.DecodeAndCache(6122, 165304, 18);

        public static global::System.String GetCachedString6123() => global::App.Resources.StringTable.Cache[6123] ?? global::App.Resources.StringTable.DecodeAndCache(6123, 165322, 5);

        public static global::System.String GetCachedString6124() => global::App.Resources.StringTable.Cache[6124] ?? global::App.Resources.StringTable.DecodeAndCache(6124, 165327, 3);

        public static global::System.String GetCachedString6125() => global::App.Resources.StringTable.Cache[6125] ?? global::App.Resources.StringTable.DecodeAndCache(6125, 165330, 3);

        /// <summary>
        /// Run for 6126: 165333 + 19 = 165352, and its group reaches 165363.
        /// </summary>
        public static global::System.String GetCachedString6126() => global::App.Resources.StringTable.Cache[6126] ?? global::App.Resources.StringTable.DecodeAndCache(6126, 165333, 19);

        public static global::System.String GetCachedString6127() => global::App.Resources.StringTable.Cache[6127] ?? global::App.Resources.StringTable.DecodeAndCache(6127, 165352, 5);

        public static global::System.String GetCachedString6128() => global::App.Resources.StringTable.Cache[6128] ?? global::App.Resources.StringTable.DecodeAndCache(6128, 165357, 3);

        public static global::System.String GetCachedString6129() => global::App.Resources.StringTable.Cache[6129] ?? global::App.Resources.StringTable.DecodeAndCache(6129, 165360, 3);

        /// <summary>
        /// Run for 6130: 165363 + 22 = 165385, and its group reaches 165396.
        /// </summary>
        public static global::System.String GetCachedString6130() => global::App.Resources.StringTable.Cache[6130] ?? global::App.Resources.StringTable.DecodeAndCache(6130, 165363, 22);

        public static global::System.String GetCachedString6131() => global::App.Resources.StringTable.Cache[6131] ?? global::App.Resources.StringTable.DecodeAndCache(6131, 165385, 5);

        public static global::System.String GetCachedString6132() => global::App.Resources.StringTable.Cache[6132] ?? global::App.Resources.StringTable.DecodeAndCache(6132, 165390, 3);

        public static global::System.String GetCachedString6133() => global::App.Resources.StringTable.Cache[6133] ?? global::App.Resources.StringTable.DecodeAndCache(6133, 165393, 3);

        /// <summary>
        /// Run for 6134: 165396 + 15 = 165411. The group ends with a count of 2 at 165421.
        /// </summary>
        public static global::System.String GetCachedString6134() => global::App.Resources.StringTable.Cache[6134] ?? global::App.Resources.StringTable.DecodeAndCache(6134, 165396, 15);

        public static global::System.String GetCachedString6135() => global::App.Resources.StringTable.Cache[6135] ?? global::App.Resources.StringTable.DecodeAndCache(6135, 165411, 5);

        public static global::System.String GetCachedString6136() => global::App.Resources.StringTable.Cache[6136] ?? global::App.Resources.StringTable.DecodeAndCache(6136, 165416, 3);

        public static global::System.String GetCachedString6137() => global::App.Resources.StringTable.Cache[6137] ?? global::App.Resources.StringTable.DecodeAndCache(6137, 165419, 2);

        /// <summary>
        /// Run for 6138: 165421 + 15 = 165436. The group also ends with a count of 2, at 165446.
        /// </summary>
        public static global::System.String GetCachedString6138() => global::App.Resources.StringTable.Cache[6138] ?? global::App.Resources.StringTable.DecodeAndCache(6138, 165421, 15);

        public static global::System.String GetCachedString6139() => global::App.Resources.StringTable.Cache[6139] ?? global::App.Resources.StringTable.DecodeAndCache(6139, 165436, 5);

        public static global::System.String GetCachedString6140() => global::App.Resources.StringTable.Cache[6140] ?? global::App.Resources.StringTable.DecodeAndCache(6140, 165441, 3);

        public static global::System.String GetCachedString6141() => global::App.Resources.StringTable.Cache[6141] ?? global::App.Resources.StringTable.DecodeAndCache(6141, 165444, 2);

        /// <summary>
        /// Run for 6142: 165446 + 14 = 165460, and its group reaches 165471.
        /// </summary>
        public static global::System.String GetCachedString6142() => global::App.Resources.StringTable.Cache[6142] ?? global::App.Resources.StringTable.DecodeAndCache(6142, 165446, 14);

        public static global::System.String GetCachedString6143() => global::App.Resources.StringTable.Cache[6143] ?? global::App.Resources.StringTable.DecodeAndCache(6143, 165460, 5);

        public static global::System.String GetCachedString6144() => global::App.Resources.StringTable.Cache[6144] ?? global::App.Resources.StringTable.DecodeAndCache(6144, 165465, 3);

        public static global::System.String GetCachedString6145() => global::App.Resources.StringTable.Cache[6145] ?? global::App.Resources.StringTable.DecodeAndCache(6145, 165468, 3);

        /// <summary>
        /// Run for 6146: 165471 + 13 = 165484, and its group reaches 165495.
        /// </summary>
        public static global::System.String GetCachedString6146() => global::App.Resources.StringTable.Cache[6146] ?? global::App.Resources.StringTable.DecodeAndCache(6146, 165471, 13);

        public static global::System.String GetCachedString6147() => global::App.Resources.StringTable.Cache[6147] ?? global::App.Resources.StringTable.DecodeAndCache(6147, 165484, 5);

        public static global::System.String GetCachedString6148() => global::App.Resources.StringTable.Cache[6148] ?? global::App.Resources.StringTable.DecodeAndCache(6148, 165489, 3);

        public static global::System.String GetCachedString6149() => global::App.Resources.StringTable.Cache[6149] ?? global::App.Resources.StringTable.DecodeAndCache(6149, 165492, 3);

        /// <summary>
        /// Run for 6150: 165495 + 15 = 165510, followed by 6151's 5 and 6152's 3 to reach 165518.
        /// </summary>
        public static global::System.String GetCachedString6150() => global::App.Resources.StringTable.Cache[6150] ?? global::App.Resources.StringTable.DecodeAndCache(6150, 165495, 15);

        public static global::System.String GetCachedString6151() => global::App.Resources.StringTable.Cache[6151] ?? global::App.Resources.StringTable.DecodeAndCache(6151, 165510, 5);

        public static global::System.String GetCachedString6152() => global::App.Resources.StringTable.Cache[6152] ?? global::App.Resources.StringTable.DecodeAndCache(6152, 165515, 3);

        /// <summary>
        /// Here the fourth entry of a group has a count of 5 rather than 2 or 3: 165518 + 5 =
        /// 165523. The layout is a property of the numbers only, and each accessor takes whatever
        /// count it is given.
        /// </summary>
        public static global::System.String GetCachedString6153() => global::App.Resources.StringTable.Cache[6153] ?? global::App.Resources.StringTable.DecodeAndCache(6153, 165518, 5);

        /// <summary>
        /// Run for 6154: 165523 + 16 = 165539, and its group reaches 165550.
        /// </summary>
        public static global::System.String GetCachedString6154() => global::App.Resources.StringTable.Cache[6154] ?? global::App.Resources.StringTable.DecodeAndCache(6154, 165523, 16);

        public static global::System.String GetCachedString6155() => global::App.Resources.StringTable.Cache[6155] ?? global::App.Resources.StringTable.DecodeAndCache(6155, 165539, 5);

        public static global::System.String GetCachedString6156() => global::App.Resources.StringTable.Cache[6156] ?? global::App.Resources.StringTable.DecodeAndCache(6156, 165544, 3);

        public static global::System.String GetCachedString6157() => global::App.Resources.StringTable.Cache[6157] ?? global::App.Resources.StringTable.DecodeAndCache(6157, 165547, 3);

        /// <summary>
        /// Run for 6158: 165550 + 12 = 165562, and its group reaches 165573.
        /// </summary>
        public static global::System.String GetCachedString6158() => global::App.Resources.StringTable.Cache[6158] ?? global::App.Resources.StringTable.DecodeAndCache(6158, 165550, 12);

        public static global::System.String GetCachedString6159() => global::App.Resources.StringTable.Cache[6159] ?? global::App.Resources.StringTable.DecodeAndCache(6159, 165562, 5);

        public static global::System.String GetCachedString6160() => global::App.Resources.StringTable.Cache[6160] ?? global::App.Resources.StringTable.DecodeAndCache(6160, 165567, 3);

        public static global::System.String GetCachedString6161() => global::App.Resources.StringTable.Cache[6161] ?? global::App.Resources.StringTable.DecodeAndCache(6161, 165570, 3);

        /// <summary>
        /// Run for 6162: 165573 + 22 = 165595. Its group has three entries, with 6163 and 6164
        /// reaching 165600 and 165603.
        /// </summary>
        public static global::System.String GetCachedString6162() => global::App.Resources.StringTable.Cache[6162] ?? global::App.Resources.StringTable.DecodeAndCache(6162, 165573, 22);

        public static global::System.String GetCachedString6163() => global::App.Resources.StringTable.Cache[6163] ?? global::App.Resources.StringTable.DecodeAndCache(6163, 165595, 5);

        public static global::System.String GetCachedString6164() => global::App.Resources.StringTable.Cache[6164] ?? global::App.Resources.StringTable.DecodeAndCache(6164, 165600, 3);

        /// <summary>
        /// Run for 6165: 165603 + 16 = 165619, and its group reaches 165630.
        /// </summary>
        public static global::System.String GetCachedString6165() => global::App.Resources.StringTable.Cache[6165] ?? global::App.Resources.StringTable.DecodeAndCache(6165, 165603, 16);

        public static global::System.String GetCachedString6166() => global::App.Resources.StringTable.Cache[6166] ?? global::App.Resources.StringTable.DecodeAndCache(6166, 165619, 5);

        public static global::System.String GetCachedString6167() => global::App.Resources.StringTable.Cache[6167] ?? global::App.Resources.StringTable.DecodeAndCache(6167, 165624, 3);

        public static global::System.String GetCachedString6168() => global::App.Resources.StringTable.Cache[6168] ?? global::App.Resources.StringTable.DecodeAndCache(6168, 165627, 3);

        /// <summary>
        /// Run for 6169: 165630 + 13 = 165643, and its group reaches 165654.
        /// </summary>
        public static global::System.String GetCachedString6169() => global::App.Resources.StringTable.Cache[6169] ?? global::App.Resources.StringTable.DecodeAndCache(6169, 165630, 13);

        public static global::System.String GetCachedString6170() => global::App.Resources.StringTable.Cache[6170] ?? global::App.Resources.StringTable.DecodeAndCache(6170, 165643, 5);

        public static global::System.String GetCachedString6171() => global::App.Resources.StringTable.Cache[6171] ?? global::App.Resources.StringTable.DecodeAndCache(6171, 165648, 3);

        public static global::System.String GetCachedString6172() => global::App.Resources.StringTable.Cache[6172] ?? global::App.Resources.StringTable.DecodeAndCache(6172, 165651, 3);

        /// <summary>
        /// Run for 6173: 165654 + 15 = 165669. Its group ends with a count of 2 at 165679.
        /// </summary>
        public static global::System.String GetCachedString6173() => global::App.Resources.StringTable.Cache[6173] ?? global::App.Resources.StringTable.DecodeAndCache(6173, 165654, 15);

        public static global::System.String GetCachedString6174() => global::App.Resources.StringTable.Cache[6174] ?? global::App.Resources.StringTable.DecodeAndCache(6174, 165669, 5);

        public static global::System.String GetCachedString6175() => global::App.Resources.StringTable.Cache[6175] ?? global::App.Resources.StringTable.DecodeAndCache(6175, 165674, 3);

        public static global::System.String GetCachedString6176() => global::App.Resources.StringTable.Cache[6176] ?? global::App.Resources.StringTable.DecodeAndCache(6176, 165677, 2);

        /// <summary>
        /// Run for 6177: 165679 + 17 = 165696. 6178 adds 5 to reach 165701, the last entry in the
        /// grouped stretch.
        /// </summary>
        public static global::System.String GetCachedString6177() => global::App.Resources.StringTable.Cache[6177] ?? global::App.Resources.StringTable.DecodeAndCache(6177, 165679, 17);

        public static global::System.String GetCachedString6178() => global::App.Resources.StringTable.Cache[6178] ?? global::App.Resources.StringTable.DecodeAndCache(6178, 165696, 5);

        /// <summary>
        /// The repeating layout ends here with a 42-unit run: 165701 + 42 = 165743, the start of
        /// 6180.
        /// </summary>
        public static global::System.String GetCachedString6179() => global::App.Resources.StringTable.Cache[6179] ?? global::App.Resources.StringTable.DecodeAndCache(6179, 165701, 42);

        public static global::System.String GetCachedString6180() => global::App.Resources.StringTable.Cache[6180] ?? global::App.Resources.StringTable.DecodeAndCache(6180, 165743, 21);

        public static global::System.String GetCachedString6181() => global::App.Resources.StringTable.Cache[6181] ?? global::App.Resources.StringTable.DecodeAndCache(6181, 165764, 10);

        /// <summary>
        /// 6182 and 6183 both have a count of 30: 165774 + 30 = 165804, then 165804 + 30 = 165834.
        /// </summary>
        public static global::System.String GetCachedString6182() => global::App.Resources.StringTable.Cache[6182] ?? global::App.Resources.StringTable.DecodeAndCache(6182, 165774, 30);

        public static global::System.String GetCachedString6183() => global::App.Resources.StringTable.Cache[6183] ?? global::App.Resources.StringTable.DecodeAndCache(6183, 165804, 30);

        public static global::System.String GetCachedString6184() => global::App.Resources.StringTable.Cache[6184] ?? global::App.Resources.StringTable.DecodeAndCache(6184, 165834, 11);

        public static global::System.String GetCachedString6185() => global::App.Resources.StringTable.Cache[6185] ?? global::App.Resources.StringTable.DecodeAndCache(6185, 165845, 30);

        /// <summary>
        /// Run for 6186: 165875 + 28 = 165903, followed by a 3-unit run to 165906.
        /// </summary>
        public static global::System.String GetCachedString6186() => global::App.Resources.StringTable.Cache[6186] ?? global::App.Resources.StringTable.DecodeAndCache(6186, 165875, 28);

        public static global::System.String GetCachedString6187() => global::App.Resources.StringTable.Cache[6187] ?? global::App.Resources.StringTable.DecodeAndCache(6187, 165903, 3);

        /// <summary>
        /// Run for 6188: 165906 + 2 = 165908, the start of 6189.
        /// </summary>
        public static global::System.String GetCachedString6188() => global::App.Resources.StringTable.Cache[6188] ?? global::App.Resources.StringTable.DecodeAndCache(6188, 165906, 2);

        public static global::System.String GetCachedString6189() => global::App.Resources.StringTable.Cache[6189] ?? global::App.Resources.StringTable.DecodeAndCache(6189, 165908, 13);

        /// <summary>
        /// This 41-unit run spans 165921 + 41 = 165962, the start of 6191.
        /// </summary>
        public static global::System.String GetCachedString6190() => global::App.Resources.StringTable.Cache[6190] ?? global::App.Resources.StringTable.DecodeAndCache(6190, 165921, 41);

        public static global::System.String GetCachedString6191() => global::App.Resources.StringTable.Cache[6191] ?? global::App.Resources.StringTable.DecodeAndCache(6191, 165962, 33);

        public static global::System.String GetCachedString6192() => global::App.Resources.StringTable.Cache[6192] ?? global::App.Resources.StringTable.DecodeAndCache(6192, 165995, 26);

        public static global::System.String GetCachedString6193() => global::App.Resources.StringTable.Cache[6193] ?? global::App.Resources.StringTable.DecodeAndCache(6193, 166021, 13);

        public static global::System.String GetCachedString6194() => global::App.Resources.StringTable.Cache[6194] ?? global::App.Resources.StringTable.DecodeAndCache(6194, 166034, 23);

        /// <summary>
        /// Run for 6195: 166057 + 30 = 166087. From 6196 to 6215 a count of 9 falls on every second
        /// entry.
        /// </summary>
        public static global::System.String GetCachedString6195() => global::App.Resources.StringTable.Cache[6195] ?? global::App.Resources.StringTable.DecodeAndCache(6195, 166057, 30);

        /// <summary>
        /// Run for 6196: 166087 + 4 = 166091. Then 6197 adds 9 to reach 166100.
        /// </summary>
        public static global::System.String GetCachedString6196() => global::App.Resources.StringTable.Cache[6196] ?? global::App.Resources.StringTable.DecodeAndCache(6196, 166087, 4);

        public static global::System.String GetCachedString6197() => global::App.Resources.StringTable.Cache[6197] ?? global::App.Resources.StringTable.DecodeAndCache(6197, 166091, 9);

        public static global::System.String GetCachedString6198() => global::App.Resources.StringTable.Cache[6198] ?? global::App.Resources.StringTable.DecodeAndCache(6198, 166100, 5);

        public static global::System.String GetCachedString6199() => global::App.Resources.StringTable.Cache[6199] ?? global::App.Resources.StringTable.DecodeAndCache(6199, 166105, 9);

        public static global::System.String GetCachedString6200() => global::App.Resources.StringTable.Cache[6200] ?? global::App.Resources.StringTable.DecodeAndCache(6200, 166114, 5);

        /// <summary>
        /// Run for 6201 with the alternating count of 9: 166119 + 9 = 166128. 6202 then adds 4.
        /// </summary>
        public static global::System.String GetCachedString6201() => global::App.Resources.StringTable.Cache[6201] ?? global::App.Resources.StringTable.DecodeAndCache(6201, 166119, 9);

        public static global::System.String GetCachedString6202() => global::App.Resources.StringTable.Cache[6202] ?? global::App.Resources.StringTable.DecodeAndCache(6202, 166128, 4);

        public static global::System.String GetCachedString6203() => global::App.Resources.StringTable.Cache[6203] ?? global::App.Resources.StringTable.DecodeAndCache(6203, 166132, 9);

        public static global::System.String GetCachedString6204() => global::App.Resources.StringTable.Cache[6204] ?? global::App.Resources.StringTable.DecodeAndCache(6204, 166141, 6);

        /// <summary>
        /// Run for 6205: 166147 + 9 = 166156. Between the 9s the counts vary (6, 8, 4, 4, 7, 7), so
        /// each start must still be computed from the one before.
        /// </summary>
        public static global::System.String GetCachedString6205() => global::App.Resources.StringTable.Cache[6205] ?? global::App.Resources.StringTable.DecodeAndCache(6205, 166147, 9);

        public static global::System.String GetCachedString6206() => global::App.Resources.StringTable.Cache[6206] ?? global::App.Resources.StringTable.DecodeAndCache(6206, 166156, 8);

        public static global::System.String GetCachedString6207() => global::App.Resources.StringTable.Cache[6207] ?? global::App.Resources.StringTable.DecodeAndCache(6207, 166164, 9);

        public static global::System.String GetCachedString6208() => global::App.Resources.StringTable.Cache[6208] ?? global::App.Resources.StringTable.DecodeAndCache(6208, 166173, 4);

        public static global::System.String GetCachedString6209() => global::App.Resources.StringTable.Cache[6209] ?? global::App.Resources.StringTable.DecodeAndCache(6209, 166177, 9);

        public static global::System.String GetCachedString6210() => global::App.Resources.StringTable.Cache[6210] ?? global::App.Resources.StringTable.DecodeAndCache(6210, 166186, 4);

        /// <summary>
        /// Run for 6211: 166190 + 9 = 166199. 6212 adds 7 to reach 166206.
        /// </summary>
        public static global::System.String GetCachedString6211() => global::App.Resources.StringTable.Cache[6211] ?? global::App.Resources.StringTable.DecodeAndCache(6211, 166190, 9);

        public static global::System.String GetCachedString6212() => global::App.Resources.StringTable.Cache[6212] ?? global::App.Resources.StringTable.DecodeAndCache(6212, 166199, 7);

        public static global::System.String GetCachedString6213() => global::App.Resources.StringTable.Cache[6213] ?? global::App.Resources.StringTable.DecodeAndCache(6213, 166206, 9);

        public static global::System.String GetCachedString6214() => global::App.Resources.StringTable.Cache[6214] ?? global::App.Resources.StringTable.DecodeAndCache(6214, 166215, 7);

        /// <summary>
        /// The last 9 in the alternating stretch: 166222 + 9 = 166231, where 6216 begins.
        /// </summary>
        public static global::System.String GetCachedString6215() => global::App.Resources.StringTable.Cache[6215] ?? global::App.Resources.StringTable.DecodeAndCache(6215, 166222, 9);

        /// <summary>
        /// Run for 6216: 166231 + 13 = 166244, followed by 18 units to reach 166262.
        /// </summary>
        public static global::System.String GetCachedString6216() => global::App.Resources.StringTable.Cache[6216] ?? global::App.Resources.StringTable.DecodeAndCache(6216, 166231, 13);

        public static global::System.String GetCachedString6217() => global::App.Resources.StringTable.Cache[6217] ?? global::App.Resources.StringTable.DecodeAndCache(6217, 166244, 18);

        /// <summary>
        /// Run for 6218: 166262 + 2 = 166264, the start of 6219.
        /// </summary>
        public static global::System.String GetCachedString6218() => global::App.Resources.StringTable.Cache[6218] ?? global::App.Resources.StringTable.DecodeAndCache(6218, 166262, 2);

        public static global::System.String GetCachedString6219() => global::App.Resources.StringTable.Cache[6219] ?? global::App.Resources.StringTable.DecodeAndCache(6219, 166264, 9);

        /// <summary>
        /// Run for 6220: 166273 + 20 = 166293, after which 6221 adds 19.
        /// </summary>
        public static global::System.String GetCachedString6220() => global::App.Resources.StringTable.Cache[6220] ?? global::App.Resources.StringTable.DecodeAndCache(6220, 166273, 20);

        public static global::System.String GetCachedString6221() => global::App.Resources.StringTable.Cache[6221] ?? global::App.Resources.StringTable.DecodeAndCache(6221, 166293, 19);

        public static global::System.String GetCachedString6222() => global::App.Resources.StringTable.Cache[6222] ?? global::App.Resources.StringTable.DecodeAndCache(6222, 166312, 18);

        public static global::System.String GetCachedString6223() => global::App.Resources.StringTable.Cache[6223] ?? global::App.Resources.StringTable.DecodeAndCache(6223, 166330, 19);

        public static global::System.String GetCachedString6224() => global::App.Resources.StringTable.Cache[6224] ?? global::App.Resources.StringTable.DecodeAndCache(6224, 166349, 18);

        /// <summary>
        /// Run for 6225: 166367 + 8 = 166375, the start of 6226.
        /// </summary>
        public static global::System.String GetCachedString6225() => global::App.Resources.StringTable.Cache[6225] ?? global::App.Resources.StringTable.DecodeAndCache(6225, 166367, 8);

        public static global::System.String GetCachedString6226() => global::App.Resources.StringTable.Cache[6226] ?? global::App.Resources.StringTable.DecodeAndCache(6226, 166375, 16);

        public static global::System.String GetCachedString6227() => global::App.Resources.StringTable.Cache[6227] ?? global::App.Resources.StringTable.DecodeAndCache(6227, 166391, 19);

        /// <summary>
        /// Run for 6228: 166410 + 7 = 166417, then two 9-unit runs reach 166435.
        /// </summary>
        public static global::System.String GetCachedString6228() => global::App.Resources.StringTable.Cache[6228] ?? global::App.Resources.StringTable.DecodeAndCache(6228, 166410, 7);

        public static global::System.String GetCachedString6229() => global::App.Resources.StringTable.Cache[6229] ?? global::App.Resources.StringTable.DecodeAndCache(6229, 166417, 9);

        public static global::System.String GetCachedString6230() => global::App.Resources.StringTable.Cache[6230] ?? global::App.Resources.StringTable.DecodeAndCache(6230, 166426, 9);

        public static global::System.String GetCachedString6231() => global::App.Resources.StringTable.Cache[6231] ?? global::App.Resources.StringTable.DecodeAndCache(6231, 166435, 10);

        public static global::System.String GetCachedString6232() => global::App.Resources.StringTable.Cache[6232] ?? global::App.Resources.StringTable.DecodeAndCache(6232, 166445, 10);

        /// <summary>
        /// Run for 6233: 166455 + 6 = 166461, the start of 6234.
        /// </summary>
        public static global::System.String GetCachedString6233() => global::App.Resources.StringTable.Cache[6233] ?? global::App.Resources.StringTable.DecodeAndCache(6233, 166455, 6);

        public static global::System.String GetCachedString6234() => global::App.Resources.StringTable.Cache[6234] ?? global::App.Resources.StringTable.DecodeAndCache(6234, 166461, 7);

        public static global::System.String GetCachedString6235() => global::App.Resources.StringTable.Cache[6235] ?? global::App.Resources.StringTable.DecodeAndCache(6235, 166468, 14);

        public static global::System.String GetCachedString6236() => global::App.Resources.StringTable.Cache[6236] ?? global::App.Resources.StringTable.DecodeAndCache(6236, 166482, 15);

        /// <summary>
        /// Run for 6237: 166497 + 11 = 166508. 6239 and 6240 repeat the count of 11.
        /// </summary>
        public static global::System.String GetCachedString6237() => global::App.Resources.StringTable.Cache[6237] ?? global::App.Resources.StringTable.DecodeAndCache(6237, 166497, 11);

        public static global::System.String GetCachedString6238() => global::App.Resources.StringTable.Cache[6238] ?? global::App.Resources.StringTable.DecodeAndCache(6238, 166508, 12);

        public static global::System.String GetCachedString6239() => global::App.Resources.StringTable.Cache[6239] ?? global::App.Resources.StringTable.DecodeAndCache(6239, 166520, 11);

        public static global::System.String GetCachedString6240() => global::App.Resources.StringTable.Cache[6240] ?? global::App.Resources.StringTable.DecodeAndCache(6240, 166531, 11);

        public static global::System.String GetCachedString6241() => global::App.Resources.StringTable.Cache[6241] ?? global::App.Resources.StringTable.DecodeAndCache(6241, 166542, 13);

        /// <summary>
        /// Run for 6242: 166555 + 13 = 166568, the same count as 6241 one entry earlier.
        /// </summary>
        public static global::System.String GetCachedString6242() => global::App.Resources.StringTable.Cache[6242] ?? global::App.Resources.StringTable.DecodeAndCache(6242, 166555, 13);

        public static global::System.String GetCachedString6243() => global::App.Resources.StringTable.Cache[6243] ?? global::App.Resources.StringTable.DecodeAndCache(6243, 166568, 9);

        public static global::System.String GetCachedString6244() => global::App.Resources.StringTable.Cache[6244] ?? global::App.Resources.StringTable.DecodeAndCache(6244, 166577, 10);

        public static global::System.String GetCachedString6245() => global::App.Resources.StringTable.Cache[6245] ?? global::App.Resources.StringTable.DecodeAndCache(6245, 166587, 10);

        /// <summary>
        /// Run for 6246: 166597 + 15 = 166612, the start of 6247.
        /// </summary>
        public static global::System.String GetCachedString6246() => global::App.Resources.StringTable.Cache[6246] ?? global::App.Resources.StringTable.DecodeAndCache(6246, 166597, 15);

        public static global::System.String GetCachedString6247() => global::App.Resources.StringTable.Cache[6247] ?? global::App.Resources.StringTable.DecodeAndCache(6247, 166612, 14);

        public static global::System.String GetCachedString6248() => global::App.Resources.StringTable.Cache[6248] ?? global::App.Resources.StringTable.DecodeAndCache(6248, 166626, 10);

        public static global::System.String GetCachedString6249() => global::App.Resources.StringTable.Cache[6249] ?? global::App.Resources.StringTable.DecodeAndCache(6249, 166636, 10);

        /// <summary>
        /// Run for 6250: 166646 + 14 = 166660, then 9 more units to 166669.
        /// </summary>
        public static global::System.String GetCachedString6250() => global::App.Resources.StringTable.Cache[6250] ?? global::App.Resources.StringTable.DecodeAndCache(6250, 166646, 14);

        public static global::System.String GetCachedString6251() => global::App.Resources.StringTable.Cache[6251] ?? global::App.Resources.StringTable.DecodeAndCache(6251, 166660, 9);

        public static global::System.String GetCachedString6252() => global::App.Resources.StringTable.Cache[6252] ?? global::App.Resources.StringTable.DecodeAndCache(6252, 166669, 13);

        public static global::System.String GetCachedString6253() => global::App.Resources.StringTable.Cache[6253] ?? global::App.Resources.StringTable.DecodeAndCache(6253, 166682, 10);

        public static global::System.String GetCachedString6254() => global::App.Resources.StringTable.Cache[6254] ?? global::App.Resources.StringTable.DecodeAndCache(6254, 166692, 15);

        public static global::System.String GetCachedString6255() => global::App.Resources.StringTable.Cache[6255] ?? global::App.Resources.StringTable.DecodeAndCache(6255, 166707, 8);

        public static global::System.String GetCachedString6256() => global::App.Resources.StringTable.Cache[6256] ?? global::App.Resources.StringTable.DecodeAndCache(6256, 166715, 13);

        /// <summary>
        /// Run for 6257: 166728 + 4 = 166732, the start of 6258.
        /// </summary>
        public static global::System.String GetCachedString6257() => global::App.Resources.StringTable.Cache[6257] ?? global::App.Resources.StringTable.DecodeAndCache(6257, 166728, 4);

        public static global::System.String GetCachedString6258() => global::App.Resources.StringTable.Cache[6258] ?? global::App.Resources.StringTable.DecodeAndCache(6258, 166732, 14);

        public static global::System.String GetCachedString6259() => global::App.Resources.StringTable.Cache[6259] ?? global::App.Resources.StringTable.DecodeAndCache(6259, 166746, 17);

        /// <summary>
        /// Run for 6260: 166763 + 24 = 166787. The count of 24 comes back three times from 6267 on.
        /// </summary>
        public static global::System.String GetCachedString6260() => global::App.Resources.StringTable.Cache[6260] ?? global::App.Resources.StringTable.DecodeAndCache(6260, 166763, 24);

        public static global::System.String GetCachedString6261() => global::App.Resources.StringTable.Cache[6261] ?? global::App.Resources.StringTable.DecodeAndCache(6261, 166787, 15);

        /// <summary>
        /// Run for 6262: 166802 + 28 = 166830, the start of 6263.
        /// </summary>
        public static global::System.String GetCachedString6262() => global::App.Resources.StringTable.Cache[6262] ?? global::App.Resources.StringTable.DecodeAndCache(6262, 166802, 28);

        public static global::System.String GetCachedString6263() => global::App.Resources.StringTable.Cache[6263] ?? global::App.Resources.StringTable.DecodeAndCache(6263, 166830, 25);

        public static global::System.String GetCachedString6264() => global::App.Resources.StringTable.Cache[6264] ?? global::App.Resources.StringTable.DecodeAndCache(6264, 166855, 21);

        /// <summary>
        /// Run for 6265: 166876 + 3 = 166879, the start of the 27-unit run at 6266.
        /// </summary>
        public static global::System.String GetCachedString6265() => global::App.Resources.StringTable.Cache[6265] ?? global::App.Resources.StringTable.DecodeAndCache(6265, 166876, 3);

        public static global::System.String GetCachedString6266() => global::App.Resources.StringTable.Cache[6266] ?? global::App.Resources.StringTable.DecodeAndCache(6266, 166879, 27);

        /// <summary>
        /// 6267, 6268 and 6269 all have a count of 24: 166906 to 166930 to 166954 to 166978.
        /// </summary>
        public static global::System.String GetCachedString6267() => global::App.Resources.StringTable.Cache[6267] ?? global::App.Resources.StringTable.DecodeAndCache(6267, 166906, 24);

        public static global::System.String GetCachedString6268() => global::App.Resources.StringTable.Cache[6268] ?? global::App.Resources.StringTable.DecodeAndCache(6268, 166930, 24);

        public static global::System.String GetCachedString6269() => global::App.Resources.StringTable.Cache[6269] ?? global::App.Resources.StringTable.DecodeAndCache(6269, 166954, 24);

        /// <summary>
        /// Run for 6270: 166978 + 30 = 167008, the start of 6271.
        /// </summary>
        public static global::System.String GetCachedString6270() => global::App.Resources.StringTable.Cache[6270] ?? global::App.Resources.StringTable.DecodeAndCache(6270, 166978, 30);

        public static global::System.String GetCachedString6271() => global::App.Resources.StringTable.Cache[6271] ?? global::App.Resources.StringTable.DecodeAndCache(6271, 167008, 22);

        public static global::System.String GetCachedString6272() => global::App.Resources.StringTable.Cache[6272] ?? global::App.Resources.StringTable.DecodeAndCache(6272, 167030, 10);

        public static global::System.String GetCachedString6273() => global::App.Resources.StringTable.Cache[6273] ?? global::App.Resources.StringTable.DecodeAndCache(6273, 167040, 16);

        /// <summary>
        /// Run for 6274: 167056 + 6 = 167062, the start of 6275.
        /// </summary>
        public static global::System.String GetCachedString6274() => global::App.Resources.StringTable.Cache[6274] ?? global::App.Resources.StringTable.DecodeAndCache(6274, 167056, 6);

        public static global::System.String GetCachedString6275() => global::App.Resources.StringTable.Cache[6275] ?? global::App.Resources.StringTable.DecodeAndCache(6275, 167062, 16);

        public static global::System.String GetCachedString6276() => global::App.Resources.StringTable.Cache[6276] ?? global::App.Resources.StringTable.DecodeAndCache(6276, 167078, 14);

        public static global::System.String GetCachedString6277() => global::App.Resources.StringTable.Cache[6277] ?? global::App.Resources.StringTable.DecodeAndCache(6277, 167092, 12);

        public static global::System.String GetCachedString6278() => global::App.Resources.StringTable.Cache[6278] ?? global::App.Resources.StringTable.DecodeAndCache(6278, 167104, 7);

        public static global::System.String GetCachedString6279() => global::App.Resources.StringTable.Cache[6279] ?? global::App.Resources.StringTable.DecodeAndCache(6279, 167111, 20);

        public static global::System.String GetCachedString6280() => global::App.Resources.StringTable.Cache[6280] ?? global::App.Resources.StringTable.DecodeAndCache(6280, 167131, 22);

        /// <summary>
        /// 6281 and 6282 both have a count of 3: 167153 + 3 = 167156, then 167156 + 3 = 167159.
        /// </summary>
        public static global::System.String GetCachedString6281() => global::App.Resources.StringTable.Cache[6281] ?? global::App.Resources.StringTable.DecodeAndCache(6281, 167153, 3);

        public static global::System.String GetCachedString6282() => global::App.Resources.StringTable.Cache[6282] ?? global::App.Resources.StringTable.DecodeAndCache(6282, 167156, 3);

        public static global::System.String GetCachedString6283() => global::App.Resources.StringTable.Cache[6283] ?? global::App.Resources.StringTable.DecodeAndCache(6283, 167159, 12);

        public static global::System.String GetCachedString6284() => global::App.Resources.StringTable.Cache[6284] ?? global::App.Resources.StringTable.DecodeAndCache(6284, 167171, 5);

        /// <summary>
        /// Run for 6285: 167176 + 17 = 167193, the start of 6286.
        /// </summary>
        public static global::System.String GetCachedString6285() => global::App.Resources.StringTable.Cache[6285] ?? global::App.Resources.StringTable.DecodeAndCache(6285, 167176, 17);

        public static global::System.String GetCachedString6286() => global::App.Resources.StringTable.Cache[6286] ?? global::App.Resources.StringTable.DecodeAndCache(6286, 167193, 15);

        public static global::System.String GetCachedString6287() => global::App.Resources.StringTable.Cache[6287] ?? global::App.Resources.StringTable.DecodeAndCache(6287, 167208, 4);

        public static global::System.String GetCachedString6288() => global::App.Resources.StringTable.Cache[6288] ?? global::App.Resources.StringTable.DecodeAndCache(6288, 167212, 3);

        /// <summary>
        /// Another single-unit run: 167215 + 1 = 167216, the start of 6290.
        /// </summary>
        public static global::System.String GetCachedString6289() => global::App.Resources.StringTable.Cache[6289] ?? global::App.Resources.StringTable.DecodeAndCache(6289, 167215, 1);

        public static global::System.String GetCachedString6290() => global::App.Resources.StringTable.Cache[6290] ?? global::App.Resources.StringTable.DecodeAndCache(6290, 167216, 5);

        /// <summary>
        /// Run for 6291: 167221 + 2 = 167223, exactly the start given to 6292.
        /// </summary>
        public static global::System.String GetCachedString6291() => global::App.Resources.StringTable.Cache[6291] ?? global::App.Resources.StringTable.DecodeAndCache(6291, 167221, 2);

        /// <summary>
        /// The last accessor here: 167223 + 2 = 167225. The runs together cover 167225 − 161855 =
        /// 5370 units across 391 accessors, and Cache must accept every index up to 6292. An
        /// accessor added after this one would keep the tiling only by starting at 167225.
        /// </summary>
        public static global::System.String GetCachedString6292() => global::App.Resources.StringTable.Cache[6292] ?? global::App.Resources.StringTable.DecodeAndCache(6292, 167223, 2);
    }
}
