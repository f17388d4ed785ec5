using System.Collections.Generic;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	/// <summary>
	/// Dictionary whose indexer gives the default value for a missing key instead of throwing.
	/// </summary>
	public class BrivavanDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IDictionary<TKey, TValue>
	{
		private TValue nullValue = default(TValue);

		public BrivavanDictionary()
			: base()
		{
		}

		public BrivavanDictionary(int capacity)
			: base(capacity)
		{
		}

		/// <summary>
		/// This hides the base indexer rather than overriding it. The class lists
		/// IDictionary again, so a BrivavanDictionary or IDictionary reference gets the default on a
		/// miss; only a Dictionary-typed reference still throws.
		/// </summary>
		public TValue this[TKey key]
		{
			get
			{
				if (!ContainsKey(key))
				{
					return nullValue;
				}
				return base[key];
			}
			set
			{
				base[key] = value;
			}
		}
	}
}
