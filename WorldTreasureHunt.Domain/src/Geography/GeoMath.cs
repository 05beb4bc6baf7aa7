namespace WorldTreasureHunt.Domain.Geography;

/// <summary>
/// Earth geometry on a sphere of mean radius 6,371,008.8 m.
/// </summary>
public static class GeoMath
{
    public const double EarthRadiusMeters = 6_371_008.8;

    /// <summary>Great-circle distance in meters (haversine).</summary>
    public static double Distance(double latitude1, double longitude1, double latitude2, double longitude2)
    {
        var latitudeDifference = ToRadians(latitude2 - latitude1);
        var longitudeDifference = ToRadians(longitude2 - longitude1);
        // The haversine term, in [0, 1]: 0 for the same point, 1 for antipodal points.
        var half = Math.Pow(Math.Sin(latitudeDifference / 2), 2) +
            Math.Cos(ToRadians(latitude1)) * Math.Cos(ToRadians(latitude2)) * Math.Pow(Math.Sin(longitudeDifference / 2), 2);
        // Min(1, ...) clamps rounding drift above 1, which would make Asin return NaN for
        // near-antipodal points.
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(half)));
    }

    /// <summary>Normalizes a heading into [0, 360).</summary>
    public static double NormalizeHeading(double heading) => (heading % 360 + 360) % 360;

    /// <summary>The smallest angle between two headings, in [0, 180].</summary>
    public static double HeadingDifference(double a, double b) => Math.Abs(NormalizeHeading(a - b + 180) - 180);

    /// <summary>
    /// Bounds are inclusive, so the poles and the ±180 meridian are accepted; NaN and infinities
    /// fail.
    /// </summary>
    public static bool IsValid(double latitude, double longitude) =>
        double.IsFinite(latitude) && double.IsFinite(longitude) && Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180;

    /// <summary>
    /// Inputs are in degrees throughout this class; only the trig calls take radians.
    /// </summary>
    private static double ToRadians(double degrees) => degrees * Math.PI / 180;
}
