namespace TalnoLor.Project
{
    /// <summary>The outcome of opening a project file: its status, the message for the user, and the error behind it.</summary>
    internal sealed record ProjectLoadResult(ProjectLoadStatus Status, string UserMessage, Exception? Exception = null)
    {
        /// <summary>True when the project was opened.</summary>
        public bool Succeeded => Status == ProjectLoadStatus.Loaded;
    }
}
