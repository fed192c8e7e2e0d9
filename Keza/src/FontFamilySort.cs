/*
 * Enumerates five sort orders for font families; Alpha is zero.
 */
namespace Keza
{
    public enum FontFamilySort
    {
        Alpha,
        Date,
        Popularity,
        Style,
        Trending
    }
}
