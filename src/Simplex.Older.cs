/*
 * Solves the small linear program built by Balance. Minimize lays out a tableau, then Run performs
 * phase one on the sum of the artificials and phase two on the real costs. Pivot does the row
 * operations that both phases share. The tableau and basis array are changed in place across both
 * phases, so phase two starts from the feasible basis phase one left.
 */
using System;

// Minimise c.x subject to A.x >= b, x >= 0, by the two-phase simplex method
// with Bland's anti-cycling rule, on a dense full tableau. Each constraint gets
// a surplus column and an artificial column.
public static class Simplex
{
    private const double Eps = 1e-9;

    // Returns the optimal x, or null when the problem is infeasible, unbounded
    // or the iteration budget runs out.
    public static double[] Minimize(double[,] A, double[] b, double[] c)
    {
        int m = b.Length;
        int n = c.Length;
        int cols = n + 2 * m;

        // Columns 0 to n-1 are the variables, n to n+m-1 the surplus, n+m to n+2m-1 the
        // artificials, and column cols holds the right-hand side. Starting with the artificials
        // basic at b[i] is feasible only when every b[i] is at least zero.
        double[,] t = new double[m, cols + 1];
        int[] basis = new int[m];
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++) t[i, j] = A[i, j];
            t[i, n + i] = -1;
            t[i, n + m + i] = 1;
            t[i, cols] = b[i];
            basis[i] = n + m + i;
        }

        double[] phase1 = new double[cols];
        for (int i = 0; i < m; i++) phase1[n + m + i] = 1;
        // Passing enter = cols lets any column, artificials included, enter during phase one.
        if (!Run(t, basis, phase1, cols, cols)) return null;

        double residual = 0;
        for (int i = 0; i < m; i++)
            if (basis[i] >= n + m) residual += t[i, cols];
        if (residual > 1e-6) return null; // infeasible

        // Drive surviving artificials out of the basis without changing x.
        for (int i = 0; i < m; i++)
        {
            if (basis[i] < n + m) continue;
            // Any nonzero entry among the real and surplus columns may pivot in, since the
            // artificial's value is about zero. A row with no such entry keeps its artificial
            // basic, and enter = n + m below stops artificials from re-entering.
            for (int j = 0; j < n + m; j++)
            {
                if (Math.Abs(t[i, j]) > 1e-7)
                {
                    Pivot(t, basis, i, j, cols);
                    break;
                }
            }
        }

        double[] cost = new double[cols];
        for (int j = 0; j < n; j++) cost[j] = c[j];
        if (!Run(t, basis, cost, n + m, cols)) return null;

        double[] x = new double[n];
        for (int i = 0; i < m; i++)
            if (basis[i] < n) x[basis[i]] = Math.Max(0, t[i, cols]);
        return x;
    }

    // Run simplex iterations. Only columns below enter may enter the basis.
    private static bool Run(double[,] t, int[] basis, double[] cost, int enter, int cols)
    {
        int m = basis.Length;
        // Example: m = 3 and cols = 10 allow at most 650 pivots per phase.
        int budget = 50 * (m + cols);
        for (int iter = 0; iter < budget; iter++)
        {
            // Entering column: first one with negative reduced cost (Bland's rule).
            int pivotCol = -1;
            for (int j = 0; j < enter && pivotCol < 0; j++)
            {
                double reduced = cost[j];
                // The reduced cost is recomputed from the current tableau on every scan, because
                // no objective row is kept.
                for (int i = 0; i < m; i++) reduced -= cost[basis[i]] * t[i, j];
                if (reduced < -Eps) pivotCol = j;
            }
            if (pivotCol < 0) return true;

            // Leaving row: minimum ratio, ties broken by smallest basic column.
            int pivotRow = -1;
            double best = double.MaxValue;
            for (int i = 0; i < m; i++)
            {
                if (t[i, pivotCol] <= Eps) continue;
                double ratio = t[i, cols] / t[i, pivotCol];
                if (ratio < best - Eps || (ratio < best + Eps && pivotRow >= 0 && basis[i] < basis[pivotRow]))
                {
                    best = ratio;
                    pivotRow = i;
                }
            }
            if (pivotRow < 0) return false; // unbounded

            Pivot(t, basis, pivotRow, pivotCol, cols);
        }
        return false; // iteration budget exhausted
    }

    private static void Pivot(double[,] t, int[] basis, int row, int col, int cols)
    {
        int m = basis.Length;
        // scale is nonzero because callers only pick entries above Eps or 1e-7 in magnitude.
        double scale = t[row, col];
        for (int j = 0; j <= cols; j++) t[row, j] /= scale;
        for (int i = 0; i < m; i++)
        {
            if (i == row) continue;
            double factor = t[i, col];
            if (factor == 0) continue;
            for (int j = 0; j <= cols; j++) t[i, j] -= factor * t[row, j];
        }
        basis[row] = col;
    }
}
