/*
 * These logging calls write nothing. isDebugEnabled reports a private flag that starts false and
 * has no setter.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class OBDERELLogger
	{
		private bool isDebugLog = false;

		public void info(string logStr)
		{
		}

		public void warn(string logStr)
		{
		}

		public void error(string logStr)
		{
		}

		public void debug(string logStr)
		{
			if (isDebugLog)
			{
			}
		}

		public bool isDebugEnabled()
		{
			return isDebugLog;
		}

	}

}
