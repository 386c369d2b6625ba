namespace LanviVan.Rules;

/// <summary>
/// Where item number <c>slot</c> of a batch goes in a pile — pure arithmetic, no Unity types.
/// Items fill rows six wide, 0.6 m apart and centred on the target; six rows make a layer, each
/// row 0.6 m further back; further layers stack 0.6 m higher, so a big batch grows upward
/// instead of into a long line.
/// </summary>
public static class PileLayout
{
    private const int Columns = 6;
    private const int Rows = 6;
    private const float Spacing = 0.6f;

    /// <summary>
    /// The slot's offset in metres: <paramref name="across"/> sideways from the centre
    /// (−1.5 to 1.5), <paramref name="up"/> above the first layer, <paramref name="back"/> away
    /// from the viewer. A negative slot is treated as slot 0.
    /// </summary>
    public static void Offset(int slot, out float across, out float up, out float back)
    {
        if (slot < 0) slot = 0;
        int column = slot % Columns;
        int row = slot / Columns % Rows;
        int layer = slot / (Columns * Rows);
        across = (column - (Columns - 1) / 2f) * Spacing;
        back = row * Spacing;
        up = layer * Spacing;
    }
}
