namespace syvatia
{
    /// <summary>
    /// The desktop app's .config.json in ProgramData.
    /// </summary>
    public class ConfigFile
    {
        public string uuid { get; set; }
    }
}
