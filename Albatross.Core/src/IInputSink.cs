namespace Albatross.Core;

/// <summary>Carries input: injects the controller's events here.</summary>
public interface IInputSink {
	/// <summary>False leaves the computer as it is: nothing the controller does is
	/// carried here.</summary>
	bool CanControl { get; }
	/// <summary>
	/// When CanControl is false, events reaching here must change nothing.
	/// </summary>
	void Handle(InputEvent e);
	void ReleaseAll();
}
