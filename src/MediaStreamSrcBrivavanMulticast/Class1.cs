/*
 * Declares an empty public class that has no fields or methods.
 */
using System; using RDebug = System.Diagnostics.Debug;

namespace MediaStreamSrcBrivavanMulticast
{
	public class Class1
	{
	}
}
