namespace HelperOnTheFlyFreeforming
{
    /// <summary>Which teeth a module acts on: none, the anterior, the posterior or all (the files name each twice).</summary>
    public enum OnTheFlyActingTeethBlocks
    {
        NoBlocks = 0,
        AnteriorTeeth = 1,
        Anterior = AnteriorTeeth,
        PosteriorTeeth = 2,
        Posterior = PosteriorTeeth,
        AllTeeth = AnteriorTeeth | PosteriorTeeth,
        All = AllTeeth
    }
}
