namespace ValraDor.Modules {
    /// <summary>
    /// Snapshot of one ECB driver display.
    /// </summary>
    public sealed record EcbDriverData(
        string VehicleLabel,
        string ImagePath,
        IReadOnlyList<double> AxleWeights) {
        /// <summary>
        /// An empty weight list gives a total of 0.
        /// </summary>
        public double TotalWeight => AxleWeights.Sum();
    }
}
