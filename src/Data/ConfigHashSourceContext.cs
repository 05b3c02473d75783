namespace MelriVel.Data
{
    /// <summary>Where a bot's configuration hash is computed for (the hash itself does not depend on it).</summary>
    public enum ConfigHashSourceContext
    {
        LiveBot,
        Simulation,
    }
}
