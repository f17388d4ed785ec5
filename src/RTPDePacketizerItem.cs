/*
 * Declares a type with no state and only an empty parameterless constructor.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class RTPDePacketizerItem
	{
		public RTPDePacketizerItem()
		{
		}
	}
}
