/*
 * Declares callback signatures: two take a RequestState, one an object array.
 */
namespace Itunes2 {
	public delegate void FinishedDownloading(RequestState rs);

	public delegate void MethodCallInvoker(object[] o);

	public delegate void ReadyToPlay(RequestState rs);
}
