/*
 * k-means clustering of byte vectors (CorePalette clusters the X, Y, Z bytes of colours).
 * Setup(dimension, offset, maxCluster, numSample, minDist, minCount, isRandomSeed):
 *   each sample is data[offset .. offset + dimension - 1]; at most maxCluster clusters; numSample
 *   is the expected number of samples (the store grows past it); clusters whose centres are
 *   closer than minDist are merged; clusters with fewer than minCount members are dropped;
 *   isRandomSeed picks the first centres at random (fixed seed) instead of farthest-first.
 * Exe(loops, merge, reso):
 *   seeds up to maxCluster centres, each at least minDist from the others (farthest-first:
 *   the first sample, then always the sample farthest from all centres), then runs up to loops
 *   k-means rounds (assign each sample to the nearest centre, move centres to the means, drop
 *   small clusters, merge at most merge pairs of too-close centres) until nothing changes.
 *   Then, reso times, the sample farthest from its centre becomes a new centre if it is at least
 *   minDist away and there is room, and the k-means rounds run again.
 * Distances are Euclidean on the byte values.
 */
using System;

namespace BRANENO.Lib.Clustering
{
    public class CoreClustering
    {
        /// <summary>
        /// Number of live clusters; the first NumberOfCluster rows of Center and entries of Count
        /// are valid, and GetCluster and GetLabel read only those.
        /// </summary>
        public int NumberOfCluster;

        private int Dimension;
        private int Offset;
        private int MaxCluster;
        /// <summary>
        /// Kept squared so it can be compared with the squared distances from SampleDist and
        /// CenterDist without a square root; for example, minDist 10 gives 100.
        /// </summary>
        private double MinDistSq;
        private int MinCount;
        private bool IsRandomSeed;
        /// <summary>
        /// Samples are packed without the offset, Dimension bytes each, so sample i starts at i *
        /// Dimension.
        /// </summary>
        private byte[] Sample = new byte[0];
        private int NumberOfSample;
        /// <summary>
        /// Cluster index of each sample, valid after Rounds; DropSmall and Merge renumber clusters,
        /// so labels are stale until the next Assign.
        /// </summary>
        private int[] Label = new int[0];
        /// <summary>
        /// Centre c occupies Center[c * Dimension .. c * Dimension + Dimension - 1], with room for
        /// MaxCluster centres.
        /// </summary>
        private double[] Center = new double[0];
        /// <summary>
        /// Member counts from the last Update, shifted along with Center by RemoveCenter and summed
        /// by Merge.
        /// </summary>
        private int[] Count = new int[0];

        public void Setup(int dimension, int offset, int maxCluster, int numSample, int minDist, int minCount, bool isRandomSeed)
        {
            Dimension = dimension;
            Offset = offset;
            MaxCluster = maxCluster;
            // The cast to double keeps a large minDist from overflowing int when squared.
            MinDistSq = (double)minDist * minDist;
            MinCount = minCount;
            IsRandomSeed = isRandomSeed;
            // Math.Max keeps the store at least one sample long, so the doubling in AddSample
            // never starts from zero length.
            Sample = new byte[Math.Max(1, numSample) * dimension];
            NumberOfSample = 0;
            NumberOfCluster = 0;
            Center = new double[maxCluster * dimension];
            Count = new int[maxCluster];
        }

        public void AddSample(byte[] data)
        {
            // Grows by doubling; with dimension 3 and numSample 2 the store goes from 6 to 12
            // bytes when the third sample arrives.
            if ((NumberOfSample + 1) * Dimension > Sample.Length)
            {
                Array.Resize(ref Sample, Sample.Length * 2);
            }
            // Reads data[Offset ..], so data must hold at least Offset + Dimension bytes.
            Array.Copy(data, Offset, Sample, NumberOfSample * Dimension, Dimension);
            NumberOfSample++;
        }

