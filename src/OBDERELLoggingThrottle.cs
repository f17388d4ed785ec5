namespace MediaStreamSrcBrivavanMulticast.Model
{
	/// <summary>
	/// Simple class to help throttle OBDEREL logging.  Once you are done logging an event, 
	/// the timer starts over.
	/// </summary>
	public class OBDERELLoggingThrottle
	{
		private long lastTime = -1;

		private int throttleTime = (3*1000);

		public OBDERELLoggingThrottle()
		{
			  
		}

		public OBDERELLoggingThrottle(int throttleTime)
		{
			this.throttleTime = throttleTime;
		}

		/// <summary>
		/// The first call always logs. After that, it logs only once throttleTime ms (3000 by
		/// default) have passed since the last logged call; suppressed calls do not reset the
		/// timer.
		/// </summary>
		public bool doLog()
		{
			bool isLogTime = true;
			long currentTime = CSharpUtils.currentTimeMillis();
			if (lastTime > 0)
			{
				if ((currentTime - lastTime) < throttleTime)
				{
					isLogTime = false;
				}
				else
				{
					lastTime = currentTime;
				}
			}
			else
			{
				lastTime = currentTime;
			}
			return isLogTime;
		}
	}
}
