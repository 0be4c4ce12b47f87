namespace Megalith.Meta
{
    /// <summary>
    /// Severity of a registered message
    /// </summary>
    public enum Severity
    {
        Error
    }
}
