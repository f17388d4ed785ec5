/*
 * Holds one media packet as an ordered list of byte fragments plus timing, type and codec fields,
 * and turns length-prefixed H.264 data into frames handed to an RTPTrack. The write path reads
 * per-stream properties once and rewrites payloads that wrap start codes inside one length prefix.
 * It then walks each length-prefixed NAL unit to pick the frame type and collect SPS/PPS, may drop
 * NAL unit types at or above a filter, and stores or sends a codec config on the track.
 * getH264CodecConfigInfo and h264StartCodesToLengths reuse the same NAL-walking and start-code
 * logic outside write. toArray, write and the NAL walks rely on size equalling the sum of fragment
 * lengths, which addFragment and clearFragments keep up.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// This class allows users to write RTP packets to a MediaStream.
	/// </summary>
	public class RTPPacket
	{
		/// <summary>
		/// type selects the video or audio branch in write and is passed unchanged to
		/// notifyMediaFrame.
		/// </summary>
		public const int TYPE_AUDIO = 8;
		public const int TYPE_VIDEO = 9;
		/// <summary>
		/// Codec ids go in the low four bits of the video header byte and the high four bits of the
		/// audio one.
		/// </summary>
		private const int CODEC_AVC = 7;
		private const int CODEC_AAC = 10;
		/// <summary>
		/// CODEC_UNKNOWN_MAX equals CODEC_AAC (10); in write's video switch, 10 and 11 get the same
		/// 5-byte header as AVC.
		/// </summary>
		private const int CODEC_UNKNOWN_MAX = 10;
		/// <summary>
		/// Frame types fill the other nibble of the header byte and are passed on to
		/// notifyMediaFrame.
		/// </summary>
		private const int FRAMETYPE_KEYFRAME = 1;
		private const int FRAMETYPE_INTERFRAME = 2;
		private const int FRAMETYPE_DISPOSABLE_INTERFRAME = 3;

		/// <summary>
		/// Copies per-stream settings once per packet: getProperties is cleared after the first
		/// call with a non-null stream, so later calls do nothing; with a null stream the defaults
		/// stay and the read is tried again next time.
		/// </summary>
		private void init(IMediaStream stream)
		{
			if (getProperties && stream != null)
			{
				// A missing property yields 0, which turns the filter off just as the field's -1
				// default does, since write filters only above 0.
				nalUnitFilter = stream.getProperties().getPropertyInt("nalUnitFilter", 0);
				this.isISliceKey = stream.getProperties().getPropertyBoolean("isISliceKey", this.isISliceKey);
				this.isAllISliceKey = stream.getProperties().getPropertyBoolean("isAllISliceKey", this.isAllISliceKey);
				this.isRTPPacketDebug = stream.getProperties().getPropertyBoolean("isRTPPacketDebug", this.isRTPPacketDebug);
				// isRTPPacketDebug implies debugLog, and write then logs at info instead of debug
				// level.
				if (this.isRTPPacketDebug)
				{
					this.debugLog = true;
				}
				getProperties = false;
			}
		}

		protected long seq = 0; //A sequence number.  Scoped per RTPStream.
		protected long timecode = 0; //A timecode.  Scoped per RTPStream.
		protected long timecodeMillis = 0; //A timecode in milliseconds.  Scoped per RTPStream.
		protected long timeoffset = 0; //Preserve original timecode if client adjusts it.
		/// <summary>
		/// setSize and incSize change this without touching the fragments, so callers using them
		/// must keep it matched to the fragment lengths.
		/// </summary>
		protected int size = 0; // Size of the payload - fragment len sum
		protected IList<RTPPacketFragment> fragments = new List<RTPPacketFragment>();
		protected int type = TYPE_VIDEO;
		protected int codec = CODEC_AVC;
		protected int frameType;
		protected bool debugLog = false;

		protected bool isRTPPacketDebug = false;

		protected int nalUnitFilter = -1;
		protected bool isISliceKey = true; //yes by default because the original code always did this.
		/// <summary>
		/// When true, every non-IDR coded slice (type 1) marks the frame as a key frame, whatever
		/// its slice type.
		/// </summary>
		protected bool isAllISliceKey = false;

		/// <summary>
		/// Cleared by init after properties are read; clone copies it, so a clone of an initialized
		/// packet keeps its settings without rereading them.
		/// </summary>
		protected bool getProperties = true;

		/// <summary>
		/// Enables write's rewrite of a single length-prefixed unit whose contents are
		/// start-code-delimited NAL units.
		/// </summary>
		protected bool fixH264WrappingProblems = true;

		public RTPPacket()
		{
		}

		/// <summary>
		/// Copies every scalar field and builds a new fragment list, but the list holds the same
		/// fragment objects, so buffers and offsets are shared with the original.
		/// </summary>
		public RTPPacket clone()
		{
			RTPPacket cloned = new RTPPacket();
			cloned.seq = this.seq;
			cloned.timecode = this.timecode;
			cloned.timecodeMillis = this.timecodeMillis;
			cloned.timeoffset = this.timeoffset;
			cloned.size = this.size;

			cloned.type = this.type;
			cloned.codec = this.codec;
			cloned.frameType = this.frameType;

			cloned.debugLog = this.debugLog;
			cloned.isRTPPacketDebug = this.isRTPPacketDebug;

			cloned.nalUnitFilter = this.nalUnitFilter;
			cloned.isISliceKey = this.isISliceKey;
			cloned.isAllISliceKey = this.isAllISliceKey;

			cloned.getProperties = this.getProperties;
			cloned.fixH264WrappingProblems = this.fixH264WrappingProblems;

			// clone fragments...
			foreach (RTPPacketFragment item in fragments)
			{
				cloned.fragments.Add(item);
			}

			return cloned;
		}

		public bool isDebugLog()
		{
			return debugLog;
		}

		public void setDebugLog(bool debugLog)
		{
			this.debugLog = debugLog;
		}

		public RTPPacket(long seq, long timecode)
		{
			this.seq = seq;
			this.timecode = timecode;
		}

		public IList<RTPPacketFragment> getFragments()
		{
			return fragments;
		}

		/// <summary>
		/// Returns null rather than throwing on an empty list; getLastFragment does the same.
		/// </summary>
		public RTPPacketFragment getFirstFragment()
		{
			if (fragments.Count > 0)
			{
				return fragments[0];
			}
			return null;
		}

		public RTPPacketFragment getLastFragment()
		{
			int size = fragments.Count;
			if (size > 0)
			{
				return fragments[size - 1];
			}
			return null;
		}

		// GET
		public long getSeq()
		{
			return seq;
		}

		// SET
		public void setSeq(long seq)
		{
			this.seq = seq;
		}

		// GET
		public long getTimecode()
		{
			return timecode;
		}

		// SET
		public void setTimecode(long timecode)
		{
			this.timecode = timecode;
		}

		// Get
		public int getSize()
		{
			return size;
		}

		// Set
		public void setSize(int size)
		{
			this.size = size;
		}

		public void incSize(int size)
		{
			this.size += size;
		}

		public int getType()
		{
			return type;
		}

		public void setType(int type)
		{
			this.type = type;
		}

		public int getCodec()
		{
			return codec;
		}

		public void setCodec(int codec)
		{
			this.codec = codec;
		}

		public int getFrameType()
		{
			return frameType;
		}

		public void setFrameType(int frameType)
		{
			this.frameType = frameType;
		}

		/// <summary>
		/// Both overloads add the fragment's len at insertion time, so a later setLen on that
		/// fragment leaves size stale.
		/// </summary>
		public void addFragment(RTPPacketFragment rtpPacketFragment)
		{
			fragments.Add(rtpPacketFragment);
			size += rtpPacketFragment.size();
		}

		public void addFragment(int index, RTPPacketFragment rtpPacketFragment)
		{
			fragments.Insert(index, rtpPacketFragment);
			size += rtpPacketFragment.size();
		}

		public void clearFragments()
		{
			fragments.Clear();
			size = 0;
		}

		public long getTimeoffset()
		{
			return timeoffset;
		}

		public void setTimeoffset(long timeoffset)
		{
			this.timeoffset = timeoffset;
		}

		public void write(RTPTrack rtpTrack, long adjTimecode)
		{
			write(rtpTrack, adjTimecode, false);
		}

		/// <summary>
		/// Returns null when there are no fragments. A single fragment starting at offset 0 is
		/// returned as its own buffer, not copied, so the array may be longer than size and writes
		/// into it change the fragment; every other case copies into a new array of exactly size
		/// bytes.
		/// </summary>
		public byte[] toArray()
		{
			int count = fragments.Count;
			if (count <= 0)
				return null;
			byte[] dstArray = null;
			if (count == 1)
			{
				RTPPacketFragment frag = fragments[0];
				if (frag.getOffset() == 0)
				{
					dstArray = frag.getBuffer();
				}
			}
			if (dstArray == null)
			{
				dstArray = new byte[size];
				int offset = 0;
				foreach (RTPPacketFragment frag in fragments)
				{
					Array.Copy(frag.getBuffer(), frag.getOffset(), dstArray, offset, frag.getLen());
					offset += frag.getLen();
				}
			}
			return dstArray;
		}

		/// <summary>
		/// Walks the packet as 4-byte length plus NAL unit records, collecting SPS (type 7) and PPS
		/// (type 8) units and any carried inside access unit delimiters (type 9); the packet bytes
		/// are not changed, only frameType may be. Returns null unless both an SPS and a PPS list
		/// are available after filling gaps from the track.
		/// </summary>
		public RTPPacketCodecConfigInfo getH264CodecConfigInfo(RTPTrack rtpTrack)
		{
			RTPPacketCodecConfigInfo codecConfigInfo = null;

			byte[] buf5 = new byte[5];
			int size = getSize();
			RTPPacketFragmentListReader listReader = new RTPPacketFragmentListReader(fragments, size);
			do
			{
				// Each record needs at least the 4-byte length and the 1-byte NAL header; fewer
				// bytes ends the walk.
				if (listReader.remaining() < 5)
				{
					break;
				}
				listReader.get(buf5);
				int nalLen = BufferUtils.byteArrayToInt(buf5, 0, 4);
				int nalt = buf5[4];
				// The NAL unit type is the header's low five bits; for example 0x67 gives 7 (SPS),
				// 0x68 gives 8 and 0x65 gives 5.
				int nalUnitType = nalt & 0x1f;
				// nalLen counts the header byte already read, so nalLen - 1 bytes must remain; a
				// negative or overlong length stops parsing.
				if (nalLen < 0 || nalLen - 1 > listReader.remaining())
				{
					break;
				}
				int nalLenDone = 0;
				if (nalLen > 1)
				{
					if (nalUnitType == 7 || nalUnitType == 8)
					{
						if (listReader.remaining() < nalLen - 1 - nalLenDone)
						{
							break;
						}
						// The whole NAL unit is rebuilt, header byte first, from the 5-byte read
						// plus the next nalLen - 1 bytes.
						byte[] nalUnit = new byte[nalLen];
						nalUnit[0] = buf5[4];
						nalLenDone = nalLen - 1;
						listReader.get(nalUnit, 1, nalLenDone);
						if (codecConfigInfo == null)
						{
							codecConfigInfo = new RTPPacketCodecConfigInfo();
						}
						if (nalUnitType == 7)
						{
							// A later SPS replaces an earlier one, while every PPS is appended.
							codecConfigInfo.sps = nalUnit;
						}
						else if (nalUnitType == 8)
						{
							if (codecConfigInfo.ppss == null)
							{
								codecConfigInfo.ppss = new List<byte[]>();
							}
							codecConfigInfo.ppss.Add(nalUnit);
						}
						// In a do-while, continue jumps to the loop test, so the walk ends here if
						// this unit was the last.
						continue;
					}
				}
				if (nalLen > 1)
				{
					if (nalUnitType == 9)
					{
						if (listReader.remaining() >= nalLen - 1 - nalLenDone)
						{
							byte[] nalUnit = new byte[nalLen];
							nalUnit[0] = buf5[4];
							nalLenDone += nalLen - 1;
							listReader.get(nalUnit, 1, nalLenDone);
							// decodeAud starts three bytes in, past the header byte and the two
							// after it, and looks for 00 00 01 start codes in the rest.
							AudDecode audDecode = decodeAud(nalUnit, 3, nalUnit.Length - 3);
							if (audDecode.isKeyFrame)
							{
								frameType = RTPPacket.FRAMETYPE_KEYFRAME;
							}
							if (audDecode.codecConfigInfo != null)
							{
								// Config found in the delimiter replaces whatever was gathered so
								// far rather than merging with it.
								codecConfigInfo = audDecode.codecConfigInfo;
							}
						}
					}
				}

				if (listReader.remaining() < nalLen - 1 - nalLenDone)
				{
					break;
				}
				// Skips the part of the current unit that was not copied out.
				listReader.skip(nalLen - 1 - nalLenDone);
			} while (listReader.remaining() != 0);

			if (codecConfigInfo != null)
			{
				if (codecConfigInfo.sps == null && rtpTrack != null)
				{
					codecConfigInfo.sps = rtpTrack.getSPS();
				}
				if (codecConfigInfo.ppss == null && rtpTrack != null)
				{
					codecConfigInfo.ppss = rtpTrack.getPPS();
				}
				// One half alone is not usable, so the result is discarded.
				if (codecConfigInfo.sps == null || codecConfigInfo.ppss == null)
				{
					codecConfigInfo = null;
				}
			}

			return codecConfigInfo;

		}

		/// <summary>
		/// Result of scanning a delimiter; both fields keep their defaults when nothing matches.
		/// </summary>
		public class AudDecode
		{
			public bool isKeyFrame;
			public RTPPacketCodecConfigInfo codecConfigInfo;
		}

		/// <summary>
		/// Classifies one NAL unit of len bytes at offset and records what it finds in decode; len
		/// below 1 is ignored.
		/// </summary>
		public void decodeAudNALUnit(AudDecode decode, byte[] bytes, int offset, int len)
		{
			if (len >= 1)
			{
				int nalUnitType = bytes[offset] & 0x1f;
				// Type 5 is an IDR slice, always a key frame.
				if (nalUnitType == 5)
				{
					decode.isKeyFrame = true;
					return; //next video will be a key frame..
				}
				if (nalUnitType == 7 || nalUnitType == 8)
				{
					if (decode.codecConfigInfo == null)
					{
						decode.codecConfigInfo = new RTPPacketCodecConfigInfo();
					}
					byte[] nalUnit = new byte[len];
					Array.Copy(bytes, offset, nalUnit, 0, len);
					if (nalUnitType == 7)
					{
						decode.codecConfigInfo.sps = nalUnit;
						return;
					}
					else if (nalUnitType == 8)
					{
						if (decode.codecConfigInfo.ppss == null)
						{
							decode.codecConfigInfo.ppss = new List<byte[]>();
						}
						decode.codecConfigInfo.ppss.Add(nalUnit);
						return;
					}
				}
				else if (nalUnitType == 1) //nal unit coded media (may be a key frame)
				{
					//up to 20 bytes needed for this parsing
					byte[] bytesToUse = new byte[20];
					//unwarp the NAL Unit type 0,0,3 happens because 0,0,0 and 0,0,1 cannot be in the middle of a NAL Unit.  0,0,3 is a wrapper around 0,0
					//the expgolomb parse will identify the slice type to determine if this is a key frame or not
					int dstOffset = 0;
					// Copies up to 20 bytes after the header, dropping each 3 that follows two
					// zeros; e.g. source 00 00 03 01 becomes 00 00 01.
					for (int srcOffset = 1; srcOffset < bytesToUse.Length + 1 && srcOffset < len; srcOffset++)
					{
						// Tests the source bytes, not the output, so a 3 is dropped only after two
						// source zeros.
						if (srcOffset >= 2 && bytes[offset + srcOffset] == 3 && bytes[offset + srcOffset - 1] == 0 && bytes[offset + srcOffset - 2] == 0)
						{
							continue;
						}
						bytesToUse[dstOffset] = bytes[offset + srcOffset];
						dstOffset++;
					}
					BitReader bitReader = new BitReader(bytesToUse, dstOffset);
					bitReader.readExpGolomb(); //first_mb_in_slice: 0
					// slice_type is the second exp-Golomb code of the slice header, right after
					// first_mb_in_slice.
					int sliceType = bitReader.readExpGolomb(); //slice_type
					if (sliceType == 2 || sliceType == 7) //2 and 7 are I slices
					{
						decode.isKeyFrame = true;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Splits the range at 3-byte 00 00 01 start codes and passes each unit to decodeAudNALUnit
		/// in order, so a later SPS overwrites an earlier one while PPS units accumulate.
		/// </summary>
		public AudDecode decodeAud(byte[] bytes, int offset, int len)
		{
			AudDecode decode = new AudDecode();

			int count = 0;
			int nalUnitBeginOffset = -1;
			// i stops at len - 4, so a start code beginning in the final three bytes is not seen.
			for (int i = 0; i < len - 3; i++)
			{
				if (bytes[offset + i] == 0 && bytes[offset + i + 1] == 0 && bytes[offset + i + 2] == 1)
				{
					// A start code ends the previous unit, which runs from just after the previous
					// code up to this one; e.g. codes at 0 and 10 give a unit at 3 of length 7.
					if (nalUnitBeginOffset >= 0)
					{
						count++;
						decodeAudNALUnit(decode, bytes, offset + nalUnitBeginOffset, i - nalUnitBeginOffset);
					}
					nalUnitBeginOffset = i + 3;
				}
			}
			// Any found code sets the start to at least 3, so this tests whether a code was found
			// at all; the last unit runs to len.
			if (nalUnitBeginOffset > 0)
			{
				count++;
				decodeAudNALUnit(decode, bytes, offset + nalUnitBeginOffset, len - nalUnitBeginOffset);
			}

			return decode;
		}

		/// <summary>
		/// Rewrites a start-code-delimited payload into 4-byte length prefixes. 4-byte codes are
		/// overwritten in place in one copied buffer; 3-byte codes are too short, so each unit
		/// becomes a new length fragment plus a fragment into the copy. Payloads under 4 bytes or
		/// starting with neither code are left as they are.
		/// </summary>
		public void h264StartCodesToLengths()
		{
			int bufSize = getSize();
			byte[] buf = new byte[bufSize];
			int offset = 0;
			foreach (RTPPacketFragment frag in fragments)
			{
				Array.Copy(frag.getBuffer(), frag.getOffset(), buf, offset, frag.getLen());
				offset += frag.getLen();
			}

			if (bufSize >= 4)
			{
				if (buf[0] == 0 && buf[1] == 0 && buf[2] == 0 && buf[3] == 1)
				{
					//long start codes...
					int nalUnitBeginOffset = 0;
					// Only 00 00 00 01 codes are looked for here, and a code in the last four
					// bytes is not found.
					for (int i = 4; i < buf.Length - 4; i++)
					{
						if (buf[i] == 0 && buf[i + 1] == 0 && buf[i + 2] == 0 && buf[i + 3] == 1)
						{
							if (nalUnitBeginOffset >= 0)
							{
								// The length excludes the 4 code bytes; e.g. codes at 0 and 6 in
								// an 11-byte buffer give lengths 2 and 1.
								int nalUnitLen = i - nalUnitBeginOffset - 4;
								BufferUtils.intToByteArray(nalUnitLen, buf, nalUnitBeginOffset, 4);
							}
							nalUnitBeginOffset = i;
						}
					}
					if (nalUnitBeginOffset >= 0)
					{
						int nalUnitLen = buf.Length - nalUnitBeginOffset - 4;
						BufferUtils.intToByteArray(nalUnitLen, buf, nalUnitBeginOffset, 4);
					}
					// The whole packet now lives in buf, so the old fragments are dropped and size
					// reset to its length.
					fragments.Clear();
					fragments.Add(new RTPPacketFragment(buf, 0, buf.Length));
					size = buf.Length;
				}
				else if (buf[0] == 0 && buf[1] == 0 && buf[2] == 1)
				{
					//short start codes...
					fragments.Clear();
					size = 0;
					int nalUnitBeginOffset = 0;
					for (int i = 3; i < buf.Length - 3; i++)
					{
						if (buf[i] == 0 && buf[i + 1] == 0 && buf[i + 2] == 1)
						{
							if (nalUnitBeginOffset >= 0)
							{
								int nalUnitLen = i - nalUnitBeginOffset - 3;
								byte[] nalUnitLenBytes = BufferUtils.intToByteArray(nalUnitLen, 4);
								fragments.Add(new RTPPacketFragment(nalUnitLenBytes, 0, nalUnitLenBytes.Length));
								// Points into buf past the 3 code bytes; e.g. codes at 0 and 8
								// give a unit at 3 of length 5.
								fragments.Add(new RTPPacketFragment(buf, nalUnitBeginOffset + 3, nalUnitLen));
								size += nalUnitLenBytes.Length + nalUnitLen;
							}
							nalUnitBeginOffset = i;
						}
					}
					if (nalUnitBeginOffset >= 0)
					{
						int nalUnitLen = buf.Length - nalUnitBeginOffset - 3;
						byte[] nalUnitLenBytes = BufferUtils.intToByteArray(nalUnitLen, 4);
						fragments.Add(new RTPPacketFragment(nalUnitLenBytes, 0, nalUnitLenBytes.Length));
						fragments.Add(new RTPPacketFragment(buf, nalUnitBeginOffset + 3, nalUnitLen));
						size += nalUnitLenBytes.Length + nalUnitLen;
					}
				}
			}
		}

		/// <summary>
		/// For AVC video it normalises the payload, sets frameType, filters NAL units and updates
		/// the track's codec config; then it builds a header and hands the payload to
		/// notifyMediaFrame. Fragments and size are modified in place, so a second call sees the
		/// rewritten packet. Any exception, including from a null rtpTrack, is caught and logged.
		/// </summary>
		public void write(RTPTrack rtpTrack, long adjTimecode, bool isPartial)
		{
			if (isPartial)
				//we don't support partial packets
				return;
			try
			{
				byte[] bufHead = null;
				IMediaStream stream = rtpTrack.getRTPStream().getStream();

				// Stays true for audio and non-AVC video; the AVC branch clears it and sets it
				// again only when a unit worth sending is seen.
				bool sendPacket = true;
				init(stream);

				if (type == TYPE_VIDEO)
				{
					if (codec == CODEC_AVC)
					{
						//default to inter frame.
						frameType = FRAMETYPE_INTERFRAME;
						// buf5 holds a length plus header byte; the two 20-byte buffers hold a
						// slice's start before and after emulation bytes are removed.
						byte[] buf5 = new byte[5];
						byte[] bytesToUse = new byte[20];
						byte[] bytesToUse2 = new byte[20];
						int sizeOrig = getSize();

						RTPPacketFragmentListReader listReader = new RTPPacketFragmentListReader(fragments, sizeOrig);

						//workaround to remove start codes... packets from Flash Media Encoder will have them...
						if (fixH264WrappingProblems && listReader.remaining() > 8)
						{
							try
							{
								// Reads the outer length, then the next four bytes; a match means
								// one length prefix whose contents start with 00 00 00 01, e.g. a
								// 100-byte packet whose first length is 96.
								listReader.get(buf5, 0, 4);
								int nalLen = BufferUtils.byteArrayToInt(buf5, 0, 4);
								listReader.get(buf5, 0, 4);
								if (nalLen == sizeOrig - 4 && buf5[0] == 0 && buf5[1] == 0 && buf5[2] == 0 && buf5[3] == 1)
								{
									// A copy of size bytes: toArray may hand back a longer
									// buffer that other packets share.
									byte[] buf = new byte[sizeOrig];
									Array.Copy(toArray(), buf, sizeOrig);
									int nalUnitBeginOffset = -1;
									for (int i = 4; i < buf.Length - 4; i++)
									{
										if (buf[i] == 0 && buf[i + 1] == 0 && buf[i + 2] == 0 && buf[i + 3] == 1)
										{
											if (nalUnitBeginOffset >= 0)
											{
												int nalUnitLen = i - nalUnitBeginOffset - 4;
												BufferUtils.intToByteArray(nalUnitLen, buf, nalUnitBeginOffset, 4);
											}
											nalUnitBeginOffset = i;
										}
									}
									if (nalUnitBeginOffset >= 0)
									{
										int nalUnitLen = buf.Length - nalUnitBeginOffset - 4;
										BufferUtils.intToByteArray(nalUnitLen, buf, nalUnitBeginOffset, 4);
									}
									fragments.Clear();
									// Offset 4 drops the outer length, so the payload now starts
									// with the first unit's own length prefix.
									fragments.Add(new RTPPacketFragment(buf, 4, buf.Length - 4));
									size = buf.Length - 4;
								}
							}
							catch (Exception)
							{
							}
							//reset it.
							sizeOrig = getSize();
							// Rebuilt whether or not a rewrite happened, because the check above
							// already consumed 8 bytes and the fragments may have changed.
							listReader = new RTPPacketFragmentListReader(fragments, sizeOrig);
						}

						RTPPacketCodecConfigInfo codecConfigInfo = null;
						bool isFiltering = false;
						IList<RTPPacketFragment> filteredFragments = (nalUnitFilter > 0) ? new List<RTPPacketFragment>() : null;
						// Cleared so that a packet holding only SPS, PPS or types above 9 is not
						// sent as a frame.
						sendPacket = false;
						do
						{
							if (listReader.remaining() < 5)
							{
								// The packet is cut to the bytes already walked; a newLen of 0
								// leaves the fragments but sets size to 0, which blocks the send
								// below.
								int newLen = listReader.count();
								if (newLen < 0)
								{
									newLen = 0;
								}
								if (newLen > 0)
								{
									RTPPacketFragmentListReader.trim(fragments, newLen);
								}
								size = newLen;
								if (isPartial)
								{
									break;
								}
								OBDERELLoggerFactory.getLogger(null).warn("RTPPacket.write: Bad packet: Incomplete NAL Units.");
								break;
							}
							// Position of this unit's length prefix in the packet, later the
							// offset of a kept fragment.
							int fragPosStart = listReader.count();
							listReader.get(buf5);
							int nalLen = BufferUtils.byteArrayToInt(buf5, 0, 4);
							int nalt = buf5[4];
							int nalUnitType = nalt & 0x1f;
							// A bad length ends the walk without trimming; units read so far still
							// count.
							if (nalLen - 1 > listReader.remaining() || nalLen < 0)
							{
								break;
							}
							// Used as the kept fragment's length: the 4-byte prefix plus nalLen.
							int fragPosEnd = nalLen + 4;
							int nalLenDone = 0;
							if (nalUnitType == 5)
							{
								frameType = RTPPacket.FRAMETYPE_KEYFRAME;
								sendPacket = true;
							}
							else if (nalUnitType == 9)
							{
								//access unit delimiters are needed for overall timing (Android/iOS & players now require!)
								sendPacket = true;
								if (listReader.remaining() >= nalLen - 1 - nalLenDone)
								{
									byte[] nalUnit = new byte[nalLen];
									nalUnit[0] = buf5[4];
									nalLenDone += nalLen - 1;
									listReader.get(nalUnit, 1, nalLenDone);
									// As in getH264CodecConfigInfo, embedded units are scanned
									// from three bytes in, and their config replaces any gathered
									// so far.
									AudDecode audDecode = decodeAud(nalUnit, 3, nalUnit.Length - 3);
									if (audDecode.isKeyFrame)
									{
										frameType = RTPPacket.FRAMETYPE_KEYFRAME;
									}
									if (audDecode.codecConfigInfo != null)
									{
										codecConfigInfo = audDecode.codecConfigInfo;
									}
								}
							}
							else if (nalUnitType == 7 || nalUnitType == 8)
							{
								// Only complete SPS/PPS units are copied; a short one falls
								// through to the truncation below.
								if (listReader.remaining() >= nalLen - 1 - nalLenDone)
								{
									byte[] nalUnit = new byte[nalLen];
									nalUnit[0] = buf5[4];
									nalLenDone += nalLen - 1;
									listReader.get(nalUnit, 1, nalLenDone);
									if (codecConfigInfo == null)
									{
										codecConfigInfo = new RTPPacketCodecConfigInfo();
									}
									if (nalUnitType == 7)
									{
										codecConfigInfo.sps = nalUnit;
									}
									else if (nalUnitType == 8)
									{
										if (codecConfigInfo.ppss == null)
										{
											codecConfigInfo.ppss = new List<byte[]>();
										}
										codecConfigInfo.ppss.Add(nalUnit);
									}
								}
							}
							else if (nalUnitType == 1) //nal unit coded media
							{
								//for the first few bytes of the 20, up to 16 bytes of secondary fragment, copy as-is.
								//but for all of the 20 bytes, unwarp the NAL Unit type 0,0,3 happens because 0,0,0 and 0,0,1 cannot be in the middle of a NAL Unit.  0,0,3 is a wrapper around 0,0
								//the expgolomb parse will identify the slice type to determine if this is a key frame or not
								sendPacket = true;
								// At most 20 bytes, and no more than the packet or this unit
								// holds.
								nalLenDone = bytesToUse.Length;
								if (nalLenDone > listReader.remaining())
								{
									nalLenDone = listReader.remaining();
								}
								if (nalLenDone > nalLen - 1)
								{
									nalLenDone = nalLen - 1;
								}
								listReader.get(bytesToUse, 0, nalLenDone);
								int dstOffset = 0;
								for (int srcOffset = 0; srcOffset < nalLenDone; srcOffset++)
								{
									if (srcOffset >= 2 && bytesToUse[srcOffset] == 3 && bytesToUse[srcOffset - 1] == 0 && bytesToUse[srcOffset - 2] == 0)
									{
										continue;
									}
									bytesToUse2[dstOffset] = bytesToUse[srcOffset];
									dstOffset++;
								}
								BitReader bitReader = new BitReader(bytesToUse2, dstOffset);
								bitReader.readExpGolomb(); //first_mb_in_slice: 0
								int sliceType = bitReader.readExpGolomb(); //slice_type
								if (sliceType == 2 || sliceType == 7) //I slice
								{
									frameType = isISliceKey ? FRAMETYPE_KEYFRAME : FRAMETYPE_INTERFRAME;
								}
								else if (sliceType == 1 || sliceType == 6) //B slice
								{
									frameType = FRAMETYPE_DISPOSABLE_INTERFRAME;
								}

								// Applied after the slice-type decision, so it overrides it.
								if (isAllISliceKey)
								{
									frameType = FRAMETYPE_KEYFRAME;
								}
							}
							else if (nalUnitType <= 6)
							{
								//pass thru for other NAL Unit types...
								sendPacket = true;
							}
							// Units below the filter type are kept by position; e.g. with filter
							// 6, slices (1, 5) are kept while SEI, SPS, PPS and delimiters are
							// dropped.
							if (filteredFragments != null)
							{
								if (nalUnitType < nalUnitFilter)
								{
									// The buffer is filled in after the loop, once the packet is
									// flattened into the array these positions index.
									filteredFragments.Add(new RTPPacketFragment(null, fragPosStart, fragPosEnd));
								}
								else
								{
									isFiltering = true;
								}
							}

							if (listReader.remaining() >= nalLen - 1 - nalLenDone)
							{
								listReader.skip(nalLen - 1 - nalLenDone);
							}
							else
							{
								// Backs up over the 5-byte header and the bytes read, cutting the
								// packet at this unit's start; e.g. a unit at 40 with 20 bytes
								// read leaves count 65 and newLen 40.
								int newLen = listReader.count() - 5 - nalLenDone;
								if (newLen < 0)
								{
									newLen = 0;
								}
								if (newLen > 0)
								{
									RTPPacketFragmentListReader.trim(fragments, newLen);
								}
								size = newLen;
								if (isPartial)
								{
									break;
								}
								OBDERELLoggerFactory.getLogger(null).warn("RTPPacket.write: Bad packet: Incomplete NAL Units.");
								break;
							}
						} while (listReader.remaining() != 0);
						if (filteredFragments != null)
						{
							// The packet is rebuilt only when at least one unit was dropped;
							// otherwise the recorded list is discarded.
							if (isFiltering && getSize() >= 0)
							{
								// Flattening is needed because the kept fragments hold offsets
								// into the whole packet, not into individual fragments.
								byte[] newBuf = new byte[getSize()];
								int destPos = 0;
								foreach (RTPPacketFragment frag in fragments)
								{
									int fragLen = frag.getLen();
									Array.Copy(frag.getBuffer(), frag.getOffset(), newBuf, destPos, fragLen);
									destPos += fragLen;
								}
								size = 0;
								foreach (RTPPacketFragment frag in filteredFragments)
								{
									frag.setBuffer(newBuf);
									size += frag.getLen();
								}
								fragments = filteredFragments;
							}
						}
						//setup init.. and check for META.. send codec config...
						if (codecConfigInfo != null)
						{
							bool codecConfigSet = false;
							bool codecConfigSend = false;
							byte[] videoCodecConfig = null;
							if (codecConfigInfo.sps != null && codecConfigInfo.ppss != null)
							{
								// The track's profile-level-id bytes go to the formatter along
								// with the SPS and PPS list.
								byte[] profileLevelIdBytes = rtpTrack.getProfileLevelIdBytes();
								videoCodecConfig = RTPUtils.formatH264CodecConfig(codecConfigInfo.sps, codecConfigInfo.ppss, profileLevelIdBytes);
								if (videoCodecConfig != null)
								{
									OBDERELLoggerFactory.getLogger(null).info("sps[" + codecConfigInfo.sps.Length + "]: " + BufferUtils.encodeHexString(codecConfigInfo.sps));
									byte[] currentCodecConfig = rtpTrack.getCodecConfig();
									// The first config on a track is both stored and sent; later
									// ones are only stored.
									if (currentCodecConfig == null)
									{
										codecConfigSet = true;
										codecConfigSend = true;
									}
									else
									{
										// Object.Equals on two arrays compares references, not
										// contents.
										codecConfigSet = !Object.Equals(currentCodecConfig, videoCodecConfig);
									}
								}
							}
							if (debugLog && (codecConfigSet || codecConfigSend))
							{
								string debugLogStr = "RTPPacket.write: videoCodecConfig[set:" + codecConfigSet + " send:" + codecConfigSend + "]: " + DebugUtils.formatBytesShort(videoCodecConfig);
								if (isRTPPacketDebug)
								{
									OBDERELLoggerFactory.getLogger(null).info(debugLogStr);
									// Splits the new config back into parts to log its
									// profile-level-id and sprop-parameter-sets strings.
									H264CodecConfigParts h264CodecConfigParts = H264Utils.breakApartAVCC(videoCodecConfig, 0, videoCodecConfig.Length);
									if (h264CodecConfigParts != null)
									{
										string h264CodecConfigPartsStr = "";
										string profileLevelIdStr = h264CodecConfigParts.getProfileLevelIdStr();
										if (profileLevelIdStr.Length > 0)
										{
											h264CodecConfigPartsStr += ";profile-level-id=" + profileLevelIdStr.ToUpper();
										}
										string sps64 = h264CodecConfigParts.getSpropParameterSetsStr();
										if (sps64.Length > 0)
										{
											h264CodecConfigPartsStr += ";sprop-parameter-sets=" + sps64;
										}
										if (h264CodecConfigPartsStr.Length > 0)
										{
											OBDERELLoggerFactory.getLogger(null).info(h264CodecConfigPartsStr);
										}
									}
								}
								else
								{
									OBDERELLoggerFactory.getLogger(null).debug(debugLogStr);
								}
							}
							if (codecConfigSet)
							{
								rtpTrack.setCodecConfig(videoCodecConfig);
							}
							if (codecConfigSend)
							{
								// Sent at the frame's adjusted timecode, before the frame itself.
								RTPUtils.writeCodecConfig(rtpTrack, adjTimecode, videoCodecConfig);
							}
						}
					}

					// Runs for every video packet, so non-AVC video gets a header too.
					switch (codec)
					{
						case CODEC_AVC:
						case CODEC_UNKNOWN_MAX:
						case CODEC_UNKNOWN_MAX + 1:
							bufHead = new byte[5];
							// frameType goes in the high nibble and codec in the low; e.g. an AVC
							// key frame gives 0x17, a disposable inter frame 0x37.
							bufHead[0] = (byte)(codec + (frameType << 4));
							bufHead[1] = 1;
							// Bytes 2 to 4 carry timeoffset as a 24-bit big-endian value; higher
							// bits are dropped.
							bufHead[2] = (byte)((timeoffset >> 16) & 0xFF);
							bufHead[3] = (byte)((timeoffset >> 8) & 0xFF);
							bufHead[4] = (byte)(timeoffset & 0xFF);
							break;
						default:
							bufHead = new byte[1];
							bufHead[0] = (byte)(codec + (frameType << 4));
							break;
					}
				}
				else if (type == TYPE_AUDIO)
				{
					if (codec == CODEC_AAC)
					{
						// AAC carries one extra header byte
						bufHead = new byte[2];
						// Audio swaps the nibbles: e.g. AAC with frameType 0 gives 0xA0.
						bufHead[0] = (byte)((codec << 4) + frameType);
						bufHead[1] = 1;
					}
					else
					{
						bufHead = new byte[1];
						bufHead[0] = (byte)((codec << 4) + frameType);
					}
				}

				// Nothing is sent for an empty payload or when no sendable unit was found.
				if (sendPacket && getSize() > 0)
				{
					// len, used in the debug line, counts the header; the frame passed on below is
					// the payload alone.
					int len = getSize() + (bufHead == null ? 0 : bufHead.Length);
					if (stream != null)
					{
						rtpTrack.checkSendMetadata(adjTimecode);

						if (debugLog)
						{
							string debugLogStr = "  writePacket[" + (type == TYPE_VIDEO ? "vid" : "aud") + "]: sz:" + len + " tc:" + adjTimecode + ":" + timecode + ":" + CSharpUtils.currentTimeMillis() + ":" + timeoffset + (type == TYPE_VIDEO ? " key:" + (frameType == FRAMETYPE_KEYFRAME) : "");
							if (isRTPPacketDebug)
							{
								OBDERELLoggerFactory.getLogger(null).info(debugLogStr);
							}
							else
							{
								OBDERELLoggerFactory.getLogger(null).debug(debugLogStr);
							}
						}

						// Zero-length fragments are skipped; the copy fills exactly when fragment
						// lengths sum to size.
						byte[] tmpBuffer = new byte[getSize()];
						int offset = 0;
						IEnumerator<RTPPacketFragment> it = fragments.GetEnumerator();
						while (it.MoveNext())
						{
							RTPPacketFragment frag = it.Current;
							if (frag.getLen() > 0)
							{
								Array.Copy(frag.getBuffer(), frag.getOffset(), tmpBuffer, offset, frag.getLen());
								offset += frag.getLen();
							}
						}

						rtpTrack.notifyMediaFrame(type, frameType, adjTimecode, tmpBuffer, 0, tmpBuffer.Length);
					}
				}
			}
			catch (Exception e)
			{
				// Errors are logged and swallowed, so callers see no failure.
				OBDERELLoggerFactory.getLogger(null).error("RTPPacket.write: " + e);
			}
		}

		public bool isFixH264WrappingProblems()
		{
			return fixH264WrappingProblems;
		}

		/// <summary>
		/// When false, write leaves a wrapped start-code payload as it is and walks it as
		/// length-prefixed units.
		/// </summary>
		public void setFixH264WrappingProblems(bool fixH264WrappingProblems)
		{
			this.fixH264WrappingProblems = fixH264WrappingProblems;
		}

		public long getTimecodeMillis()
		{
			return timecodeMillis;
		}

		public void setTimecodeMillis(long timecodeMillis)
		{
			this.timecodeMillis = timecodeMillis;
		}

	}
}
