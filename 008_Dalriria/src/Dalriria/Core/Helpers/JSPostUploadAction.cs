namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// What happens after an upload. The UploadAction and SecondaryUploadAction settings store the
    /// number: 1 copies the share link, 2 opens it (share), 16 copies the direct file link.
    /// Default (0) means "use the UploadAction setting". The ...AndDelete forms also delete the
    /// uploaded file (or the temporary file) afterwards.
    /// </summary>
    public enum JSPostUploadAction
    {
        Default = 0,
        GenShareableLink = 1,
        Open = 2,
        GenShareableLinkAndDelete = 4,
        GenShareableLinkAndDeleteTempFile = 8,
        GetRawFileLink = 16,
        GetRawFileLinkAndDelete = 32,
        CopyToClipboard = 64,
        PasteToJS = 128,
        AudioToText = 256,
        TextToClipboard = 512,
        Copy = GenShareableLink
    }
}
