namespace FenbeVel
{
    /// <summary>
    /// Base class for per-tool settings.
    /// </summary>
    public abstract class AQToolSettings
    {
        /// <summary>
        /// Loads settings for <paramref name="toolName"/>.
        /// </summary>
        public static T Load<T>(string toolName) where T : AQToolSettings, new()
            => AQSettingsManager.Load<T>(toolName);

        /// <summary>Persists this instance under <paramref name="toolName"/>.</summary>
        public void Save(string toolName)
            => AQSettingsManager.Save(toolName, this);

        /// <summary>Resets the saved settings for <paramref name="toolName"/>.</summary>
        public void Reset(string toolName)
            => AQSettingsManager.Reset(toolName);
    }
}
