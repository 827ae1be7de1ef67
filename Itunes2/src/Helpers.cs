using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Itunes2 {
	/// <summary>
	/// Summary description for Helpers.
	/// </summary>
	public class Helpers {
		[DllImport("CoreDll.dll")]
		public static extern void SystemIdleTimerReset();

		// public static property "PreventDeviceSleep"
		// setting this to true starts a timer 
		// which periodically resets the Dll timer
		// setting it to false disposes of the timer
		private static Timer preventSleepTimer = null;
		public static bool PreventDeviceSleep
		{
			set 
			{
				if (value)
				{
					// start the timer if not already going
					if (preventSleepTimer == null)
					{
						// Fires at once and then every 30000 ms (30 s) to reset the idle timer.
						// Setting true again leaves a running timer as it is.
						preventSleepTimer = new Timer
							(new TimerCallback(PokeDeviceToKeepAwake), null, 0, 30000);
					}

				}
				else
				{
					// Stop the timer if it's going
					if (preventSleepTimer != null)
					{
						preventSleepTimer.Dispose();
						preventSleepTimer = null;
					}
				}
			}
		}

		// Resets the Dll timer to prevent device sleep
		public static void PokeDeviceToKeepAwake(object extra)
		{
			// Any exception is swallowed so it never escapes the timer callback.
			try 
			{
				SystemIdleTimerReset();
			} 
			catch (Exception) {}
		}
	} 
}
