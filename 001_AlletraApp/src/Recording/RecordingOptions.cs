namespace Alletra.App.Recording;

/// <summary>What a take records besides the screen; a null microphone id is the default one.</summary>
internal sealed record RecordingOptions(string? MicrophoneId, bool RecordMicrophone, bool RecordSystemAudio,
    bool CaptureKeys = false, CameraRecorder? Camera = null);
