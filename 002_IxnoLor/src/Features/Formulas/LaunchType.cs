namespace IxnoLor.Features.Formulas
{
    /// <summary>
    /// What the explorer is started for: the cells the selection refers to, the cells that refer to it,
    /// or the selected formula itself.
    /// </summary>
    public enum LaunchType
    {
        Precedents,
        Dependents,
        Selection,
    }
}
