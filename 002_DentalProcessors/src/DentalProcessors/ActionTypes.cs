namespace DentalProcessors
{
    /// <summary>The action the occlusion adjustment was last asked for (AdjustingOcclusionsProcessor.setActionType).</summary>
    public enum ActionTypes
    {
        None,
        Heroic,
    }
}
