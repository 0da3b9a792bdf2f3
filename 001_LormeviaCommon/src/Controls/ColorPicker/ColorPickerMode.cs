namespace Lormevia.Controls.ColorPicker
{
    /// <summary>
    /// Passed to ColorPicker.Setup: Normal by the explorer's options, Colors by the comparison's,
    /// Both is the utilities' default. No caller shows what sets them apart, so the picker shows the
    /// same grid for each.
    /// </summary>
    public enum ColorPickerMode
    {
        Normal,
        Colors,
        Both
    }
}
