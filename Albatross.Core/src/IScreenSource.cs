namespace Albatross.Core;

using System.Threading.Tasks;

/// <summary>The screen source of the computer a controller wants to see.</summary>
public interface IScreenSource : IDisposable {
	/// <summary>Begins capture, reporting the full screen's size.</summary>
	(int Width, int Height) Start(Func<VideoFrame, Task> send);
	/// <summary>
	/// Any resulting frame has no return path but Start's send callback.
	/// </summary>
	void RequestKeyframe();
	/// <summary>Magnifies a part of one display; empty restores the whole.</summary>
	(int Width, int Height) SetRegion(RegionRect region);
	/// <summary>Displays and the one being shared.</summary>
	int[][]? Displays { get; }
	/// <summary>
	/// An index into Displays, the same kind of index SetDisplay takes.
	/// </summary>
	int Display { get; }
	/// <summary>Shares another display.</summary>
	(int Width, int Height) SetDisplay(int index);
	/// <summary>The controller's pointer moved.</summary>
	void PointerMoved();
}
