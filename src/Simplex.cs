/*
 * Solves min c·x with A x >= b, x >= 0 on a dense tableau. Minimize adds a surplus and an
 * artificial per row, runs Run on the artificial sum to reach a feasible basis, pivots leftover
 * artificials out, then runs Run on the real costs. Run and Pivot edit the shared tableau and
 * basis in place.
 */
using System;

/// <summary>Two-phase primal simplex with Bland's rule and a bounded pivot budget.</summary>
public static class Simplex
{
    private const double Eps = 1e-9;

    // min c.x subject to A x >= b, x >= 0. Returns null when infeasible or when a phase fails.
    public static double[] Minimize(double[,] A, double[] b, double[] c)
    {
        int m = b.Length, n = c.Length;
        int cols = n + 2 * m;                            // originals, surpluses, artificials
        var t = new double[m, cols + 1];                 // tableau, last column = rhs
        var basis = new int[m];

        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++) t[i, j] = A[i, j];
            t[i, n + i] = -1;
            t[i, n + m + i] = 1;
            t[i, cols] = b[i];
            // Artificials as the starting basis need every b entry non-negative.
            basis[i] = n + m + i;
        }

        // Phase 1: minimize the sum of the artificials.
        var cost1 = new double[cols];
        for (int i = 0; i < m; i++) cost1[n + m + i] = 1.0;
        if (!Run(t, basis, cost1, cols, cols)) return null;

        double resid = 0, cap = 1;
        for (int i = 0; i < m; i++) { if (b[i] > cap) cap = b[i]; if (basis[i] >= n + m) resid += t[i, cols]; }

        // Leftover artificial value above 1e-6 of the largest target (at least 1) means
        // infeasible; a largest target of 50 allows 5e-5.
        if (resid > 1e-6 * cap) return null;
        for (int i = 0; i < m; i++)
        {
            if (basis[i] < n + m) continue;
            // Pivot any artificial left in the basis out onto an original or surplus column.
            for (int j = 0; j < n + m; j++) if (Math.Abs(t[i, j]) > 1e-7) { Pivot(t, basis, i, j, cols); break; }
        }

        // Phase 2: minimize the real cost over the original and surplus columns.
        var cost2 = new double[cols];
        for (int j = 0; j < n; j++) cost2[j] = c[j];
        // Limit n + m keeps artificials from re-entering.
        if (!Run(t, basis, cost2, n + m, cols)) return null;

        double[] x = new double[n];
        // Nonbasic originals stay zero; rounding negatives clamp to 0.
        for (int i = 0; i < m; i++) if (basis[i] < n) x[basis[i]] = Math.Max(0, t[i, cols]);
        return x;
    }

    private static bool Run(double[,] t, int[] basis, double[] cost, int enter, int cols)
    {
        int m = basis.Length;
        // Exhausting this pivot budget returns false.
        for (int iter = 0; iter < 50 * (m + cols); iter++)
        {
            // Entering: lowest column with a negative reduced cost.
            int j0 = -1;
            for (int j = 0; j < enter && j0 < 0; j++)
            {
                double r = cost[j];
                for (int i = 0; i < m; i++) r -= cost[basis[i]] * t[i, j];
                if (r < -Eps) j0 = j;
            }
            if (j0 < 0) return true;

            // Leaving: minimum ratio, ties to the lowest basis index (Bland).
            int p = -1;
            double best = double.MaxValue;
            for (int i = 0; i < m; i++)
            {
                if (t[i, j0] <= Eps) continue;
                double r = t[i, cols] / t[i, j0];
                // Ratios within Eps tie, going to the lowest basis column.
                if (r < best - Eps || r < best + Eps && p >= 0 && basis[i] < basis[p])
                { best = r; p = i; }
            }
            // No positive entry means the objective is unbounded below.
            if (p < 0) return false;

            Pivot(t, basis, p, j0, cols);
        }
        return false;
    }

    private static void Pivot(double[,] t, int[] basis, int r, int j0, int cols)
    {
        int m = basis.Length;
        double pivot = t[r, j0];
        // Scales the pivot row to 1 at j0, then clears j0 from every other row, right-hand side
        // included.
        for (int j = 0; j <= cols; j++) t[r, j] /= pivot;
        for (int i = 0; i < m; i++)
        {
            if (i == r) continue;
            double f = t[i, j0];
            if (f == 0) continue;
            for (int j = 0; j <= cols; j++) t[i, j] -= f * t[r, j];
        }
        basis[r] = j0;
    }
}
