/*
 * Reads bytes one at a time across an ordered list of fragments as if they were one stream, and
 * trim cuts such a list down to a byte count. The reader keeps a cursor made of the current
 * fragment, the position inside it and the total consumed. getByte moves that cursor and loads the
 * next non-empty fragment when one runs out, and skip and get are built on it. Past the last
 * fragment, reads yield 0.
 */
using System;
using System.Collections.Generic;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class RTPPacketFragmentListReader
    {
        private IList<RTPPacketFragment> fragments;
        private int bindex;
        private int index;
        private byte[] buffer;
        private int boffset;
        private int blen;
        /// <summary>
        /// Index of the current fragment; -1 until the first read, which makes getByte load
        /// fragment 0.
        /// </summary>
        private int findex = -1;
        /// <summary>
        /// Caller-declared stream length; remaining is measured against it, not the fragments'
        /// lengths.
        /// </summary>
        private int size;
        public RTPPacketFragmentListReader(IList<RTPPacketFragment> fragments, int size)
        {
            this.fragments = fragments;
            this.size = size;
        }

        /// <summary>
        /// With lengths 4, 4, 4 and size 6: the first stays 4, the second is cut to 2 by setLen,
        /// and the third, starting at 6, is removed. Removal waits until after the loop because
        /// changing a List during foreach throws.
        /// </summary>
        public static void trim(IList<RTPPacketFragment> fragments, int size)
        {
            List<RTPPacketFragment> fragsToRemove = null;
            int index = 0;
            foreach (RTPPacketFragment fragment in fragments)
            {
                if (index >= size)
                {
                    if (fragsToRemove == null)
                        fragsToRemove = new List<RTPPacketFragment>();

                    fragsToRemove.Add(fragment);
                }
                else
                {
                    int rtpLength = fragment.getLen();
                    if (index + rtpLength <= size)
                    {
                        index += rtpLength;
                    }
                    else
                    {
                        fragment.setLen(size - index);
                        index += (size - index);
                    }
                }
            }

            if (fragsToRemove != null)
            {
                foreach (RTPPacketFragment fragment in fragsToRemove)
                {
                    fragments.Remove(fragment);
                }
            }
        }

        public int remaining()
        {
            return size - index;
        }

        public int count()
        {
            return index;
        }

        public int getByte()
        {
            int retVal = 0;
            // Moves on when no fragment is loaded yet or the current one is used up, passing over
            // zero-length fragments; a null buffer afterwards means the list is exhausted.
            if (findex == -1 || bindex >= blen)
            {
                do
                {
                    findex++;
                    buffer = null;
                    if (findex >= fragments.Count)
                    {
                        break;
                    }
                    RTPPacketFragment fragment = fragments[findex];
                    buffer = fragment.getBuffer();
                    boffset = fragment.getOffset();
                    blen = fragment.getLen();
                } while (buffer != null && blen <= 0);

                bindex = 0;
            }

            // Once exhausted, 0 is returned without advancing index, so count stays at the bytes
            // actually read.
            if (buffer != null)
            {
                retVal = buffer[boffset + bindex] & 0xff;
                bindex++;
                index++;
            }

            return retVal;
        }

        public void skip()
        {
            getByte();
        }

        public void skip(int numberBytes)
        {
            if (numberBytes <= 0)
            {
                if (numberBytes < 0)
                {
                    OBDERELLogger logger = OBDERELLoggerFactory.getLogger(null);
                    logger.warn("RTPPacketFragmentListReader.skip: Bad skip count: " + numberBytes);
                }

                return;
            }

            // The first getByte loads a fragment and consumes one byte; later steps move bindex
            // directly within the fragment.
            int skipped = 0;
            getByte();
            skipped++;

            do
            {
                int skip = numberBytes - skipped;
                // Past the last fragment there is nothing left to skip.
                if (skip == 0 || buffer == null)
                {
                    return;
                }

                // Running past the fragment's end jumps to that end, then getByte enters the next
                // fragment and consumes one byte. Fragments 3 and 3 with a skip of 4: the first
                // read makes skipped 1, two more finish the first fragment (3), and getByte takes
                // byte 0 of the second (4).
                if (skip > blen - bindex)
                {
                    skip = blen - bindex;
                    skipped += skip;
                    bindex += skip;
                    index += skip;
                    getByte();
                    skipped++;
                }
                else
                {
                    skipped += skip;
                    bindex += skip;
                    index += skip;
                }
            }
            while (skipped != numberBytes);
        }

        public void get(byte[] buffer)
        {
            get(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Past the end getByte gives 0, so the rest of the destination range is filled with zeros.
        /// </summary>
        public void get(byte[] buffer, int offset, int len)
        {
            for (int i = 0; i < len; i++)
            {
                buffer[offset + i] = (byte)getByte();
            }
        }
    }
}
