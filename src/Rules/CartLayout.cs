namespace LanviVan.Rules;

/// <summary>
/// How a vault lies flat in a cart — pure logic, no Unity types. Axis indices are 0 = x,
/// 1 = y, 2 = z of the object's own size.
/// </summary>
public static class CartLayout
{
    /// <summary>
    /// <paramref name="thin"/> is the thinnest axis, which goes along the cart's up so the vault
    /// lies as flat as it will go; <paramref name="fwd"/> is the longest of the other two, which
    /// goes along the cart's forward. Ties go to the lower index, and the two always differ.
    /// </summary>
    public static void FlatAxes(float x, float y, float z, out int thin, out int fwd)
    {
        float[] size = { x, y, z };
        thin = 0;
        for (int i = 1; i < 3; i++)
            if (size[i] < size[thin]) thin = i;
        fwd = -1;
        for (int i = 0; i < 3; i++)
            if (i != thin && (fwd < 0 || size[i] > size[fwd])) fwd = i;
    }
}
