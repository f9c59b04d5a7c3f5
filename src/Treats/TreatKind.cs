/*
 * Names the four kinds of treat, valued 0 to 3 in order.
 */
namespace GuineaPigsAndTreats.Treats;

internal enum TreatKind
{
    Iceberg,
    Cucumber,
    Zucchini,
    PeaJar,
}
