/*
 * Runs a MethodCallInvoker with its arguments on the thread that owns a given control. It queues
 * the call, then Control.Invoke runs ControlInvoke on that thread, which takes the call back off
 * the queue.
 */
using System;
using System.Collections;
namespace Itunes2
{
	public class ControlInvoker
	{
		private System.Windows.Forms.Control control;
		private Queue argumentInvokeList = new Queue();
		public ControlInvoker(System.Windows.Forms.Control control)
		{
			this.control = control;
		}
		public void Invoke(MethodCallInvoker invoker, params object[] arguments)
		{
			argumentInvokeList.Enqueue(new MethodCall(invoker, arguments));	
			// Control.Invoke waits until ControlInvoke has run, so each Enqueue here is matched by
			// exactly one Dequeue, in first-in, first-out order.
			control.Invoke(new EventHandler(ControlInvoke));
		}
		
		private void ControlInvoke (object sender, EventArgs e)
		{
			MethodCall op = (MethodCall)argumentInvokeList.Dequeue();
			op.invoker(op.arguments);
		}
		
		private class MethodCall 
		{
			public MethodCallInvoker invoker;
			public object[] arguments;
			public MethodCall (MethodCallInvoker invoker, object[] arguments)
			{
				this.invoker = invoker;
				this.arguments = arguments;
			}
		}
	}
}