        public void Exe(int loops, int merge, int reso)
        {
            // Labels start at zero on every run, so the first Assign reports a change unless every
            // sample belongs to cluster 0.
            Label = new int[NumberOfSample];
            NumberOfCluster = 0;
            if (NumberOfSample == 0)
            {
                return;
            }
            if (IsRandomSeed)
            {
                SeedRandom();
            }
            else
            {
                SeedFarthest();
            }
            Rounds(loops, merge);
            // Each pass adds at most one centre and re-runs k-means; the loop ends early when
            // there is no room or no sample is far enough from its centre.
            for (int n = 0; n < reso && NumberOfCluster < MaxCluster; n++)
            {
                int worst = -1;
                // Starting at MinDistSq means only a sample at least minDist from its own centre
                // can be picked, and the farthest such sample wins.
                double worstDist = MinDistSq;
                for (int i = 0; i < NumberOfSample; i++)
                {
                    // Relies on Label being current, which the final Assign in Rounds guarantees.
                    double d = SampleDist(i, Label[i]);
                    if (d >= worstDist)
                    {
                        worst = i;
                        worstDist = d;
                    }
                }
                if (worst < 0)
                {
                    break;
                }
                AddCenter(worst);
                Rounds(loops, merge);
            }
        }

        public double GetCluster(int c, int dim)
        {
            return Center[c * Dimension + dim];
        }

        /// <summary>
        /// With no clusters the loop is skipped and 0 is returned; on equal distances the lower
        /// cluster index wins because the comparison is strict.
        /// </summary>
        public int GetLabel(byte[] data)
        {
            int best = 0;
            double bestDist = double.MaxValue;
            for (int c = 0; c < NumberOfCluster; c++)
            {
                double d = 0.0;
                for (int k = 0; k < Dimension; k++)
                {
                    double v = data[Offset + k] - Center[c * Dimension + k];
                    d += v * v;
                }
                if (d < bestDist)
                {
                    best = c;
                    bestDist = d;
                }
            }
            return best;
        }

        private void SeedFarthest()
        {
            // nearest[i] holds the squared distance from sample i to its closest centre so far, so
            // each new centre costs one pass over the samples.
            double[] nearest = new double[NumberOfSample];
            int next = 0;
            while (NumberOfCluster < MaxCluster)
            {
                AddCenter(next);
                int c = NumberOfCluster - 1;
                double farthest = -1.0;
                for (int i = 0; i < NumberOfSample; i++)
                {
                    double d = SampleDist(i, c);
                    // For the first centre nearest holds nothing yet, so it is filled outright
                    // rather than compared.
                    if (c == 0 || d < nearest[i])
                    {
                        nearest[i] = d;
                    }
                    if (nearest[i] > farthest)
                    {
                        farthest = nearest[i];
                        next = i;
                    }
                }
                // Stops when even the farthest sample is closer than minDist, or when every sample
                // lies on a centre, so no duplicate centre is added.
                if (farthest < MinDistSq || farthest == 0.0)
                {
                    break;
                }
            }
        }

        private void SeedRandom()
        {
            // Seeded with a constant, so every run picks the same candidates for the same samples.
            Noise.RandomMD random = new Noise.RandomMD();
            random.Randomize(1);
            // Tries at most four candidates per wanted cluster, so fewer than MaxCluster centres
            // may result.
            for (int n = 0; n < MaxCluster * 4 && NumberOfCluster < MaxCluster; n++)
            {
                int i = random.RandomInt(NumberOfSample);
                bool isFar = true;
                for (int c = 0; c < NumberOfCluster; c++)
                {
                    double d = SampleDist(i, c);
                    // The zero test rejects a sample that coincides with a centre even when
                    // minDist is 0.
                    if (d < MinDistSq || d == 0.0)
                    {
                        isFar = false;
                    }
                }
                if (isFar)
                {
                    AddCenter(i);
                }
            }
        }

        private void AddCenter(int sample)
        {
            for (int k = 0; k < Dimension; k++)
            {
                Center[NumberOfCluster * Dimension + k] = Sample[sample * Dimension + k];
            }
            NumberOfCluster++;
        }

        private void Rounds(int loops, int merge)
        {
            for (int n = 0; n < loops; n++)
            {
                bool isChanged = Assign();
                Update();
                isChanged |= DropSmall();
                isChanged |= Merge(merge);
                // Stops once a round changes no label and drops or merges no cluster, or after
                // loops rounds.
                if (!isChanged)
                {
                    break;
                }
            }
            // Re-labels against the final centres, since the last DropSmall or Merge may have
            // removed or renumbered clusters.
            Assign();
        }

