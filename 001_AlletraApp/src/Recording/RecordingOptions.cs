namespace Alletra.App.Recording;

/// <summary>What a take records besides the screen: which microphone (null for the default),
/// whether the microphone and the system audio are on, whether keys are logged, and the open
/// camera, if one records along.</summary>
internal sealed record RecordingOptions(string? MicrophoneId, bool MicrophoneOn, bool SystemAudioOn,
    bool CaptureKeys = false, CameraRecorder? Camera = null);
