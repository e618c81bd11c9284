/*
 * Fits a small Gaussian-process regression model and predicts with it. Values are standardized to
 * zero mean and unit population standard deviation, and a Matern 5/2 covariance matrix is built.
 * Its Cholesky factor and the weights alpha = K⁻¹y are fixed at construction and reused by every
 * Predict call. With takes length scales and noise as given. Fit chooses them by a two-pass
 * coordinate search, scoring each trial with the log marginal likelihood.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AntennaCore.Tuning
{
    /// <summary>
    /// Zero-mean Gaussian process on unit-cube coordinates with a Matern 5/2
    /// product kernel. A deliberately small surrogate.
    ///
    /// The target is standardized internally; predictions come back in the
    /// caller's units. With uses the given length scales and noise variance;
    /// Fit picks both by maximizing the log marginal likelihood on a small grid.
    /// </summary>
    internal sealed class GaussianProcess
    {
        /// <summary>
        /// _chol is the lower-triangular factor of the kernel matrix including noise. _alpha holds
        /// the solved weights for the standardized targets.
        /// </summary>
        private readonly double[][] _x;
        private readonly double[] _l;
        private readonly double[,] _chol;
        private readonly double[] _alpha;
        /// <summary>
        /// _mean and _scale undo the standardization in Predict.
        /// </summary>
        private readonly double _mean;
        private readonly double _scale;

        /// <summary>
        /// Y is the values list as passed in, in the caller's units.
        /// </summary>
        public IReadOnlyList<double> Y { get; }
        public IReadOnlyList<double> LengthScales => _l;
        public double Noise { get; }

        private GaussianProcess(double[][] x, IReadOnlyList<double> y, double[] l, double[,] chol,
                                double[] alpha, double mean, double scale, double noise)
        {
            _x = x; Y = y; _l = l; _chol = chol; _alpha = alpha;
            _mean = mean; _scale = scale; Noise = noise;
        }

        public static GaussianProcess With(IReadOnlyList<double[]> points, IReadOnlyList<double> values,
                                            IReadOnlyList<double> lengthScales, double noise)
        {
            var x = points.Select(p => (double[])p.Clone()).ToArray();
            var n = x.Length;
            var mean = values.Average();
            // This is the population deviation (divides by n). Example: values 1 and 3 give mean
            // 2, scale 1, and standardized targets -1 and 1.
            var scale = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / n);
            // The negated test also catches NaN, so constant or NaN input falls back to scale 1
            // and avoids dividing by zero.
            if (!(scale > 1e-9)) scale = 1.0;
            var ys = values.Select(v => (v - mean) / scale).ToArray();
            var l = lengthScales.ToArray();
            // If the matrix is not numerically positive definite, the factorization is retried
            // with noise of at least 0.05. Noise still reports the requested value.
            var chol = Cholesky(Kernel(x, l, noise)) ?? Cholesky(Kernel(x, l, Math.Max(noise, 0.05)))!;
            return new GaussianProcess(x, values, l, chol, Solve(chol, ys), mean, scale, noise);
        }

        public (double Mean, double Sd) Predict(double[] p)
        {
            var n = _x.Length;
            var k = new double[n];
            // Covariance between p and each training point.
            for (int i = 0; i < n; i++) k[i] = Matern(_x[i], p, _l);

            double mu = 0;
            // Posterior mean in standardized units, k·alpha.
            for (int i = 0; i < n; i++) mu += k[i] * _alpha[i];

            // With z = L⁻¹k, z·z equals kᵀK⁻¹k. The kernel at zero distance is 1, so 1 minus that
            // is the latent posterior variance, without the noise term.
            var z = Forward(_chol, k);
            var prior = 1.0 - z.Sum(a => a * a);
            // Clamping keeps rounding below zero out of Sqrt. Both results are rescaled to the
            // caller's units.
            return (_mean + _scale * mu, _scale * Math.Sqrt(Math.Max(prior, 1e-12)));
        }

        public static GaussianProcess Fit(IReadOnlyList<double[]> points, IReadOnlyList<double> values)
        {
            var x = points.Select(p => (double[])p.Clone()).ToArray();
            var n = x.Length;
            // Reading x[0] requires at least one point.
            var dims = x[0].Length;
            var mean = values.Average();
            var scale = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / n);
            if (!(scale > 1e-9)) scale = 1.0;
            var ys = values.Select(v => (v - mean) / scale).ToArray();

            // All length scales start at 0.25 and noise at 1e-4.
            var ls = Enumerable.Repeat(0.25, dims).ToArray();
            double noise = 1e-4;
            var best = LogLikelihood(x, ys, ls, noise);

            for (int pass = 0; pass < 2; pass++)
            {
                for (int d = 0; d < dims; d++)
                    foreach (var cand in Scales)
                    {
                        var old = ls[d];
                        ls[d] = cand;
                        var score = LogLikelihood(x, ys, ls, noise);
                        // A candidate is kept only if it strictly improves the score; otherwise
                        // the old scale is restored.
                        if (score > best) best = score; else ls[d] = old;
                    }
                // Noise is searched after every dimension's scale, with those scales held fixed.
                foreach (var cand in Noises)
                {
                    var score = LogLikelihood(x, ys, ls, cand);
                    if (score > best) { best = score; noise = cand; }
                }
            }

            // Here the fallback noise is exactly 0.05 rather than the larger of the two.
            var chol = Cholesky(Kernel(x, ls, noise)) ?? Cholesky(Kernel(x, ls, 0.05))!;
            var alpha = Solve(chol, ys);
            return new GaussianProcess(x, values, ls, chol, alpha, mean, scale, noise);
        }

        private static readonly double[] Scales = { 0.03, 0.06, 0.12, 0.25, 0.5, 1.0, 2.0, 4.0 };
        private static readonly double[] Noises = { 1e-6, 1e-4, 1e-2, 0.05 };

        private static double Matern(double[] a, double[] b, double[] l)
        {
            double s = 0;
            for (int d = 0; d < a.Length; d++) { var t = (a[d] - b[d]) / l[d]; s += t * t; }
            // r is sqrt(5) times the scaled distance. Example: r = 1 gives (1 + 1 + 1/3)·e⁻¹ ≈
            // 0.858, and r = 0 gives 1.
            var r = Math.Sqrt(5 * s);
            return (1 + r + r * r / 3) * Math.Exp(-r);
        }

        private static double[,] Kernel(double[][] x, double[] l, double noise)
        {
            var n = x.Length;
            var k = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j <= i; j++)
                    k[j, i] = k[i, j] = Matern(x[i], x[j], l) + (i == j ? noise + 1e-8 : 0);
            return k;
        }

        private static double LogLikelihood(double[][] x, double[] y, double[] l, double noise)
        {
            var chol = Cholesky(Kernel(x, l, noise));
            // A failed factorization scores negative infinity, so Fit never accepts that
            // candidate.
            if (chol == null) return double.NegativeInfinity;
            var z = Forward(chol, y);
            // The score is -½yᵀK⁻¹y - ½log det K, where ½log det K is the sum of log L_ii. The
            // constant -n/2·log 2π is dropped because it is the same for every candidate.
            double ll = -0.5 * z.Sum(v => v * v);
            for (int i = 0; i < y.Length; i++) ll -= Math.Log(chol[i, i]);
            return ll;
        }

        private static double[,]? Cholesky(double[,] k)
        {
            var n = k.GetLength(0);
            var c = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j <= i; j++)
                {
                    double s = k[i, j];
                    for (int m = 0; m < j; m++) s -= c[i, m] * c[j, m];
                    if (i == j)
                    {
                        // A zero, negative or NaN pivot means the matrix is not positive definite,
                        // so null is returned.
                        if (!(s > 0)) return null;
                        c[i, i] = Math.Sqrt(s);
                    }
                    else c[i, j] = s / c[j, j];
                }
            return c;
        }

        private static double[] Forward(double[,] c, double[] b)
        {
            var n = b.Length;
            var z = new double[n];
            for (int i = 0; i < n; i++)
            {
                double s = b[i];
                // Forward substitution solves Lz = b.
                for (int j = 0; j < i; j++) s -= c[i, j] * z[j];
                z[i] = s / c[i, i];
            }
            return z;
        }

        private static double[] Solve(double[,] c, double[] b)
        {
            var z = Forward(c, b);
            var n = z.Length;
            var a = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double s = z[i];
                // Back substitution with Lᵀ, reading c[j, i] transposed, so a = K⁻¹b overall.
                for (int j = i + 1; j < n; j++) s -= c[j, i] * a[j];
                a[i] = s / c[i, i];
            }
            return a;
        }
    }
}
