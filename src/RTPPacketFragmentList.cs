/*
 * Gathers RTP packet fragments (slices of buffers given by offset and length) in order, with a
 * running byte total, so they can be joined into one contiguous array. Every change or read of the
 * list and total in this class happens under a lock on the list. getFragments hands out copies of
 * the list, while getFragmentsInternal returns the list itself. Start time and duration are plain
 * values stored alongside the fragments.
 */
using System;
using System.Collections.Generic;
using MediaStreamSrcBrivavanMulticast.Model;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class RTPPacketFragmentList
    {
        /// <summary>
        /// Fragments in payload order; this list is also the lock object for every method that
        /// touches it or sizeVal.
        /// </summary>
        protected IList<RTPPacketFragment> fragments = new List<RTPPacketFragment>();
        /// <summary>
        /// Sum of the held fragments' lengths, kept in step with each add, insert, remove and clear
        /// so toByteArray can size its output without another pass.
        /// </summary>
        protected int sizeVal = 0;
        protected long startTime = 0;
        protected long duration = 0;


        public void addPacketFragments(RTPPacketFragmentList frags)
        {
            lock (fragments)
            {
                // Copies the other list's snapshot, taken under its lock, and sums the lengths of
                // the fragments copied.
                foreach (RTPPacketFragment frag in frags.getFragments())
                {
                    fragments.Add(frag);
                    sizeVal += frag.getLen();
                }
            }
        }

        public void addPacketFragment(RTPPacketFragment fragment)
        {
            lock (fragments)
            {
                fragments.Add(fragment);
                sizeVal += fragment.getLen();
            }
        }

        public void addPacketFragment(int insertLoc, RTPPacketFragment fragment)
        {
            lock (fragments)
            {
                fragments.Insert(insertLoc, fragment);
                sizeVal += fragment.getLen();
            }
        }

        public RTPPacketFragment removeFragment(int index)
        {
            RTPPacketFragment retRtp = null;
            lock (fragments)
            {
                // An index at or past the end returns null and leaves the list and total
                // unchanged.
                if (index < fragments.Count)
                {
                    retRtp = fragments[index];
                    fragments.RemoveAt(index);
                    sizeVal -= retRtp.len;
                }
            }

            return retRtp;
        }

        public void clearFragment()
        {
            lock (fragments)
            {
                fragments.Clear();
                sizeVal = 0;
            }
        }

        public int size()
        {
            int retVal = 0;
            lock (fragments)
            {
                retVal = sizeVal;
            }

            return retVal;
        }

        /// <summary>
        /// Returns the live list itself, not a copy; getFragments is the copying form.
        /// </summary>
        public IList<RTPPacketFragment> getFragmentsInternal()
        {
            return fragments;
        }

        /// <summary>
        /// Copies the references under the lock so callers can iterate while other threads change
        /// this list; the fragment objects themselves are shared.
        /// </summary>
        public IList<RTPPacketFragment> getFragments()
        {
            IList<RTPPacketFragment> retVal = new List<RTPPacketFragment>();
            lock (fragments)
            {
                foreach (RTPPacketFragment packet in fragments)
                {
                    retVal.Add(packet);
                }
            }

            return retVal;
        }

        public long getStartTime()
        {
            return startTime;
        }

        public void setStartTime(long startTime)
        {
            this.startTime = startTime;
        }

        public long getDuration()
        {
            return duration;
        }

        public void setDuration(long duration)
        {
            this.duration = duration;
        }

        public byte[] toByteArray()
        {
            return toByteArray(false);
        }

        public byte[] toByteArray(bool copy)
        {
            // Reads the list and total under the lock, so they agree while other threads add
            // or remove.
            lock (fragments)
            {
                int numFrags = fragments.Count;

                // An empty list or a zero total yields an empty array rather than null.
                if (sizeVal <= 0 || numFrags <= 0)
                    return new byte[0];

                // A lone fragment covering its whole buffer is returned as that same array, so
                // writes to the result reach the fragment; passing copy true always gives a new
                // array.
                if (!copy && numFrags == 1)
                {
                    RTPPacketFragment frag = fragments[0];
                    if (frag.getOffset() == 0 && frag.getBuffer().Length == frag.getLen())
                        return frag.getBuffer();
                }

                // Otherwise fragments are packed back to back: with lengths 3 and 5 the result has
                // 8 bytes, the second fragment starting at index 3.
                byte[] buffer = new byte[sizeVal];

                IEnumerator<RTPPacketFragment> iter = fragments.GetEnumerator();
                int index = 0;
                while (iter.MoveNext())
                {
                    RTPPacketFragment frag = iter.Current;
                    System.Array.Copy(frag.getBuffer(), frag.getOffset(), buffer, index, frag.getLen());
                    index += frag.getLen();
                }

                return buffer;
            }
        }
    }
}
