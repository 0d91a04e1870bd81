namespace Views
{
    /// <summary>One entry under a StatusRowViewModel group row.</summary>
    public sealed class StatusItemModel
    {
    }
}
