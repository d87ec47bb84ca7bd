namespace TalnoLor.Files;

/// <summary>The outcome of one atomic write: the new file's stamp, or the exception and the step it stopped at.</summary>
internal sealed record SourceSaveResult(bool Succeeded, FileStamp Stamp, Exception? Exception, SourceSaveStage FailedStage)
{
    public static SourceSaveResult Success(FileStamp stamp) => new(true, stamp, null, SourceSaveStage.None);

    public static SourceSaveResult Failure(Exception exception, SourceSaveStage stage) => new(false, default, exception, stage);
}
