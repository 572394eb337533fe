namespace CalneDex
{
    /// <summary>
    /// The unfitted source of a fitted contour, so a refit starts again from it instead of
    /// fitting an already fitted result.
    /// </summary>
    public class FitBaselineState
    {
        private CamPolyline _baseline = new CamPolyline();
        private CamPolyline _fitted = new CamPolyline();

        public static FitBaselineState Create(CamPolyline baseline, CamPolyline fitted)
        {
            return new FitBaselineState
            {
                _baseline = GeometryHelper.ClonePolyline(baseline),
                _fitted = GeometryHelper.ClonePolyline(fitted)
            };
        }

        /// <summary>
        /// The stored polylines are never changed, so a copy can share them.
        /// </summary>
        public FitBaselineState Clone() => new FitBaselineState { _baseline = _baseline, _fitted = _fitted };

        /// <summary>
        /// Restores only while the contour still has the fitted vertices; once it was edited or
        /// moved, the baseline no longer belongs to it.
        /// </summary>
        public bool TryRestore(CamPolyline current, out CamPolyline restored)
        {
            restored = current;
            if (!GeometryHelper.ArePolylineVerticesCoincident(current, _fitted, 1e-6))
            {
                return false;
            }
            restored = GeometryHelper.ClonePolyline(_baseline);
            return true;
        }
    }
}
