/*
 * Declares an empty RTPContext class with no fields or methods.
 */
using MediaStreamSrcBrivavanMulticast;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class RTPContext
	{
	}
}
