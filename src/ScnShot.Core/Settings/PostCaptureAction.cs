/*
 * Options for what runs after a capture; each option's name includes opening the editor.
 */
namespace ScnShot.Core.Settings;

public enum PostCaptureAction
{
    OpenEditor,
    AutoCopyAndOpenEditor,
    AutoSaveAndOpenEditor,
}
