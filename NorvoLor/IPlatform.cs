namespace NorvoLor
{
    /// <summary>
    /// What the shared code needs from the platform: where the database file lives.
    /// </summary>
    public interface IPlatform
    {
        string DatabasePath { get; }
    }
}
