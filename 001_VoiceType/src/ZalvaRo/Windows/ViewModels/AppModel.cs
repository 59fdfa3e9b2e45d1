/*
 * Enums naming the app's views, file processing stages, dictation phases and text version kinds.
 */
namespace ZalvaRo.Windows.ViewModels;

public enum AppView
{
    Login,
    Home,
    Settings,
    History,
}

public enum FileStage
{
    Uploading, Estimate, Submitting, Waiting, Done, Failed,
}

public enum DictationPhase
{
    Idle, Recording, Busy,
}

public enum VersionKind
{
    Original, Edited, Output,
}
