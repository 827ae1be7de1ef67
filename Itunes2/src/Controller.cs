/*
 * Relays play, pause, next and previous requests as events to whatever handlers are attached, and
 * each method does nothing when its event has none.
 */
using System;
using System.ComponentModel;
namespace Itunes2
{
	public class Controller
	{
		public delegate void PlayEventHandler(object sender, CancelEventArgs e);
		public delegate void PauseEventHandler(object sender, EventArgs e);
		public delegate void NextEventHandler(object sender, EventArgs e);
		public delegate void PrevEventHandler(object sender, EventArgs e);

		public event PlayEventHandler OnPlay;
		public event PauseEventHandler OnPause;
		public event NextEventHandler OnNext;
		public event PrevEventHandler OnPrev;
		public Controller()
		{
			
		}
		public void Play()
		{
			if(OnPlay != null)
			{
				// A new CancelEventArgs starts with Cancel false, and all OnPlay handlers receive
				// this one instance, so a change made by one is seen by those that run after it.
				OnPlay(this, new CancelEventArgs());
			}
		}
		public void Pause()
		{
			if(OnPause != null)
			{
				OnPause(this, new EventArgs());
			}
		}
		public void Next()
		{
			if(OnNext != null)
			{
				OnNext(this, new EventArgs());
			}
		}
		public void Prev()
		{
			if(OnPrev != null)
			{
				OnPrev(this, new EventArgs());
			}
		}
	}
}
