namespace Fenbeno.Connectors.RestConnector.Configuration
{
    /// <summary>
    /// Both members are settable, so implementers must allow the name and source path to be
    /// reassigned after construction.
    /// </summary>
    public interface INamed
    {
        /// <summary>
        /// Name of the configuration item.
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Config File Path
        /// </summary>
        string ConfigPath { get; set; }
    }

}
