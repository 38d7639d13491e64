namespace ValraDor.Modules;


/// <summary>
/// Identifies a vehicle configuration. The first letter of its name decides its kind:
/// <c>G</c> or <c>T</c> for a truck, <c>H</c> or <c>P</c> for a trailer.
/// </summary>
/// <param name="Name">Gets the configuration's name.</param>
/// <param name="FrontAxles">Gets the number of front axles.</param>
/// <param name="RearAxles">Gets the number of rear axles.</param>
public sealed record EcbVehicleConfiguration(
    string Name,
    int FrontAxles,
    int RearAxles)
{
    /// <summary>
    /// Gets the total axle count.
    /// </summary>
    public int TotalAxles => this.FrontAxles + this.RearAxles;

    /// <summary>
    /// Gets the upper-cased first letter of <see cref="Name"/>, which decides whether the
    /// configuration is fitted to a truck or to a trailer.
    /// </summary>
    public char Kind => this.Name.Length == 0 ? '\0' : char.ToUpperInvariant(this.Name[0]);

    /// <summary>
    /// Gets a value indicating whether the configuration is of kind <c>G</c> or <c>T</c>.
    /// </summary>
    public bool IsTruck => this.Kind is 'G' or 'T';

    /// <summary>
    /// Gets a value indicating whether the configuration is of kind <c>H</c> or <c>P</c>.
    /// </summary>
    public bool IsTrailer => this.Kind is 'H' or 'P';

    /// <summary>
    /// Gets a value indicating whether the configuration is a truck, or a trailer with at least
    /// one axle.
    /// </summary>
    public bool IsConfigured => this.IsTruck || (this.IsTrailer && this.TotalAxles > 0);
}
