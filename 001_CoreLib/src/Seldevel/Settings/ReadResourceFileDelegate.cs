namespace Seldevel.Settings
{
    /// <summary>
    /// Reads a resource file by its relative path; a required file that is missing is an error.
    /// </summary>
    public delegate string ReadResourceFileDelegate(string path, bool required);
}
