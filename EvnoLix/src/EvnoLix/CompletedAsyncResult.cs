/*
 * Reports an asynchronous operation as already finished, synchronously, carrying only the caller's
 * state object.
 */
namespace EvnoLix
{
	using System;

	internal class CompletedAsyncResult : IAsyncResult
	{
		public object _state;
		public CompletedAsyncResult(object state)
		{
			_state = state;
		}


		public object AsyncState
		{
            get
            {
                return this._state;
            }
		}

		private System.Threading.ManualResetEvent _Event;
        
		public System.Threading.WaitHandle AsyncWaitHandle 
		{
			get
			{
				lock(this)
				{
					if (_Event == null)
					{
						// Created signaled on first access so waits return at once; the lock makes
						// concurrent callers share one event.
						_Event = new System.Threading.ManualResetEvent(true);
					}
            
					return _Event;
				}
			}
		}

		public bool CompletedSynchronously
		{
			get
			{
			    return true;
			}
		}

  		public bool IsCompleted
		{
			get
			{
				return true;
			}
		}
   }
}
