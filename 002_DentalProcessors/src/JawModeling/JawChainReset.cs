namespace JawModeling
{
    public abstract partial class JawChain
    {
        /// <summary>Takes the chain back to where it started: a chain that keeps no start configuration of its own resets as ResetChain does.</summary>
        public virtual void ResetChainToStartConfiguration()
        {
            ResetChain();
        }
    }
}
