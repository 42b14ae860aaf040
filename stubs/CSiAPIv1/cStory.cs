// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Linq;

namespace CSiAPIv1
{
    /// <summary>The model's stories in memory: a base elevation and, per story, its name and height.</summary>
    public class cStory
    {
        internal double BaseElevation { get; private set; }
        internal string[] Names { get; private set; } = Array.Empty<string>();
        internal double[] Heights { get; private set; } = Array.Empty<double>();

        /// <summary>
        /// The master, similar-to, splice and color arguments are ignored here, so GetStories_2
        /// reports no master stories, "None", no splices and zero colors.
        /// </summary>
        public int SetStories_2(double BaseElevation, int NumberStories, ref string[] StoryNames, ref double[] StoryHeights,
            ref bool[] IsMasterStory, ref string[] SimilarToStory, ref bool[] SpliceAbove, ref double[] SpliceHeight, ref int[] color)
        {
            if (NumberStories < 1 || StoryNames == null || StoryHeights == null
                || StoryNames.Length < NumberStories || StoryHeights.Length < NumberStories
                || StoryHeights.Take(NumberStories).Any(h => h <= 0)) return 1;
            this.BaseElevation = BaseElevation;
            Names = StoryNames.Take(NumberStories).ToArray();
            Heights = StoryHeights.Take(NumberStories).ToArray();
            return 0;
        }

        public int GetStories_2(ref double BaseElevation, ref int NumberStories, ref string[] StoryNames, ref double[] StoryElevations,
            ref double[] StoryHeights, ref bool[] IsMasterStory, ref string[] SimilarToStory, ref bool[] SpliceAbove,
            ref double[] SpliceHeight, ref int[] color)
        {
            int n = Names.Length;
            BaseElevation = this.BaseElevation;
            NumberStories = n;
            StoryNames = (string[])Names.Clone();
            StoryHeights = (double[])Heights.Clone();
            StoryElevations = new double[n];
            double cota = this.BaseElevation;
            for (int i = 0; i < n; i++) StoryElevations[i] = cota += Heights[i];
            IsMasterStory = new bool[n];
            SimilarToStory = Enumerable.Repeat("None", n).ToArray();
            SpliceAbove = new bool[n];
            SpliceHeight = new double[n];
            color = new int[n];
            return 0;
        }
    }
}
