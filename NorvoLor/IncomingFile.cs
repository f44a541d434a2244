namespace NorvoLor
{
    /// <summary>
    /// A file shared into the app: its name, where it was saved and its text.
    /// </summary>
    public class IncomingFile
    {
        public string Name { get; set; }
        public string ImportFilePath { get; set; }
        public string Content { get; set; }
    }
}
