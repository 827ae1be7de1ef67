namespace Itunes2
{
	/// <summary>
	/// Size of the control panel: the full width of the screen, and the height that puts the
	/// playlist box under the track panel (54) and this panel.
	/// </summary>
	public class ControllerApp
	{
		public const int width = 240;
		public const int height = 42;
	}
}
