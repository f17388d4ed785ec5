/*
 * Hands out one shared OBDERELLogger, created on first request; the argument is ignored.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class OBDERELLoggerFactory
    {
        public static OBDERELLogger instance;
        public static OBDERELLogger getLogger(object myClass) {
		    if(instance == null)
		    {
			    instance = new OBDERELLogger();
		    }
		    return instance;
	    }
    }
}