        private bool Assign()
        {
            bool isChanged = false;
            // Each stored sample is copied to data[Offset ..] so GetLabel, which reads at Offset,
            // can serve both stored samples and caller data.
            byte[] data = new byte[Offset + Dimension];
            for (int i = 0; i < NumberOfSample; i++)
            {
                Array.Copy(Sample, i * Dimension, data, Offset, Dimension);
                int c = GetLabel(data);
                if (c != Label[i])
                {
                    Label[i] = c;
                    isChanged = true;
                }
            }
            return isChanged;
        }

        private void Update()
        {
            double[] sum = new double[NumberOfCluster * Dimension];
            Array.Clear(Count, 0, Count.Length);
            for (int i = 0; i < NumberOfSample; i++)
            {
                int c = Label[i];
                Count[c]++;
                for (int k = 0; k < Dimension; k++)
                {
                    sum[c * Dimension + k] += Sample[i * Dimension + k];
                }
            }
            for (int c = 0; c < NumberOfCluster; c++)
            {
                // A cluster with no members keeps its previous centre instead of dividing by zero.
                if (Count[c] > 0)
                {
                    for (int k = 0; k < Dimension; k++)
                    {
                        Center[c * Dimension + k] = sum[c * Dimension + k] / Count[c];
                    }
                }
            }
        }

        private bool DropSmall()
        {
            bool isDropped = false;
            // Walks from the highest index down so that RemoveCenter's shift does not skip the
            // next cluster to check, and always keeps at least one cluster.
            for (int c = NumberOfCluster - 1; c >= 0 && NumberOfCluster > 1; c--)
            {
                if (Count[c] < MinCount)
                {
                    RemoveCenter(c);
                    isDropped = true;
                }
            }
            return isDropped;
        }

        private bool Merge(int merge)
        {
            bool isMerged = false;
            for (int n = 0; n < merge && NumberOfCluster > 1; n++)
            {
                // Each pass finds the closest pair of centres; merging stops once that pair is at
                // least minDist apart.
                int a = 0, b = 1;
                double best = double.MaxValue;
                for (int i = 0; i < NumberOfCluster; i++)
                {
                    for (int j = i + 1; j < NumberOfCluster; j++)
                    {
                        double d = CenterDist(i, j);
                        if (d < best)
                        {
                            best = d;
                            a = i;
                            b = j;
                        }
                    }
                }
                if (best >= MinDistSq)
                {
                    break;
                }
                // Math.Max keeps the divisor at least 1 when both clusters are empty.
                int total = Math.Max(1, Count[a] + Count[b]);
                for (int k = 0; k < Dimension; k++)
                {
                    // Weighted mean of the two centres; 3 members at 10 and 1 member at 14 give
                    // (30 + 14) / 4 = 11.
                    Center[a * Dimension + k] = (Center[a * Dimension + k] * Count[a] + Center[b * Dimension + k] * Count[b]) / total;
                }
                Count[a] += Count[b];
                RemoveCenter(b);
                isMerged = true;
            }
            return isMerged;
        }

        private void RemoveCenter(int c)
        {
            // Centres and counts after c move down one slot, so higher cluster indices drop by
            // one.
            NumberOfCluster--;
            Array.Copy(Center, (c + 1) * Dimension, Center, c * Dimension, (NumberOfCluster - c) * Dimension);
            Array.Copy(Count, c + 1, Count, c, NumberOfCluster - c);
        }

        private double SampleDist(int i, int c)
        {
            double d = 0.0;
            for (int k = 0; k < Dimension; k++)
            {
                double v = Sample[i * Dimension + k] - Center[c * Dimension + k];
                d += v * v;
            }
            return d;
        }

        private double CenterDist(int a, int b)
        {
            double d = 0.0;
            for (int k = 0; k < Dimension; k++)
            {
                double v = Center[a * Dimension + k] - Center[b * Dimension + k];
                d += v * v;
            }
            return d;
        }
    }
}
