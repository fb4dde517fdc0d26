namespace Albatross.Core;

/// <summary>One audio device. Play takes one encoded Voice frame and plays it.</summary>
public interface IAudioDevice : IDisposable {
	/// <summary>The user mute switch for the microphone.</summary>
	bool Muted { get; set; }
	/// <summary>Plays one encoded Voice frame.</summary>
	void Play(byte[] frame);
}
