namespace Albatross.Core;

using System.Threading;

/// <summary>The controller side: screens, chat and file sharing on one device.</summary>
public interface IControllerPlatform {
	/// <summary>The device's name.</summary>
	string DisplayName { get; }

	/// <summary>Opens the screen view for a peer; closed runs when it goes away.</summary>
	IRemoteView OpenRemote(string peer, ChatSession chat, Action closed);

	/// <summary>Saved access for a computer; null if never granted.</summary>
	AccessKey? AccessFor(string deviceId);

	/// <summary>Remembers the access a computer granted.</summary>
	void SaveAccess(string deviceId, string peer, AccessKey access);

	/// <summary>Drops a computer's saved access.</summary>
	void ForgetAccess(string deviceId);
}

/// <summary>The host side: the screens a computer sends out.</summary>
public interface IHostPlatform {
	/// <summary>The computer's name.</summary>
	string DisplayName { get; }

	/// <summary>This computer's identity key.</summary>
	string DeviceKey { get; }

	/// <summary>The platform identifier published for the directory.</summary>
	string Platform { get; }

	/// <summary>Asks a peer to approve viewing, on this device.</summary>
	Task<bool> AskApprovalAsync(string peer, CancellationToken ct);

	/// <summary>The controller key a controller's access authenticates to, if any of
	/// ours; null for anonymous.</summary>
	byte[]? TrustedKey(byte[] access);

	/// <summary>A trusted pass was used.</summary>
	void TrustedUsed(byte[] access, string peer);

	/// <summary>Asks a peer for access from this computer; true when granted.</summary>
	Task<bool> AskAccessAsync(string peer, CancellationToken ct);

	/// <summary>Grants a fresh access key to a peer.</summary>
	AccessKey GrantAccess(string peer);

	/// <summary>The screen and mouse source; null where it cannot be had.</summary>
	IScreenSource? CreateScreenSource();

	/// <summary>The mouse and keyboard sink; null where it cannot be had.</summary>
	IInputSink? CreateInputSink();
}

/// <summary>The remote screen viewer's platform face.</summary>
public interface IRemoteView {
	void SetScreen(int width, int height);
	/// <summary>
	/// current is an index into displays.
	/// </summary>
	void SetDisplays(int[][]? displays, int current);
	/// <summary>
	/// This callback is set-only and cannot be read back, so the view must keep its own reference
	/// to invoke it later.
	/// </summary>
	Action<int>? RequestDisplay { set; }
	/// <summary>
	/// send is nullable, so the view must cope with having no input channel.
	/// </summary>
	void SetControl(Action<InputEvent>? send);
	bool Show(VideoFrame frame);
	/// <summary>
	/// Either size may be null, so the view must not assume both arrive.
	/// </summary>
	void SetRegion(RegionRect region, int? width, int? height);
	Action<RegionRect>? RequestRegion { set; }
	/// <summary>
	/// Assigning null leaves the view with no access callback to raise.
	/// </summary>
	Action? RequestAccess { set; }
	void AccessAnswered(bool granted, string message);
	void Close();
}
