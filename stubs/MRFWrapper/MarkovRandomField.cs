// Stand-in for the MRF optimiser library: a plain iterated conditional modes (ICM) solver.
using System.Collections.Generic;

namespace MRFWrapper
{
    public class MarkovRandomField
    {
        // Minimises sum_i unary[i, l_i] + sum_p weights[p] * pairwise[l_a, l_b];
        // writes the labels into labeling and returns their energy.
        // lastLabelOfNode[i] is the last of node i's own labels, which follow node i-1's.
        public unsafe double run(int nNodes, int nLabels, double* unary, int nPairs, int* pairs,
            double* pairwise, int maxIters, double* weights, int* lastLabelOfNode, int* labeling)
        {
            // Pairs touching each node
            var incident = new List<int>[nNodes];
            for (int i = 0; i < nNodes; i++)
                incident[i] = new List<int>();
            for (int p = 0; p < nPairs; p++)
            {
                incident[pairs[2 * p]].Add(p);
                if (pairs[2 * p + 1] != pairs[2 * p])
                    incident[pairs[2 * p + 1]].Add(p);
            }

            // Initialise: unary plus the best case of every incident pair
            for (int i = 0; i < nNodes; i++)
            {
                int best = 0;
                double bestCost = double.MaxValue;
                for (int l = 0; l < nLabels; l++)
                {
                    double c = unary[i * nLabels + l];
                    foreach (int p in incident[i])
                    {
                        bool first = pairs[2 * p] == i;
                        int other = first ? pairs[2 * p + 1] : pairs[2 * p];
                        double m = double.MaxValue;
                        for (int o = other == 0 ? 0 : lastLabelOfNode[other - 1] + 1; o <= lastLabelOfNode[other]; o++)
                        {
                            double v = first ? pairwise[l * nLabels + o] : pairwise[o * nLabels + l];
                            if (v < m)
                                m = v;
                        }
                        c += weights[p] * m;
                    }
                    if (c < bestCost)
                    {
                        bestCost = c;
                        best = l;
                    }
                }
                labeling[i] = best;
            }

            // ICM sweeps
            for (int it = 0; it < maxIters; it++)
            {
                bool changed = false;
                for (int i = 0; i < nNodes; i++)
                {
                    int best = 0;
                    double bestCost = double.MaxValue;
                    for (int l = 0; l < nLabels; l++)
                    {
                        double c = unary[i * nLabels + l];
                        foreach (int p in incident[i])
                        {
                            int a = pairs[2 * p], b = pairs[2 * p + 1];
                            int la = a == i ? l : labeling[a];
                            int lb = b == i ? l : labeling[b];
                            c += weights[p] * pairwise[la * nLabels + lb];
                        }
                        if (c < bestCost)
                        {
                            bestCost = c;
                            best = l;
                        }
                    }
                    if (best != labeling[i])
                    {
                        labeling[i] = best;
                        changed = true;
                    }
                }
                if (!changed)
                    break;
            }

            // Energy of the final labelling
            double e = 0;
            for (int i = 0; i < nNodes; i++)
                e += unary[i * nLabels + labeling[i]];
            for (int p = 0; p < nPairs; p++)
                e += weights[p] * pairwise[labeling[pairs[2 * p]] * nLabels + labeling[pairs[2 * p + 1]]];
            return e;
        }
    }
}
