namespace HelperOnTheFlyFreeforming
{
    /// <summary>
    /// How far a tooth part takes part in one on-the-fly module. The states are ordered: the code
    /// compares them (above Initialized is active, below Unselected cannot act, negative is off),
    /// and the files name some states twice.
    /// </summary>
    public enum OnTheFlyActingState
    {
        ToothPartActingState_Inactive = -1,
        ShouldNotBeActingAtAll = ToothPartActingState_Inactive,
        Disabled = 0,
        Initialized = Disabled,
        Interacting = 1,
        TryInitForActing = Interacting,
        ToothPartActingState_Unselected = 2,
        CanAct = ToothPartActingState_Unselected,
        ToothPartActingState_Selected = 3,
        Acting = ToothPartActingState_Selected
    }
}
